/*
 * Entity Framework context for blog posts, categories and audit rows that layers auditing and
 * undo/redo over change tracking. Before each save, the SavingChanges handler turns pending added,
 * deleted or modified entries into Audit rows. TakeSnapshot pushes pending changes onto an undo
 * stack, and UnDo and Redo move snapshots between the two stacks while rewriting entry values and
 * states. A Commit that saves empties both stacks, so undo history never outlives a save.
 */
namespace Lib.DataAccess
{
    using Lib.DataAccess.Interfaces;
    using Lib.Model;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.DataAnnotations;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.Linq.Mapping;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Xml;

    /// <summary>
    /// Exported to MEF with a non-shared policy, so every import gets its own context and therefore
    /// its own snapshot stacks.
    /// </summary>
    [Export(typeof(IContext))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class BlogContext : DbContext, IContext, ISnapshotManager
    {
        #region Fields

        /// <summary>
        /// Snapshots that can still be undone, newest on top; each holds one SnapData per entity
        /// that had pending changes when it was taken.
        /// </summary>
        private Stack<IEnumerable<SnapData>> _unDoList = new Stack<IEnumerable<SnapData>>();
        /// <summary>
        /// Snapshots popped by UnDo and waiting for Redo; TakeSnapshot empties it, so recording a
        /// new step discards redo history.
        /// </summary>
        private Stack<IEnumerable<SnapData>> _redoList = new Stack<IEnumerable<SnapData>>();
        private DbSet<BlogPost> blogPosts;
        private DbSet<Category> categories;
        private DbSet<Audit> audits;
        private bool isAuditEnabled;

        #endregion

        #region Constructors

        public BlogContext()
        {
            IsAuditEnabled = true;
            // The handler is attached once and runs on every save of the underlying ObjectContext,
            // whether it goes through Commit or a direct SaveChanges call.
            ObjectContext.SavingChanges += OnSavingChanges;
        }

        #endregion

        #region Properties

        public System.Data.Entity.Core.Objects.ObjectContext ObjectContext => (this as System.Data.Entity.Infrastructure.IObjectContextAdapter).ObjectContext;

        public DbSet<BlogPost> BlogPosts { get => blogPosts; set => blogPosts = value; }

        public DbSet<Category> Categories { get => categories; set => categories = value; }

        public DbSet<Audit> Audits { get => audits; set => audits = value; }

        public ISnapshotManager SnapshotManager => this;

        /// <summary>
        /// Gets or sets flag to enable or disable audit logger.
        /// </summary>
        public bool IsAuditEnabled { get => isAuditEnabled; set => isAuditEnabled = value; }

        #endregion

        #region Methods

        /// <summary>
        /// Setting the state through Entry also starts tracking a detached entity, so Update and
        /// Remove work on an entity loaded elsewhere without a separate Attach.
        /// </summary>
        public void ChangeState<T>(T entity, EntityState state) where T : class => Entry<T>(entity).State = state;

        public IDbSet<T> GetEntitySet<T>() where T : class => Set<T>();

        public virtual int Commit()
        {
            // Saves only when some entry is Added, Deleted or Modified; with nothing pending it
            // returns 0 and leaves the snapshot stacks as they are. After a save the stacks are
            // cleared because the saved values become the new baseline.
            if (ChangeTracker.Entries().Any(IsChanged))
            {
                var commited = SaveChanges();
                ClearSnapshots();

                return commited;
            }

            return 0;
        }

        #region Audit Logger

        private static bool IsChanged(DbEntityEntry entity) => IsStateEqual(entity, EntityState.Added) || IsStateEqual(entity, EntityState.Deleted) || IsStateEqual(entity, EntityState.Modified);

        /// <summary>
        /// EntityState values are bit flags, so the state is masked: Modified (16) &amp; Modified
        /// gives 16 and matches, while Unchanged (2) &amp; Modified gives 0.
        /// </summary>
        private static bool IsStateEqual(DbEntityEntry entity, EntityState state) => (entity.State & state) == state;

        #endregion

        /// <summary>
        /// Opens the store connection when needed so the transaction can start on it.
        /// </summary>
        public virtual DbTransaction BeginTransaction()
        {
            var conn = this.ObjectContext.Connection;
            if (conn.State != ConnectionState.Open)
                conn.Open();

            return conn.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Runs at the start of a save; every pending entry yields its audit rows, which are added
        /// to the Audits set.
        /// </summary>
        private void OnSavingChanges(object sender, EventArgs e)
        {
            if (IsAuditEnabled)
            {
                //only for added, updated or deleted records.
                var modifiedEntries = ChangeTracker.Entries().Where(p => p.State == EntityState.Added || p.State == EntityState.Deleted || p.State == EntityState.Modified);
                if (null != modifiedEntries)
                {
                    foreach (var entry in modifiedEntries)
                    {
                        //generate audit (log information).
                        var auditRecords = CreateAuditRecordsForChanges(entry);
                        foreach (var audit in auditRecords)
                            Audits.Add(audit);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the audit rows for one entry, all stamped with one UTC time. The table name comes
        /// from a TableAttribute on the entity class, or else the class name; the record id is the
        /// value of the single [Key] property, and Single throws when a type has none or several.
        /// </summary>
        private List<Audit> CreateAuditRecordsForChanges(DbEntityEntry dbEntry)
        {
            List<Audit> result = new List<Audit>();
            DateTime changeTime = DateTime.UtcNow;

            // Get Table Name
            var tableAttr = ((TableAttribute[])dbEntry.Entity.GetType().GetCustomAttributes(typeof(TableAttribute), false)).SingleOrDefault();
            string tableName = tableAttr != null ? tableAttr.Name : dbEntry.Entity.GetType().Name;

            // Get Primary Key
            string keyName = dbEntry.Entity.GetType().GetProperties().Single(p => p.GetCustomAttributes(typeof(KeyAttribute), false).Count() > 0).Name;

            // Added and Deleted entries give one row with the whole entity as XML in NewValue; a
            // Modified entry with two of its five properties changed gives two rows, each with
            // ColumnName and old and new values as strings.
            if (dbEntry.State == EntityState.Added)
            {
                // For Inserts, record only the new values
                result.Add(new Audit()
                {
                    Id = Guid.NewGuid(),
                    AuditDateInUTC = changeTime,
                    AuditState = AuditState.Added,
                    TableName = tableName,
                    RecordID = dbEntry.CurrentValues.GetValue<object>(keyName).ToString(),
                    NewValue = ToXmlString(dbEntry.CurrentValues.ToObject())
                });
            }
            else if (dbEntry.State == EntityState.Deleted)
            {
                // For Deletes, record the original values.
                result.Add(new Audit()
                {
                    Id = Guid.NewGuid(),
                    AuditDateInUTC = changeTime,
                    AuditState = AuditState.Deleted,
                    TableName = tableName,
                    RecordID = dbEntry.OriginalValues.GetValue<object>(keyName).ToString(),
                    NewValue = ToXmlString(dbEntry.OriginalValues.ToObject())
                });
            }
            else if (dbEntry.State == EntityState.Modified)
            {
                // For updates, create audit log per each modified property.
                foreach (string propertyName in dbEntry.OriginalValues.PropertyNames)
                {
                    // object.Equals compares boxed values, so equal numbers, equal strings and
                    // null against null all count as unchanged and produce no row.
                    if (!Equals(dbEntry.OriginalValues.GetValue<object>(propertyName), dbEntry.CurrentValues.GetValue<object>(propertyName)))
                    {
                        result.Add(new Audit()
                        {
                            Id = Guid.NewGuid(),
                            AuditDateInUTC = changeTime,
                            AuditState = AuditState.Modified,
                            TableName = tableName,
                            RecordID = dbEntry.OriginalValues.GetValue<object>(keyName).ToString(),
                            ColumnName = propertyName,
                            OriginalValue = dbEntry.OriginalValues.GetValue<object>(propertyName) == null ? null : dbEntry.OriginalValues.GetValue<object>(propertyName).ToString(),
                            NewValue = dbEntry.CurrentValues.GetValue<object>(propertyName) == null ? null : dbEntry.CurrentValues.GetValue<object>(propertyName).ToString()
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The serializer is built for the runtime type of the value, which here is the entity
        /// class instance produced by ToObject.
        /// </summary>
        private static string ToXmlString(object value)
        {
            var serializer = new DataContractSerializer(value.GetType());
            using (var sw = new StringWriter())
            using (var writer = new XmlTextWriter(sw))
            {
                serializer.WriteObject(writer, value);
                return sw.ToString();
            }
        }

        #endregion

        #region SnapShot

        /// <summary>
        /// Captures the pending Added, Modified and Deleted entries as one undo step.
        /// </summary>
        public void TakeSnapshot()
        {
            _redoList.Clear();

            // Entries() detects changes by itself only when automatic detection is on, so with it
            // off the scan is forced here to catch edited properties.
            if (!Configuration.AutoDetectChangesEnabled)
                ChangeTracker.DetectChanges();

            var changes = ChangeTracker.Entries().Where(e => e.State == EntityState.Added || e.State == EntityState.Modified || e.State == EntityState.Deleted);
            if (null != changes)
            {
                var snapData = new List<SnapData>();
                foreach (var entry in changes)
                {
                    // Entities already in any snapshot on the undo stack are skipped, so an entity
                    // edited in two successive steps is recorded only in the first. Deleted and
                    // Modified entries keep their original values and Added and Modified entries
                    // keep their current values, as copies made by ToObject.
                    if (entry.Entity != null && !_unDoList.Any(v => v.Any(s => s.Entity.Equals(entry.Entity))))
                        snapData.Add(new SnapData()
                        {
                            OrginalValue = (entry.State == EntityState.Deleted || entry.State == EntityState.Modified) ? entry.OriginalValues == null ? entry.GetDatabaseValues() : entry.OriginalValues.ToObject() : null,
                            Value = (entry.State == EntityState.Added || entry.State == EntityState.Modified) ? entry.CurrentValues.ToObject() : null,
                            State = entry.State,
                            Entity = entry.Entity
                        });
                }

                // An empty snapshot is not pushed, so CanUndo stays false when nothing was
                // pending.
                if (snapData.Count > 0)
                    _unDoList.Push(snapData.AsEnumerable());
            }
        }

        /// <summary>
        /// Reverts the newest snapshot and moves it to the redo stack. Modified entries get their
        /// original current values back, deleted entries get their original values reloaded from
        /// the database, added entries are detached, and the others end up Unchanged.
        /// </summary>
        public void UnDo()
        {
            if (CanUndo())
            {
                // Automatic detection is paused while values and states are rewritten, so Entry
                // calls do not rescan the tracker inside the loop, and it is restored afterwards.
                bool isAutoTrackingEnabled = Configuration.AutoDetectChangesEnabled;
                Configuration.AutoDetectChangesEnabled = false;

                IEnumerable<SnapData> lastSnapshot = _unDoList.Pop();
                _redoList.Push(lastSnapshot);
                foreach (SnapData data in lastSnapshot)
                {
                    DbEntityEntry entry = this.Entry(data.Entity);
                    if (data.State == EntityState.Modified)
                    {
                        entry.CurrentValues.SetValues(data.OrginalValue);
                        // Original values are reloaded from the database, one query per modified
                        // entry and likewise per deleted entry below, so each entry's baseline
                        // matches the stored row.
                        var dbValues = entry.GetDatabaseValues();
                        entry.OriginalValues.SetValues(dbValues);
                    }
                    else if (data.State == EntityState.Deleted)
                    {
                        var dbValues = entry.GetDatabaseValues();
                        entry.OriginalValues.SetValues(dbValues);
                    }

                    entry.State = data.State == EntityState.Added ? EntityState.Detached : EntityState.Unchanged;
                }

                Configuration.AutoDetectChangesEnabled = isAutoTrackingEnabled;
            }
        }

        /// <summary>
        /// Reapplies the newest undone snapshot and moves it back to the undo stack. Each entry gets
        /// its recorded state back; modified entries also get their recorded current and original
        /// values.
        /// </summary>
        public void Redo()
        {
            if (CanRedo())
            {
                bool isAutoTrackingEnabled = Configuration.AutoDetectChangesEnabled;

                Configuration.AutoDetectChangesEnabled = false;

                // The snapshot goes back onto the undo stack, so a later UnDo can revert it again.
                IEnumerable<SnapData> lastSnapshot = _redoList.Pop();
                _unDoList.Push(lastSnapshot);
                if (null != lastSnapshot && lastSnapshot.Count() > 0)
                {
                    foreach (SnapData data in lastSnapshot)
                    {
                        DbEntityEntry entry = this.Entry(data.Entity);
                        if (data.State == EntityState.Modified)
                        {
                            entry.CurrentValues.SetValues(data.Value);
                            entry.OriginalValues.SetValues(data.OrginalValue);
                        }
                        else if (data.State == EntityState.Deleted)
                        {
                            // Deleted entries reload their original values from the database, one
                            // query each, before their state is set back to Deleted.
                            var dbValues = entry.GetDatabaseValues();
                            entry.OriginalValues.SetValues(dbValues);
                        }

                        // An added entity that UnDo detached is tracked again as Added, because
                        // Entry starts tracking a detached entity.
                        entry.State = data.State;
                    }
                }

                Configuration.AutoDetectChangesEnabled = isAutoTrackingEnabled;
            }
        }

        public bool CanUndo() => _unDoList.Count > 0;

        public bool CanRedo() => _redoList.Count > 0;

        /// <summary>
        /// Commit calls this after a save, so undo never reaches back across a commit.
        /// </summary>
        public void ClearSnapshots()
        {
            _redoList.Clear();
            _unDoList.Clear();
        }

        #endregion

    }

    /// <summary>
    /// One entity's record within a snapshot: its state at capture, copies of current and original
    /// values where that state has them, and the tracked entity itself, used to find its entry
    /// again.
    /// </summary>
    class SnapData
    {
        public EntityState State;
        public object Value;
        public object OrginalValue;
        public object Entity;
    }
}
