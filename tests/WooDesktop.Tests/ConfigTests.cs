/*
 * Checks ConfigService, Database.Init, StoreUrlHelper and RegistrationService's phone
 * normalization, each test first calling TestEnv.Reset(). The store test follows config.json and
 * the per-store folders together: cache.db is created under the active store's folder, and
 * DeleteStore removes that folder and moves the active id.
 */
using System.IO;
using WooDesktop.Core.Config;
using WooDesktop.Core.Data;
using WooDesktop.Core.Registration;

namespace WooDesktop.Tests;

public class ConfigTests
{
    public ConfigTests() => TestEnv.Reset();

    [Fact]
    public void Stores_are_added_switched_and_deleted_with_their_folder()
    {
        var first = ConfigService.AddStore(setActive: true);
        Database.Init();
        var second = ConfigService.AddStore(setActive: true);
        Assert.NotEqual(first.Id, second.Id);
        Assert.Equal(second.Id, ConfigService.Load().ActiveStoreId);

        ConfigService.SetActiveStoreId(first.Id);
        // With the first store active again, Init opens the cache under its folder, so cache.db
        // exists there.
        Database.Init();
        var firstDir = Path.Combine(AppPaths.StoresDir, first.Id);
        Assert.True(File.Exists(Path.Combine(firstDir, "cache.db")));

        // Deleting the active store leaves ActiveStore null, so DeleteStore activates the first
        // store that remains, the second; its folder can be removed because Database disables
        // pooling.
        ConfigService.DeleteStore(first.Id);
        var cfg = ConfigService.Load();
        Assert.False(Directory.Exists(firstDir));
        Assert.Equal(second.Id, cfg.ActiveStoreId);
        Assert.Equal([second.Id], cfg.Stores.Select(s => s.Id));

        ConfigService.DeleteStore(second.Id);
        // With no stores left, FirstOrDefault gives a null id.
        Assert.Null(ConfigService.Load().ActiveStore);
    }

    [Fact]
    public void A_save_creates_the_first_store_and_is_read_back()
    {
        // The first Load creates and saves an InstallId, and later loads must return the same one.
        var installId = ConfigService.Load().InstallId;
        // No store exists yet, so UpsertActiveStore creates one and makes it active.
        var saved = ConfigService.UpsertActiveStore(s =>
        {
            s.Name = "فروشگاه نمونه";
            s.StoreUrl = "https://shop.example.com";
            s.ConsumerKey = "ck";
            s.PrintFormat = "a5";
            s.OrderShippingAmount = 30000;
        });

        var cfg = ConfigService.Load();
        Assert.Equal(installId, cfg.InstallId);
        Assert.Equal(saved.Id, cfg.ActiveStoreId);
        Assert.Equal("فروشگاه نمونه", cfg.ActiveStore!.Name);
        Assert.Equal("a5", cfg.ActiveStore.PrintFormat);
        Assert.Equal(30000, cfg.ActiveStore.OrderShippingAmount);
        // A property this test never set keeps its StoreConfig default.
        Assert.Equal(5, cfg.ActiveStore.OrdersSyncMinutes);
        // The consumer secret is still empty.
        Assert.False(ConfigService.IsConfigured(cfg));

        ConfigService.UpsertActiveStore(s => s.ConsumerSecret = "cs");
        Assert.True(ConfigService.IsConfigured());
        // The second upsert changes the same store rather than adding one.
        Assert.Single(ConfigService.Load().Stores);
    }

    [Fact]
    public void An_unreadable_config_is_not_saved_over()
    {
        ConfigService.AddStore(setActive: true);
        var path = Path.Combine(AppPaths.AppDir, "config.json");
        // The first 20 characters are not valid JSON; Load catches only a missing file or
        // directory, so the JsonException escapes before any Save.
        var half = File.ReadAllText(path)[..20];
        File.WriteAllText(path, half);

        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ConfigService.Load());
        Assert.Equal(half, File.ReadAllText(path));
    }

    [Fact]
    public void Store_address_is_normalized_or_refused()
    {
        Assert.NotNull(StoreUrlHelper.Normalize("  ").Error);
        Assert.Equal(("https://shop.example.com/wp", null), StoreUrlHelper.Normalize(" shop.example.com/wp/ "));
        Assert.Equal(("http://127.0.0.1:5080", null), StoreUrlHelper.Normalize("http://127.0.0.1:5080"));
        Assert.NotNull(StoreUrlHelper.Normalize("not an address").Error);
    }

    /// <summary>
    /// The +98 prefix becomes 0, ten digits get a leading 0, and a landline number gives null.
    /// </summary>
    [Theory]
    [InlineData("+98 912 123 4567", "09121234567")]
    [InlineData("9121234567", "09121234567")]
    [InlineData("021-12345678", null)]
    public void Manager_phone_is_normalized_to_an_iran_mobile(string raw, string? expected) =>
        Assert.Equal(expected, RegistrationService.NormalizeIranMobile(raw));
}
