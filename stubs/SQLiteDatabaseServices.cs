// Stand-in: the SQLite EF6 provider with what it lacks for this code: database exists, create,
// delete and create-script, for a database file. All else hands on to the provider itself.
namespace Stubs.SQLite
{
    using System;
    using System.Data.Common;
    using System.Data.Entity.Core.Common;
    using System.Data.Entity.Core.Common.CommandTrees;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.SQLite;
    using System.Data.SQLite.EF6;
    using System.IO;
    using System.Linq;

    public class SQLiteDatabaseServices : DbProviderServices
    {
        private static readonly DbProviderServices Provider =
            (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree) => Provider.CreateCommandDefinition(providerManifest, commandTree);

        protected override string GetDbProviderManifestToken(DbConnection connection) => Provider.GetProviderManifestToken(connection);

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => Provider.GetProviderManifest(manifestToken);

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) => File.Exists(FileOf(connection));

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            SQLiteConnection.ClearAllPools();
            File.Delete(FileOf(connection));
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var wasOpen = connection.State == System.Data.ConnectionState.Open;
            if (!wasOpen)
                connection.Open();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    // The script makes only tables with their columns and primary keys, with no
                    // foreign keys or indexes, and its manifest token is ignored; the SQL Server
                    // provider's script also adds the foreign key constraints.
                    command.CommandText = DbCreateDatabaseScript(null, storeItemCollection);
                    command.CommandTimeout = commandTimeout ?? command.CommandTimeout;
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                if (!wasOpen)
                    connection.Close();
            }
        }

        /// <summary>
        /// One CREATE TABLE a store entity set: its columns with their store type and
        /// nullability, and its primary key.
        /// </summary>
        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection) =>
            string.Join("\n", storeItemCollection.GetItems<EntityContainer>()
                .SelectMany(c => c.BaseEntitySets.OfType<EntitySet>())
                .Select(set => string.Format("CREATE TABLE [{0}] ({1}, PRIMARY KEY ({2}));",
                    set.Table ?? set.Name,
                    string.Join(", ", set.ElementType.Properties.Select(p => string.Format("[{0}] {1}{2}", p.Name, p.TypeUsage.EdmType.Name, p.Nullable ? "" : " NOT NULL"))),
                    string.Join(", ", set.ElementType.KeyMembers.Select(k => "[" + k.Name + "]")))));

        private static string FileOf(DbConnection connection) => new SQLiteConnectionStringBuilder(connection.ConnectionString).DataSource;
    }
}
