/*
 * Contract for a per-entity repository: a settable context, change operations, and queries whose
 * predicate defaults to null, meaning no filter, with optional eager-load expressions.
 */
namespace Lib.DataAccess.Interfaces
{
    using System;
    using System.Linq;
    using System.Linq.Expressions;

    public interface IRepository<T>
    {
        IContext Context { get; set; }

        void Add(T entity);

        void Update(T entity);

        void Remove(T entity);

        T FindSingle(Expression<Func<T, bool>> predicate = null, params Expression<Func<T, Object>>[] includes);

        IQueryable<T> Find(Expression<Func<T, bool>> predicate = null, params Expression<Func<T, Object>>[] includes);

        IQueryable<T> FindIncluding(params Expression<Func<T, object>>[] includeProperties);

        int Count(Expression<Func<T, bool>> predicate = null);

        bool Exist(Expression<Func<T, bool>> predicate = null);
    }
}
