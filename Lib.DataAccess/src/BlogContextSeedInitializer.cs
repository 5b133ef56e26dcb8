/*
 * Drops and recreates the database on every initialization, then seeds three categories with new
 * Guid keys. The save goes through BlogContext, whose auditing is on by default, so its handler
 * builds Added audit rows for them.
 */
namespace Lib.DataAccess
{
    using Lib.Model;
    using System;
    using System.Data.Entity;

    public class BlogContextSeedInitializer : DropCreateDatabaseAlways<BlogContext>
    {
        protected override void Seed(BlogContext context)
        {
            #region Categories

            var dotNetCategory = new Category { Id = Guid.NewGuid(), Name = ".NET Framework" };
            var sqlServerCategory = new Category { Id = Guid.NewGuid(), Name = "SQL Server" };
            var jQueryCategory = new Category { Id = Guid.NewGuid(), Name = "jQuery" };

            context.Categories.Add(dotNetCategory);
            context.Categories.Add(sqlServerCategory);
            context.Categories.Add(jQueryCategory);

            #endregion

            context.SaveChanges();
        }
    }
}
