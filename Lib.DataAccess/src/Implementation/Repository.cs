/*
 * Generic MEF-exported repository over one entity type, working through an IContext that must be
 * assigned to Context before any call. Add, Update and Remove change the tracking state and then
 * take a snapshot, so each call that leaves pending changes becomes one undo step. Queries return
 * deferred IQueryable results, while Count and Exist run against the entity set.
 */
namespace Lib.DataAccess.Implementation
{
    using Lib.DataAccess.Interfaces;
    using System;
    using System.ComponentModel.Composition;
    using System.Data;
    using System.Data.Entity;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;

    [Export(typeof(IRepository<>))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class Repository<T> : IRepository<T> where T : class
    {
        private IContext _context;

        public IContext Context { get => _context; set => _context = value; }

        #region IRepository<T> Members
        /// <summary>
        /// The entity is marked Added first, so the snapshot taken next records it and a later UnDo
        /// can detach it.
        /// </summary>
        public void Add(T entity)
        {
            Context.GetEntitySet<T>().Add(entity);
            Context.SnapshotManager.TakeSnapshot();
        }

        public void Update(T entity)
        {
            Context.ChangeState<T>(entity, EntityState.Modified);
            Context.SnapshotManager.TakeSnapshot();
        }

        public void Remove(T entity)
        {
            Context.ChangeState<T>(entity, EntityState.Deleted);
            Context.SnapshotManager.TakeSnapshot();
        }

        /// <summary>
        /// With no predicate this returns the first row of the set in unspecified order, or null
        /// when the set is empty.
        /// </summary>
        public T FindSingle(Expression<Func<T, bool>> predicate = null, params Expression<Func<T, Object>>[] includes)
        {
            var set = FindIncluding(includes);
            return null == predicate ? set.FirstOrDefault() : set.FirstOrDefault(predicate);
        }

        public IQueryable<T> Find(Expression<Func<T, bool>> predicate = null, params Expression<Func<T, Object>>[] includes)
        {
            var set = FindIncluding(includes);
            return null == predicate ? set : set.Where(predicate);
        }

        /// <summary>
        /// A null include array leaves the plain set; each expression adds one eager-loaded
        /// navigation, so two expressions give two Include calls.
        /// </summary>
        public IQueryable<T> FindIncluding(params Expression<Func<T, object>>[] includeProperties)
        {
            IDbSet<T> set = Context.GetEntitySet<T>();
            IQueryable<T> query = set;
            if (null != includeProperties)
            {
                foreach (Expression<Func<T, object>> includeProperty in includeProperties)
                    query = query.Include(includeProperty);
            }

            return query.AsQueryable();
        }

        public int Count(Expression<Func<T, bool>> predicate = null)
        {
            var set = Context.GetEntitySet<T>();
            return null == predicate ? set.Count() : set.Count(predicate);
        }

        public bool Exist(Expression<Func<T, bool>> predicate = null)
        {
            var set = Context.GetEntitySet<T>();
            return null == predicate ? set.Any() : set.Any(predicate);
        }

        #endregion

    }
}
