/*
 * Holds one shared cache repository and sync worker for the whole app; Bootstrap initializes the
 * database before starting the worker, and Shutdown stops it.
 */
using WooDesktop.Core.Data;
using WooDesktop.Core.Sync;

namespace WooDesktop;

public static class AppServices
{
    public static CacheRepository Repo { get; } = new();
    public static SyncWorker Sync { get; } = new();

    public static void Bootstrap()
    {
        Database.Init();
        Sync.Start();
    }

    public static void Shutdown() => Sync.Stop();
}
