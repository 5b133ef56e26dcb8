/*
 * Exercises the data layer through units of work taken from the program's own composition
 * container, each test starting on a freshly seeded database. Helpers store and read posts through
 * separate short-lived units of work, so reads see only what a commit wrote to the store. The
 * tests check that repository calls are staged until Commit, what Commit's count includes, how
 * UnDo and Redo walk the staged changes, which audit rows a commit writes, that an outer
 * transaction can undo a commit, and what the two initializers leave.
 */
namespace Tests
{
    using Lib.DataAccess;
    using Lib.DataAccess.Interfaces;
    using Lib.Model;
    using LogicService;
    using System;
    using System.Linq;
    using Xunit;

    public class DataAccessTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins on a reseeded database;
        /// TestDatabase turns off parallel runs, which would otherwise share that one database.
        /// </summary>
        public DataAccessTests() => TestDatabase.Reset();

        /// <summary>
        /// Commits with the audit log left on, so the post's Added audit row is written as well;
        /// the unit of work is disposed before the post is returned.
        /// </summary>
        private static BlogPost Stored(string title)
        {
            var post = new BlogPost { Id = Guid.NewGuid(), Title = title };
            using (var unitOfWork = TestDatabase.NewUnitOfWork())
            {
                unitOfWork.GetRepository<BlogPost>().Add(post);
                unitOfWork.Commit();
            }
            return post;
        }

        /// <summary>
        /// A fresh unit of work for each read, so the answer comes from the store and not from a
        /// context still tracking the entity; the assertions below expect null when no post has the
        /// id.
        /// </summary>
        private static BlogPost Read(Guid id)
        {
            using (var unitOfWork = TestDatabase.NewUnitOfWork())
                return unitOfWork.GetRepository<BlogPost>().FindSingle(p => p.Id == id);
        }

        [Fact]
        public void RepositoryChangesAreStagedUntilCommitWritesThem()
        {
            var a = new BlogPost { Id = Guid.NewGuid(), Title = "a" };
            var b = new BlogPost { Id = Guid.NewGuid(), Title = "b" };
            using (var unitOfWork = TestDatabase.NewUnitOfWork())
            {
                unitOfWork.EnableAuditLog = false;
                var posts = unitOfWork.GetRepository<BlogPost>();
                posts.Add(a);
                posts.Add(b);
                // Add only stages the posts, so Exist does not see them before Commit.
                Assert.False(posts.Exist());
                // With the audit log off, Commit's count is just the two post rows.
                Assert.Equal(2, unitOfWork.Commit());
                Assert.Equal(2, posts.Count());
                Assert.Equal("b", posts.Find(p => p.Id == b.Id).Single().Title);

                a.Title = "a2";
                posts.Update(a);
                posts.Remove(b);
                // The removal is staged too, so b still exists until the next Commit, which writes
                // a's update and b's delete, 2 rows; a Commit with nothing staged then writes 0.
                Assert.True(posts.Exist(p => p.Id == b.Id));
                Assert.Equal(2, unitOfWork.Commit());
                Assert.Equal(0, unitOfWork.Commit());
            }
            Assert.Equal("a2", Read(a.Id).Title);
            Assert.Null(Read(b.Id));

            // Two units of work from one container: the commit through first must go through while
            // second is open and holds a repository of the same entity type.
            var container = Program.CreateContainer();
            var c = new BlogPost { Id = Guid.NewGuid(), Title = "c" };
            using (var first = container.GetExportedValue<IUnitOfWork>())
            using (var second = container.GetExportedValue<IUnitOfWork>())
            {
                var posts = first.GetRepository<BlogPost>();
                second.GetRepository<BlogPost>();
                posts.Add(c);
                first.Commit();
            }
            Assert.Equal("c", Read(c.Id).Title);
        }

