/*
 * Holds one store's settings as a mutable object that ConfigService serializes inside config.json.
 * The initializers are the defaults a new store gets, and they also stay in place for any property
 * missing from saved JSON.
 */
namespace WooDesktop.Core.Config;

/// <summary>تنظیمات یک فروشگاه.</summary>
public sealed class StoreConfig
{
    /// <summary>
    /// This stays empty until ConfigService.NewStore gives a 12-character id, which also names the
    /// store's folder under StoresDir.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string StoreUrl { get; set; } = "";
    public string ConsumerKey { get; set; } = "";
    public string ConsumerSecret { get; set; } = "";
    public string SellerAddress { get; set; } = "";
    public string ManagerPhone { get; set; } = "";
    public string? RegistrationSubmittedAt { get; set; }
    public string? RegisteredPhone { get; set; }
    public string OrderCustomerMode { get; set; } = "guest";
    public int DefaultCustomerId { get; set; }
    public bool OrderShippingEnabled { get; set; }
    public int OrderShippingAmount { get; set; }
    public bool AutoPrintPaidOrders { get; set; }
    public string PrintPrinterName { get; set; } = "";
    public string PrintFormat { get; set; } = "thermal80";
    public bool OrderSoundEnabled { get; set; } = true;
    public string OrderSoundType { get; set; } = "sound1";
    public bool AutoSyncEnabled { get; set; } = true;
    public int OrdersSyncMinutes { get; set; } = 5;
    public int ProductsSyncMinutes { get; set; } = 60;
    public int CustomersSyncMinutes { get; set; } = 120;
}
