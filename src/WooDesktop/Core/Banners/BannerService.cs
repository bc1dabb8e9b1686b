/*
 * Loads dashboard banners, reusing a cache file while it is under a day old and refreshing it from
 * a remote JSON list when it is stale, missing or forced. GetBanners reads the cache through
 * ReadCache and calls FetchRemote only when needed. If that fetch fails, it keeps the cached
 * items. FetchRemote downloads each image once into the images folder and rewrites the cache with
 * a Unix-seconds timestamp, which GetBanners compares against TtlSeconds. Every failure is
 * swallowed, so callers get an empty or shorter list instead of an exception.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using WooDesktop.Core.Config;

namespace WooDesktop.Core.Banners;

public sealed class BannerItem
{
    public string LinkUrl { get; set; } = "";
    public string LocalImage { get; set; } = "";
}

/// <summary>
/// Dashboard banners from the vendor's list. The list is cached in AppDir for a day and each
/// image is downloaded into AppDir/banners; when the server can't be reached the cache is used.
/// </summary>
public static class BannerService
{
    private const int TtlSeconds = 24 * 60 * 60;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string CachePath => Path.Combine(AppPaths.AppDir, "banners_cache.json");
    private static string ImagesDir => Path.Combine(AppPaths.AppDir, "banners");

    public static List<BannerItem> GetBanners(bool force = false)
    {
        try
        {
            AppPaths.Ensure();
            var (cached, fetchedAt) = ReadCache();
            // With no readable cache, fetchedAt is 0, so age equals the whole current Unix time
            // and is well past the TTL.
            var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - fetchedAt;
            // A failed fetch yields null, so the stale cached items are still shown; if both are
            // null the result is empty.
            var items = force || cached is null || age >= TtlSeconds
                ? FetchRemote() ?? cached
                : cached;
            // Drops entries whose image file is gone, so the caller gets only paths that existed
            // at this check.
            return (items ?? []).Where(b => File.Exists(b.LocalImage)).ToList();
        }
        catch
        {
            return [];
        }
    }

    private static List<BannerItem>? FetchRemote()
    {
        try
        {
            var json = Http.GetStringAsync("https://api.vendor.example/woodesktop-banners.json").GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(json);
            // Accepts a bare array or an object with an "items" array; any other shape throws, and
            // the method returns null.
            var list = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement
                : doc.RootElement.GetProperty("items");
            Directory.CreateDirectory(ImagesDir);
            var items = new List<BannerItem>();
            foreach (var el in list.EnumerateArray())
            {
                var image = Str(el, "image");
                // Entries without an absolute image URL are skipped rather than added with an
                // empty image.
                if (!Uri.TryCreate(image, UriKind.Absolute, out var uri)) continue;
                // The local name is the last segment of the URL path, so an image already saved
                // under that name is reused without downloading it again.
                var local = Path.Combine(ImagesDir, Path.GetFileName(uri.LocalPath));
                if (!File.Exists(local))
                    File.WriteAllBytes(local, Http.GetByteArrayAsync(uri).GetAwaiter().GetResult());
                items.Add(new BannerItem { LinkUrl = Str(el, "link"), LocalImage = local });
            }
            // The fetched_at and items keys are the names ReadCache looks up.
            File.WriteAllText(CachePath, JsonSerializer.Serialize(new
            {
                fetched_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                items,
            }));
            return items;
        }
        catch
        {
            return null;
        }
    }

    private static (List<BannerItem>? Items, long FetchedAt) ReadCache()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(CachePath));
            var root = doc.RootElement;
            // A missing or non-integer timestamp becomes 0, which makes the cache count as
            // expired.
            var fetchedAt = root.TryGetProperty("fetched_at", out var f) && f.TryGetInt64(out var n) ? n : 0;
            return (root.GetProperty("items").Deserialize<List<BannerItem>>(), fetchedAt);
        }
        catch
        {
            return (null, 0);
        }
    }

    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
