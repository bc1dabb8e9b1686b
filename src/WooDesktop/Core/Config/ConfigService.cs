using System.IO;
using System.Text.Json;

namespace WooDesktop.Core.Config;

/// <summary>
/// خواندن و نوشتن config.json در AppDir. خواندن، تغییر و ذخیره زیر یک قفل است،
/// چون SyncWorker و RegistrationService از رشته‌های پس‌زمینه صدا می‌زنند.
/// </summary>
public static class ConfigService
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string ConfigPath => Path.Combine(AppPaths.AppDir, "config.json");

    public static AppConfig Load()
    {
        // Monitor locks are re-entrant, so Update can call Load, and Load can call Save, while
        // holding Gate.
        lock (Gate)
        {
            AppConfig cfg;
            try
            {
                // A JSON literal null also yields defaults. Malformed JSON and other IO errors
                // propagate instead of falling through.
                cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                // فایل خراب یا قفل را با تنظیمات خالی بازنویسی نمی‌کنیم
                cfg = new AppConfig();
            }
            // The InstallId is generated once and saved immediately, so it stays stable across
            // runs. On first start this save also creates config.json.
            if (string.IsNullOrEmpty(cfg.InstallId))
            {
                cfg.InstallId = Guid.NewGuid().ToString("N");
                Save(cfg);
            }
            return cfg;
        }
    }

    public static bool IsConfigured(AppConfig? cfg = null)
    {
        // When no config is passed, a fresh copy is loaded from disk.
        var s = (cfg ?? Load()).ActiveStore;
        return s is not null
               && !string.IsNullOrWhiteSpace(s.StoreUrl)
               && !string.IsNullOrWhiteSpace(s.ConsumerKey)
               && !string.IsNullOrWhiteSpace(s.ConsumerSecret);
    }

    public static void SetActiveStoreId(string id) => Update(c => c.ActiveStoreId = id);

    public static StoreConfig AddStore(bool setActive) => Update(c =>
    {
        var store = NewStore(c);
        if (setActive) c.ActiveStoreId = store.Id;
        return store;
    });

    /// <summary>فروشگاه و پوشه‌اش (کش محلی و سفارش‌های چاپ‌شده) حذف می‌شود.</summary>
    public static void DeleteStore(string id)
    {
        Update(c =>
        {
            c.Stores.RemoveAll(s => s.Id == id);
            // If the active store was removed, the first remaining store becomes active, or null
            // if none remain.
            if (c.ActiveStore is null) c.ActiveStoreId = c.Stores.FirstOrDefault()?.Id;
            return c;
        });
        var dir = Path.Combine(AppPaths.StoresDir, id);
        try
        {
            // An empty id would make dir StoresDir itself, and deleting it would remove every
            // store's folder.
            if (id.Length > 0 && Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch
        {
            // پوشه در حال استفاده است؛ در اجرای بعدی بی‌اثر می‌ماند
        }
    }

    /// <summary>تغییر فروشگاه فعال؛ اگر فروشگاهی نیست، یکی ساخته و فعال می‌شود.</summary>
    public static StoreConfig UpsertActiveStore(Action<StoreConfig> change) => Update(c =>
    {
        var store = c.ActiveStore;
        if (store is null)
        {
            store = NewStore(c);
            c.ActiveStoreId = store.Id;
        }
        change(store);
        return store;
    });

    private static StoreConfig NewStore(AppConfig cfg)
    {
        // Twelve hex characters of a GUID serve as both the id and the folder name under
        // StoresDir.
        var store = new StoreConfig { Id = Guid.NewGuid().ToString("N")[..12] };
        cfg.Stores.Add(store);
        return store;
    }

    /// <summary>
    /// Load, change and Save run under one lock, so concurrent updates cannot overwrite each other.
    /// The change delegate runs while the lock is held.
    /// </summary>
    private static T Update<T>(Func<AppConfig, T> change)
    {
        lock (Gate)
        {
            var cfg = Load();
            var result = change(cfg);
            Save(cfg);
            return result;
        }
    }

    private static void Save(AppConfig cfg)
    {
        AppPaths.Ensure();
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(cfg, Json));
    }
}
