/*
 * Keeps an existing database whose schema matches the model; otherwise drops it, creates it from
 * the model and adds an extra GLOBAL_DATA key-value table with raw SQL.
 */
namespace Lib.DataAccess
{
    using Lib.Model;
    using System.Data.Entity;
    using System.Data.Entity.Migrations;

    public class BlogContextCustomInitializer : IDatabaseInitializer<BlogContext>
    {
        public void InitializeDatabase(BlogContext context)
        {
            var dbScript = "CREATE TABLE GLOBAL_DATA([KEY] VARCHAR(50), [VALUE] VARCHAR(250))";
            if (context.Database.Exists() && context.Database.CompatibleWithModel(throwIfNoMetadata: true))
            {  // If database and tables exist.
            }
            else
            {  // Else If database or tables not exist.
                context.Database.Delete();
                context.Database.Create();

                context.Database.ExecuteSqlCommand(dbScript);
            }
        }
    }
}
