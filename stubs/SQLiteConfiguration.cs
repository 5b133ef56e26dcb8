// Stand-in: registers SQLite with Entity Framework in place of SQL Server, which can't run here.
// App.config names this class in <entityFramework codeConfigurationType="..."/>.
namespace Stubs.SQLite
{
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.Infrastructure.Interception;
    using System.Data.SQLite;
    using System.Data.SQLite.EF6;

    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", new SQLiteDatabaseServices());
            // The netstandard SQLiteConnection gives no provider factory of its own.
            SetProviderFactoryResolver(new FactoryResolver());
            AddInterceptor(new FinishedTransactionInterceptor());
        }

        private class FactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection) =>
                connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
        }

        /// <summary>
        /// A committed or rolled back SQLiteTransaction has no connection, and a second Dispose
        /// of it throws ObjectDisposedException; such a transaction holds nothing to dispose.
        /// </summary>
        private class FinishedTransactionInterceptor : IDbTransactionInterceptor
        {
            public void Disposing(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext)
            {
                if (transaction.Connection == null)
                    interceptionContext.SuppressExecution();
            }

            public void ConnectionGetting(DbTransaction transaction, DbTransactionInterceptionContext<DbConnection> interceptionContext) { }
            public void ConnectionGot(DbTransaction transaction, DbTransactionInterceptionContext<DbConnection> interceptionContext) { }
            public void IsolationLevelGetting(DbTransaction transaction, DbTransactionInterceptionContext<System.Data.IsolationLevel> interceptionContext) { }
            public void IsolationLevelGot(DbTransaction transaction, DbTransactionInterceptionContext<System.Data.IsolationLevel> interceptionContext) { }
            public void Committing(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext) { }
            public void Committed(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext) { }
            public void Disposed(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext) { }
            public void RollingBack(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext) { }
            public void RolledBack(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext) { }
        }
    }
}
