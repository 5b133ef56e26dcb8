namespace Lib.DataAccess.Interfaces
{
    using System;
    using System.Data.Common;
    using System.Linq;

    /// <summary>
    /// Groups repositories that share one context, so their changes commit together and share one
    /// undo history.
    /// </summary>
    public interface IUnitOfWork : IDisposable
    {
        /// <summary>
        /// Flag to enable or disable audit logger.
        /// </summary>
        bool EnableAuditLog { get; set; }

        /// <summary>
        /// Saves all pending changes and clears undo and redo history.
        /// </summary>
        int Commit();

        IRepository<TSet> GetRepository<TSet>() where TSet : class;

        /// <summary>
        /// Get transaction to commit or rollback (undo db operations) if your operations require it.
        /// </summary>
        /// <returns>takes transaction instance</returns>
        DbTransaction BeginTransaction();

        #region SnapShot

        /// <summary>
        /// Undo changes to fetch from DB
        /// </summary>
        void UnDo();

        /// <summary>
        /// Redo the undone data
        /// </summary>
        void Redo();

        /// <summary>
        /// True when at least one snapshot is waiting to be undone.
        /// </summary>
        bool CanUndo();

        bool CanRedo();

        /// <summary>
        /// Take a snapshot to track changes of the context.
        /// </summary>
        void TakeSnapshot();

        #endregion
    }
}
