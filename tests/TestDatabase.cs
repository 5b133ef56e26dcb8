[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    using Lib.DataAccess;
    using Lib.DataAccess.Interfaces;
    using LogicService;

    /// <summary>
    /// The database of Tests.dll.config, seeded anew, and units of work from the program's container.
    /// </summary>
    static class TestDatabase
    {
        public static void Reset()
        {
            using (var context = new BlogContext())
                new BlogContextSeedInitializer().InitializeDatabase(context);
        }

        public static IUnitOfWork NewUnitOfWork() => Program.CreateContainer().GetExportedValue<IUnitOfWork>();
    }
}
