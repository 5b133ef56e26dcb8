namespace Lib.DataAccess.Interfaces
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity;

    /// <summary>
    /// The context shared by a unit of work and its repositories. It covers entity sets, state
    /// changes, transactions, commits and snapshot history.
    /// </summary>
    public interface IContext : IDisposable
    {
        /// <summary>
        /// Flag to enable or disable audit logger.
        /// </summary>
        bool IsAuditEnabled { get; set; }

        /// <summary>
        /// Managers snapshots operations to revert database changes on the unit of work level.
        /// </summary>
        ISnapshotManager SnapshotManager { get; }

        IDbSet<T> GetEntitySet<T>() where T : class;

        void ChangeState<T>(T entity, EntityState state) where T : class;

        /// <summary>
        /// Takes the current database transaction or creates new one.
        /// </summary>
        /// <returns>db transaction based on connection</returns>
        DbTransaction BeginTransaction();

        /// <summary>
        /// Returns the number of objects written, or 0 when nothing was pending.
        /// </summary>
        int Commit();

    }
}
