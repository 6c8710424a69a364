using System.Runtime.CompilerServices;
using SQLitePCL;

namespace QuadaLix.Kernel;

internal static class SqliteProviderBootstrap
{
    /*
     * A module initializer runs before any application-code member of this
     * assembly executes.
     */
    [ModuleInitializer]
    internal static void Initialize()
    {
        // This selects the bundled native SQLite provider before any database code can run.
        Batteries_V2.Init();
    }
}
