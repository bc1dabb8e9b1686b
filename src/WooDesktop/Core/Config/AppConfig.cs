/*
 * Saved store list plus the active store id; ActiveStore finds that store and is left out of the
 * JSON.
 */
using System.Text.Json.Serialization;

namespace WooDesktop.Core.Config;

/// <summary>محتوای config.json: همه‌ی فروشگاه‌ها و فروشگاه فعال.</summary>
public sealed class AppConfig
{
    public List<StoreConfig> Stores { get; set; } = [];
    public string? ActiveStoreId { get; set; }
    public string InstallId { get; set; } = "";

    [JsonIgnore]
    public StoreConfig? ActiveStore => Stores.FirstOrDefault(s => s.Id == ActiveStoreId);
}