        [Fact]
        public void UnDoRevertsTheNewestChangeRedoReappliesItAndCommitClearsBoth()
        {
            var a = Stored("a");
            var b = Stored("b");
            using (var unitOfWork = TestDatabase.NewUnitOfWork())
            {
                unitOfWork.EnableAuditLog = false;
                var posts = unitOfWork.GetRepository<BlogPost>();
                a = posts.FindSingle(p => p.Id == a.Id);
                b = posts.FindSingle(p => p.Id == b.Id);
                a.Title = "a2";
                posts.Update(a);
                b.Title = "b2";
                posts.Update(b);

                // UnDo reverts only the newest staged change, b's title, on the entity itself; a's
                // update stays staged, so Commit writes 1 row and leaves nothing to undo or redo.
                unitOfWork.UnDo();
                Assert.Equal(new[] { "a2", "b" }, new[] { a.Title, b.Title });
                Assert.True(unitOfWork.CanUndo() && unitOfWork.CanRedo());
                Assert.Equal(1, unitOfWork.Commit());
                Assert.False(unitOfWork.CanUndo() || unitOfWork.CanRedo());

                // Undo and redo can alternate on the same change; after the last Redo, b3 is
                // staged again and Commit writes its 1 row.
                b.Title = "b3";
                posts.Update(b);
                unitOfWork.UnDo();
                Assert.Equal("b", b.Title);
                unitOfWork.Redo();
                Assert.Equal("b3", b.Title);
                unitOfWork.UnDo();
                Assert.Equal("b", b.Title);
                unitOfWork.Redo();
                Assert.Equal(1, unitOfWork.Commit());

                var c = new BlogPost { Id = Guid.NewGuid(), Title = "c" };
                posts.Add(c);
                // Undoing the add unstages c, so the later title change stages nothing and Commit
                // writes 0 rows.
                unitOfWork.UnDo();
                c.Title = "c2";
                Assert.Equal(0, unitOfWork.Commit());
                Assert.Null(Read(c.Id));
            }
            Assert.Equal("a2", Read(a.Id).Title);
            Assert.Equal("b3", Read(b.Id).Title);
        }

        [Fact]
        public void CommitWritesAuditRowsUnlessTheAuditLogIsOff()
        {
            // The audit log is on by default: Stored's commit writes an Added row, the update a
            // Modified row for its one changed column, Title, and the removal a Deleted row, 3 in
            // all for this record id, with the values carried in NewValue.
            var post = Stored("first");
            using (var unitOfWork = TestDatabase.NewUnitOfWork())
            {
                var posts = unitOfWork.GetRepository<BlogPost>();
                post = posts.FindSingle(p => p.Id == post.Id);
                post.Title = "second";
                posts.Update(post);
                unitOfWork.Commit();
                posts.Remove(post);
                unitOfWork.Commit();

                // Audit.RecordID is a string, so the Guid is turned into text before the query
                // compares them.
                var recordId = post.Id.ToString();
                var audits = unitOfWork.GetRepository<Audit>().Find(a => a.RecordID == recordId).ToList();
                Assert.Equal(3, audits.Count);
                Assert.Contains("first", audits.Single(a => a.AuditState == AuditState.Added).NewValue);
                var update = audits.Single(a => a.AuditState == AuditState.Modified);
                Assert.Equal(new[] { "Title", "first", "second" }, new[] { update.ColumnName, update.OriginalValue, update.NewValue });
                Assert.Contains("second", audits.Single(a => a.AuditState == AuditState.Deleted && a.TableName == "BlogPost").NewValue);

                var auditCount = unitOfWork.GetRepository<Audit>().Count();
                // With the log off, Commit counts just the one post and adds no Audit row.
                unitOfWork.EnableAuditLog = false;
                posts.Add(new BlogPost { Id = Guid.NewGuid(), Title = "unaudited" });
                Assert.Equal(1, unitOfWork.Commit());
                Assert.Equal(auditCount, unitOfWork.GetRepository<Audit>().Count());
            }
        }

        [Fact]
        public void RollbackAfterCommitLeavesNothingWritten()
        {
            var post = new BlogPost { Id = Guid.NewGuid(), Title = "rolled back" };
            using (var unitOfWork = TestDatabase.NewUnitOfWork())
            using (var transaction = unitOfWork.BeginTransaction())
            {
                unitOfWork.GetRepository<BlogPost>().Add(post);
                // The audit log is on, so Commit writes the post and its Added audit row, 2 rows,
                // inside the outer transaction; Rollback then leaves the post unwritten.
                Assert.Equal(2, unitOfWork.Commit());
                transaction.Rollback();
            }
            Assert.Null(Read(post.Id));
        }

        [Fact]
        public void SeedInitializerGivesTheThreeCategories()
        {
            // These three categories come from BlogContextSeedInitializer, which Reset runs before
            // each test.
            using (var unitOfWork = TestDatabase.NewUnitOfWork())
                Assert.Equal(new[] { ".NET Framework", "SQL Server", "jQuery" },
                    unitOfWork.GetRepository<Category>().Find().Select(c => c.Name).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void CustomInitializerCreatesGlobalDataOnANewDatabaseAndKeepsAMatchingOne()
        {
            // After Delete, the custom initializer creates the database with a GLOBAL_DATA table
            // that has no rows.
            using (var context = new BlogContext())
            {
                context.Database.Delete();
                new BlogContextCustomInitializer().InitializeDatabase(context);
                Assert.Equal(0, context.Database.SqlQuery<int>("SELECT COUNT(*) FROM GLOBAL_DATA").Single());
            }
            // A second run over the existing database keeps the post stored in between, so it does
            // not recreate the database.
            var post = Stored("kept");
            using (var context = new BlogContext())
                new BlogContextCustomInitializer().InitializeDatabase(context);
            Assert.Equal("kept", Read(post.Id).Title);
        }
    }
}
