/*
 * Checks that the banner and version services read their JSON caches from the data folder. A fresh
 * banner cache is used as it stands, and its items whose local image file is gone are dropped.
 * Forcing a refresh with no cache and no reachable server yields no banners. The update notice
 * appears for a cached latest version of 2.1.0 and not for 2.0.0.
 */
using System.IO;
using System.Text.Json;
using WooDesktop.Core.Banners;
using WooDesktop.Core.Config;
using WooDesktop.Core.Versioning;

namespace WooDesktop.Tests;

public class DashboardServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from an emptied data folder.
    /// </summary>
    public DashboardServiceTests() => TestEnv.Reset();

    /// <summary>
    /// A fetched_at of the current Unix time makes the cache count as fresh, so no download is
    /// tried.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public void A_fresh_banner_cache_is_used_without_a_download()
    {
        var image = Path.Combine(AppPaths.AppDir, "banner1.png");
        File.WriteAllBytes(image, [1, 2, 3]);
        // The second item's image path has ".gone" appended and no file is ever written there.
        // Assert.Single passing therefore shows that the service filters out items whose image is
        // missing.
        File.WriteAllText(Path.Combine(AppPaths.AppDir, "banners_cache.json"), JsonSerializer.Serialize(new
        {
            fetched_at = Now,
            items = new[]
            {
                new BannerItem { LinkUrl = "https://vendor.example/a", LocalImage = image },
                new BannerItem { LinkUrl = "https://vendor.example/b", LocalImage = image + ".gone" },
            },
        }));

        var banner = Assert.Single(BannerService.GetBanners());
        Assert.Equal("https://vendor.example/a", banner.LinkUrl);
        Assert.Equal(image, banner.LocalImage);
    }

    /// <summary>
    /// With force set, the cache is bypassed; no server answers, and the result is an empty list
    /// rather than an exception.
    /// </summary>
    [Fact]
    public void Without_a_cache_or_the_server_there_are_no_banners() =>
        Assert.Empty(BannerService.GetBanners(force: true));

    [Theory]
    [InlineData("2.1.0", true)]
    [InlineData("2.0.0", false)]
    public void The_update_notice_shows_only_for_a_newer_version(string latest, bool shown)
    {
        // The cache nests the server's answer under payload next to fetched_at, and the message
        // and url are passed straight through to the notice.
        File.WriteAllText(Path.Combine(AppPaths.AppDir, "version_cache.json"), JsonSerializer.Serialize(new
        {
            fetched_at = Now,
            payload = new { latest_version = latest, message = "نسخه تازه", url = "https://vendor.example/dl" },
        }));

        var notice = VersionService.GetUpdateNotice();
        Assert.Equal(shown, notice is not null);
        if (shown)
        {
            Assert.Equal("نسخه تازه", notice!.Message);
            Assert.Equal("https://vendor.example/dl", notice.Url);
        }
    }
}
