using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using WooDesktop.Core.Config;

namespace WooDesktop.Core.Versioning;

/// <summary>
/// Checks for a newer WooDesktop release. The result is cached locally for 48h
/// so repeat launches do not keep hitting the site.
/// </summary>
public static class VersionService
{
    /// <summary>
    /// 48 hours is 172,800 seconds. A cache entry at least this old is fetched again.
    /// </summary>
    private const int TtlSeconds = 48 * 60 * 60;
    /// <summary>
    /// One client is shared for the process lifetime. The 15 second timeout bounds how long
    /// GetUpdateNotice can block.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static string CachePath => Path.Combine(AppPaths.AppDir, "version_cache.json");

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "WooDesktop/2.0.0");
        return client;
    }

    /// <summary>
    /// Returns the update notice when a newer version is published, or <c>null</c> when
    /// this build is current. Network and parse failures fall back to the cached result.
    /// </summary>
    public static UpdateNotice? GetUpdateNotice(bool forceRefresh = false)
    {
        AppPaths.Ensure();
        // A missing or unreadable cache gives fetchedAt 0, so its age exceeds the TTL and a fetch
        // follows.
        var (cached, fetchedAt) = ReadCache();
        var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - fetchedAt;
        UpdateNotice? current = cached;
        // Fetch when forced, when nothing usable is cached, or when the cache is stale.
        if (forceRefresh || cached is null || age >= TtlSeconds)
        {
            // A failed or versionless fetch keeps the stale cached notice instead of dropping it.
            current = FetchRemote() ?? cached;
        }
        if (current is null) return null;
        // Only a strictly newer version yields a notice. For example, "2.0" against "2.0.0"
        // compares equal and returns null.
        return CompareVersions(current.LatestVersion, "2.0.0") > 0 ? current : null;
    }

    private static UpdateNotice? FetchRemote()
    {
        try
        {
            // This blocks the calling thread until the response arrives or the client timeout
            // fires.
            var json = Http.GetStringAsync("https://api.vendor.example/woodesktop-version.json").GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(json);
            if (Normalize(doc.RootElement) is { } notice)
            {
                try { WriteCache(notice); } catch { /* the fresh notice stands without a cache */ }
                return notice;
            }
            // A payload without a version leaves the existing cache file untouched.
            return null;
        }
        catch
        {
            // Without a cached result, fall back to the notice shipped with the app.
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Banners", "woodesktop-version.json");
            // The bundled file is read only when no cached notice exists. Otherwise null lets the
            // caller keep the cached one.
            if (ReadCache().Notice is null && File.Exists(path))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    return Normalize(doc.RootElement);
                }
                catch
                {
                }
            }
            return null;
        }
    }

    /// <summary>Projects the version payload into an <see cref="UpdateNotice"/>, or <c>null</c> when
    /// the element lacks a version. Accepts the snake_case <c>woodesktop-version.json</c> shape
    /// (<c>latest_version</c> / <c>message</c> / <c>url</c>).</summary>
    private static UpdateNotice? Normalize(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        var version = Str(root, "latest_version");
        // "version" is accepted when "latest_version" is absent or empty.
        if (string.IsNullOrEmpty(version)) version = Str(root, "version");
        if (string.IsNullOrEmpty(version)) return null;
        var message = Str(root, "message");
        if (string.IsNullOrWhiteSpace(message)) message = "نسخه جدید نرم\u200Cافزار منتشر شده است";
        var url = Str(root, "url");
        if (string.IsNullOrWhiteSpace(url)) url = "https://vendor.example/software";
        return new UpdateNotice { LatestVersion = version, Message = message, Url = url };
    }

    private static (UpdateNotice? Notice, long FetchedAt) ReadCache()
    {
        // A missing or corrupt cache reads as empty with timestamp 0, which is always stale.
        if (!File.Exists(CachePath)) return (null, 0);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(CachePath));
            var root = doc.RootElement;
            var fetchedAt = ReadUnix(root, "fetched_at");
            UpdateNotice? notice = null;
            // Cache files wrap the payload. A bare payload is read too, but without "fetched_at"
            // it counts as stale.
            if (root.TryGetProperty("payload", out var payload))
            {
                notice = Normalize(payload);
            }
            else
            {
                notice = Normalize(root);
            }
            return (notice, fetchedAt);
        }
        catch
        {
            return (null, 0);
        }
    }

    private static void WriteCache(UpdateNotice notice)
    {
        // This layout must match ReadCache: epoch seconds under "fetched_at" and the snake_case
        // fields Normalize reads under "payload".
        var wrapper = new Dictionary<string, object?>
        {
            ["fetched_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["payload"] = new
            {
                latest_version = notice.LatestVersion,
                message = notice.Message,
                url = notice.Url
            }
        };
        File.WriteAllText(CachePath, JsonSerializer.Serialize(wrapper));
    }

    /// <summary>
    /// Compares dotted versions (e.g. 1.2.0): non-numeric components count as 0,
    /// missing components count as 0.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var pa = Parse(a);
        var pb = Parse(b);
        // The shorter version is padded with zeros, so "1.2" equals "1.2.0". Components compare
        // numerically, so "1.10" is newer than "1.9".
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// A non-numeric component becomes 0. For example, "2.0.0-beta" parses as 2, 0, 0.
    /// </summary>
    private static int[] Parse(string version) =>
        version.Split('.').Select(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();

    /// <summary>
    /// Reads a timestamp given as an epoch number, a numeric string or an ISO 8601
    /// datetime. Anything else yields 0, so the cache is treated as stale.
    /// </summary>
    private static long ReadUnix(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (v.TryGetInt64(out var n)) return n;
            // Fractional epochs are truncated: 1700000000.9 becomes 1700000000.
            return (long)(v.TryGetDouble(out var d) ? d : 0);
        }
        if (v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString() ?? "";
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asInt))
                return asInt;
            // Strings without an offset are taken as UTC.
            if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto))
                return dto.ToUnixTimeSeconds();
        }
        return 0;
    }

    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
