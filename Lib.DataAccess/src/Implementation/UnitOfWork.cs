namespace Lib.DataAccess.Implementation
{
    using Lib.DataAccess.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Data.Common;
    using System.Linq;

    [Export(typeof(IUnitOfWork))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UnitOfWork : IUnitOfWork, IDisposable
    {
        /// <summary>
        /// Lazy defers building the context until a member first uses it. Every call that goes
        /// through Value shares this one instance.
        /// </summary>
        [Import]
        private Lazy<IContext> _context; // Lazy loading to avoid uncessary loading imports

        private CompositionContainer _container;
        private DbTransaction _transaction;
        private Dictionary<Type, object> _repositories;

        /// <summary>
        /// Flag to enable or disable audit logger.
        /// </summary>
        public bool EnableAuditLog { get => _context.Value.IsAuditEnabled; set => _context.Value.IsAuditEnabled = value; }

        /// <summary>
        /// The container is kept so repositories can be resolved on demand.
        /// </summary>
        [ImportingConstructor]
        public UnitOfWork(CompositionContainer container)
        {
            _container = container;

            _repositories = new Dictionary<Type, Object>();
        }

        /// <summary>
        /// Returns one repository per entity type for the life of this unit of work. Each is
        /// resolved from the container the first time it is asked for.
        /// </summary>
        public IRepository<TSet> GetRepository<TSet>() where TSet : class
        {
            // Check for cached repository instance to avoid unexpected duplications.
            if (_repositories.Keys.Contains(typeof(TSet)))
                return _repositories[typeof(TSet)] as IRepository<TSet>;

            // Create new instance of the TSet repository.
            IRepository<TSet> repo = _container.GetExportedValue<IRepository<TSet>>();
            // Every repository shares this context, so one Commit saves changes made through any
            // of them.
            repo.Context = _context.Value; // using the same context for all repositories and unit of work implementation.

            // Save the repo instance in the cache.
            _repositories.Add(typeof(TSet), repo);

            // Return the instance.
            return repo;
        }

        #region IUnitOfWork Members

        /// <summary>
        /// Disposing the transaction without committing it rolls it back. Reading _context.Value
        /// here creates the context if nothing has used it yet, and then disposes it.
        /// </summary>
        public void Dispose()
        {
            // Transaction please be aware if you enabled it, closing connection or context will rolleback by default
            // so before disposing context your must commit or rollback.
            if (null != _transaction)
                _transaction.Dispose();

            // closing context.
            if (null != _context.Value)
                _context.Value.Dispose();
        }

        public int Commit() => _context.Value.Commit();

        /// <summary>
        /// Only the latest transaction is kept for Dispose. Calling this twice replaces the stored
        /// reference.
        /// </summary>
        public DbTransaction BeginTransaction()
        {
            _transaction = _context.Value.BeginTransaction();
            return _transaction;
        }

        #region SnapShot

        public void UnDo() => _context.Value.SnapshotManager.UnDo();

        public void Redo() => _context.Value.SnapshotManager.Redo();

        public bool CanUndo() => _context.Value.SnapshotManager.CanUndo();

        public bool CanRedo() => _context.Value.SnapshotManager.CanRedo();

        public void TakeSnapshot() => _context.Value.SnapshotManager.TakeSnapshot();
        #endregion

        #endregion
    }
}
