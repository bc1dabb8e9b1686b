using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using WooDesktop.Core.Api;
using WooDesktop.Core.Config;
using WooDesktop.Core.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WooDesktop.Tests;

/// <summary>Points the local application data at a temporary folder before anything reads AppPaths.</summary>
internal static class TestEnv
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test reads AppPaths; a new folder per run
    /// keeps runs from sharing data.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAppDataAtTemp() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Path.Combine(Path.GetTempPath(), "woodesktop-tests-" + Guid.NewGuid().ToString("N")));

    /// <summary>Empties AppDir: no config, no stores, no caches.</summary>
    public static void Reset()
    {
        if (Directory.Exists(AppPaths.AppDir)) Directory.Delete(AppPaths.AppDir, recursive: true);
        AppPaths.Ensure();
        Database.Init();
    }

    /// <summary>An active store as SettingsPage saves it, with its cache opened; sound off (it plays through WPF).</summary>
    public static void UseStore(string url, string key, string secret, Action<StoreConfig>? more = null)
    {
        ConfigService.UpsertActiveStore(s =>
        {
            s.StoreUrl = url;
            s.ConsumerKey = key;
            s.ConsumerSecret = secret;
            s.OrderSoundEnabled = false;
            more?.Invoke(s);
        });
        // Reopened so the cache belongs to the store just saved.
        Database.Init();
    }
}

/// <summary>The stand-in store from stubs/WooStub, in-process on a free loopback port.</summary>
internal sealed class StubServer : IAsyncDisposable
{
    public const string Key = "ck_stub_key";
    public const string Secret = "cs_stub_secret";

    private readonly WebApplication _app;

    private StubServer(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    /// <summary>The query string of every request the store received.</summary>
    public List<string> Queries { get; } = [];

    public static async Task<StubServer> StartAsync()
    {
        // Port 0 lets the OS choose a free port, so Url is only meaningful after StartAsync.
        var app = StubStore.Build(["--urls", "http://127.0.0.1:0"]);
        var server = new StubServer(app);
        // This middleware has to be added before StartAsync.
        app.Use(async (ctx, next) =>
        {
            // Requests can be handled concurrently, so the list is locked; a missing query string
            // is recorded as empty.
            lock (server.Queries) server.Queries.Add(ctx.Request.QueryString.Value ?? "");
            await next();
        });
        await app.StartAsync();
        return server;
    }

    public WooCommerceClient Client(string secret = Secret) => new(Url, Key, secret, 10);

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
