/*
 * A settings screen for the active store: it fills controls from the loaded config, lets the user
 * switch, add or delete stores, and saves the edited values back through
 * ConfigService.UpsertActiveStore. It also shows cached record counts and last sync times, tests
 * the store connection, prints or previews a built-in sample order, and starts syncs. Reload runs
 * on Loaded and whenever the active store changes, with _loading set while it runs. The test,
 * print, preview and sync-all buttons call OnSave first, so they act on the values the user just
 * entered. Store changes re-run Database.Init, Reload and the main window's RefreshStoreChrome in
 * that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WooDesktop.Core.Data;
using WooDesktop.Core.Api;
using WooDesktop.Core.Config;
using WooDesktop.Core.Print;
using WooDesktop.Core.Registration;
using WooDesktop.Core.Sound;
using WooDesktop.Core.Util;
using WooDesktop.Dialogs;
using WooDesktop.Ui;

namespace WooDesktop.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>مپ برچسب نمایشی مشتری ← customer id</summary>
    private readonly Dictionary<string, int> _customerMap = new();
    /// <summary>مپ برچسب نمایشی فروشگاه ← store id</summary>
    private readonly Dictionary<string, string> _storeMap = new();
    /// <summary>
    /// True only while Reload fills the controls. Setting StoreCombo's items and selection raises
    /// SelectionChanged, and without this flag OnStoreChanged would treat that as a user switch.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Stored key paired with the Persian label shown in the combo. The combo holds only labels, so
    /// load and save both map through this table.
    /// </summary>
    private static readonly (string key, string label)[] CustomerModes = new[]
    {
        ("guest", "مهمان (بدون حساب)"),
        ("fixed", "مشتری ثابت از تنظیمات"),
        ("pick", "انتخاب هنگام ثبت سفارش"),
    };

    private static readonly (string key, string label)[] PrintFormats = new[]
    {
        ("a4", "برگه A4 — اقلام کامل"),
        ("a5", "برگه A5 — فشرده"),
        ("thermal80", "حرارتی ۸ سانتی"),
    };

    /// <summary>
    /// The combos get label lists here once. Values are loaded on Loaded rather than in the
    /// constructor, so each time the page is shown it reflects the current config.
    /// </summary>
    public SettingsPage()
    {
        InitializeComponent();
        CustomerModeCombo.ItemsSource = CustomerModes.Select(m => m.label).ToList();
        FormatCombo.ItemsSource = PrintFormats.Select(m => m.label).ToList();
        SoundCombo.ItemsSource = SoundService.Choices.Select(c => c.Label).ToList();
        Loaded += (_, _) => Reload();
    }

    /// <summary>بارگذاری همه تنظیمات از فایل config.</summary>
    public void Reload()
    {
        // The flag is cleared in finally, so an exception partway through cannot leave store
        // switching disabled.
        _loading = true;
        try
        {
            var cfg = ConfigService.Load();
            RefreshStoreCombo(cfg);
            // With no active store, an empty StoreConfig fills the fields with its defaults.
            var s = cfg.ActiveStore ?? new StoreConfig();
            NameBox.Text = s.Name;
            AddressBox.Text = s.SellerAddress;
            UrlBox.Text = s.StoreUrl;
            KeyBox.Text = s.ConsumerKey;
            SecretBox.Password = s.ConsumerSecret;
            PhoneBox.Text = s.ManagerPhone;
            // An unknown mode such as "x" yields the default tuple, whose label is null, so the
            // first mode (guest) is selected.
            CustomerModeCombo.SelectedItem = (CustomerModes.FirstOrDefault(m => m.key == s.OrderCustomerMode).label
                                              ?? CustomerModes[0].label);
            LoadCustomers(s.DefaultCustomerId);
            ShippingCheck.IsChecked = s.OrderShippingEnabled;
            ShippingAmountBox.Text = s.OrderShippingAmount.ToString();
            // Called directly so the panels' visibility matches the loaded values. Setting the
            // same selection again raises no change event.
            OnShippingToggle(null, null);
            OnCustomerModeChanged(null, null);
            AutoPrintCheck.IsChecked = s.AutoPrintPaidOrders;
            var printers = PrinterService.ListPrinters();
            // With no installed printers, a placeholder in parentheses is shown. OnSave turns any
            // name starting with "(" into an empty printer name.
            if (printers.Count == 0) printers.Add("(چاپگر پیش‌فرض سیستم)");
            PrinterCombo.ItemsSource = printers;
            // A saved printer that is no longer installed falls back to the first entry.
            if (!string.IsNullOrWhiteSpace(s.PrintPrinterName) && printers.Contains(s.PrintPrinterName))
                PrinterCombo.SelectedItem = s.PrintPrinterName;
            else
                PrinterCombo.SelectedIndex = 0;
            FormatCombo.SelectedItem = (PrintFormats.FirstOrDefault(f => f.key == s.PrintFormat).label
                                        ?? PrintFormats[0].label);
            SoundCheck.IsChecked = s.OrderSoundEnabled;
            SoundCombo.SelectedIndex = SoundService.IndexFromKey(s.OrderSoundType);
            AutoSyncCheck.IsChecked = s.AutoSyncEnabled;
            OrdersInterval.Text = s.OrdersSyncMinutes.ToString();
            ProductsInterval.Text = s.ProductsSyncMinutes.ToString();
            CustomersInterval.Text = s.CustomersSyncMinutes.ToString();
            ReloadStats();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>بروزرسانی کارت‌های آمار کش و آخرین همگام‌سازی.</summary>
    public void ReloadStats()
    {
        try
        {
            // Database.Init runs before the repository is read, so counts come from the active
            // store's cache.
            Database.Init();
            var repo = AppServices.Repo;
            // Each state is a loose key/value map. Only its last_sync_at entry is used below.
            var states = new Dictionary<string, Dictionary<string, object>>
            {
                ["orders"] = repo.GetSyncState("orders"),
                ["products"] = repo.GetSyncState("products"),
                ["customers"] = repo.GetSyncState("customers"),
            };

            StatOrdersCount.Text = ToFaDigits(repo.Count("orders")) + " مورد";
            StatProductsCount.Text = ToFaDigits(repo.Count("products")) + " مورد";
            StatCustomersCount.Text = ToFaDigits(repo.Count("customers")) + " مورد";

            StatOrdersWhen.Text = FriendlyLastUpdate(states["orders"].GetValueOrDefault("last_sync_at"));
            StatProductsWhen.Text = FriendlyLastUpdate(states["products"].GetValueOrDefault("last_sync_at"));
            StatCustomersWhen.Text = FriendlyLastUpdate(states["customers"].GetValueOrDefault("last_sync_at"));
        }
        catch (Exception ex)
        {
            // On failure the error text takes the first card, the other two show a dash, and the
            // count cards keep their previous values.
            StatOrdersWhen.Text = ex.Message;
            StatProductsWhen.Text = "—";
            StatCustomersWhen.Text = "—";
        }
    }

    /// <summary>
    /// Turns a stored sync time into a relative Persian phrase. Example: 45 minutes ago gives "۴۵
    /// دقیقه پیش". Under 90 seconds it reads "just now", from 7 days on it shows the full formatted
    /// date. Missing or unparsable input reads as never updated.
    /// </summary>
    private static string FriendlyLastUpdate(object? raw)
    {
        string? text = raw?.ToString();
        if (string.IsNullOrWhiteSpace(text)) return "هنوز بروزرسانی نشده";
        var parsed = Jalali.Parse(text);
        if (parsed is null) return "هنوز بروزرسانی نشده";
        // زمان‌های ذخیره‌شده UTC هستند
        var local = parsed.Value.Kind == DateTimeKind.Utc ? parsed.Value.ToLocalTime() : parsed.Value;
        var delta = DateTime.Now - local;
        string when;
        if (delta.TotalSeconds < 90)
            when = "همین الان";
        else if (delta.TotalMinutes < 60)
            when = ToFaDigits((int)delta.TotalMinutes) + " دقیقه پیش";
        else if (delta.TotalHours < 24)
            when = ToFaDigits((int)delta.TotalHours) + " ساعت پیش";
        else if (delta.TotalDays < 7)
            when = ToFaDigits((int)delta.TotalDays) + " روز پیش";
        else
            when = ToFaDigits(Jalali.FormatDateTime(text));
        return "آخرین بروزرسانی: " + when;
    }

    /// <summary>
    /// The N0 format adds the current culture's group separators before the digits are swapped,
    /// e.g. 1234 may become "۱,۲۳۴".
    /// </summary>
    private static string ToFaDigits(int n) => ToFaDigits(n.ToString("N0"));

    /// <summary>
    /// Replaces only ASCII 0–9 by offsetting from Persian zero, e.g. '7' becomes '۷'. Separators
    /// and other characters pass through, and an empty input gives a Persian zero.
    /// </summary>
    private static string ToFaDigits(string text)
    {
        if (string.IsNullOrEmpty(text)) return "۰";
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (chars[i] is >= '0' and <= '9') chars[i] = (char)('۰' + (chars[i] - '0'));
        return new string(chars);
    }

    /// <summary>
    /// Builds unique combo labels and maps each one to its store id. The label falls back from name
    /// to URL to id. A repeated label gets a counter, e.g. two stores named "Shop" show as "Shop"
    /// and "Shop (2)".
    /// </summary>
    private void RefreshStoreCombo(AppConfig cfg)
    {
        _storeMap.Clear();
        var labels = new List<string>();
        foreach (var s in cfg.Stores)
        {
            // برچسب نمایشی باید یکتا باشد تا مپ و combo همگام بمانند
            string baseLabel = string.IsNullOrWhiteSpace(s.Name)
                ? (s.StoreUrl.Length > 0 ? s.StoreUrl : s.Id)
                : s.Name;
            var label = baseLabel;
            int i = 2;
            while (_storeMap.ContainsKey(label)) label = $"{baseLabel} ({i++})";
            _storeMap[label] = s.Id;
            labels.Add(label);
        }
        // The placeholder is not in _storeMap, so OnStoreChanged ignores it.
        if (labels.Count == 0) labels.Add("فروشگاهی ثبت نشده");
        StoreCombo.ItemsSource = labels;
        var active = cfg.ActiveStore;
        if (active is not null)
        {
            // A missing match yields a default pair with a null Key, which selects the first item.
            var key = _storeMap.FirstOrDefault(kv => kv.Value == active.Id).Key;
            if (key is not null) StoreCombo.SelectedItem = key;
            else StoreCombo.SelectedIndex = 0;
        }
        else StoreCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Lists up to 300 cached customers behind a leading "choose customer" placeholder. Each label
    /// embeds the id, and _customerMap maps it back.
    /// </summary>
    private void LoadCustomers(int selectedId)
    {
        _customerMap.Clear();
        var labels = new List<string> { "— انتخاب مشتری —" };
        try
        {
            foreach (var c in AppServices.Repo.ListCustomers(null, 300))
            {
                int id = c.TryGetProperty("id", out var vId) ? vId.GetInt32() : 0;
                string first = c.TryGetProperty("first_name", out var vf) ? vf.GetString() ?? "" : "";
                string last = c.TryGetProperty("last_name", out var vl) ? vl.GetString() ?? "" : "";
                string email = c.TryGetProperty("email", out var ve) ? ve.GetString() ?? "" : "";
                string name = (first + " " + last).Trim();
                // A customer with no name is shown by email, or by "#id" if the email is empty
                // too.
                if (name.Length == 0) name = email.Length > 0 ? email : $"#{id}";
                var label = $"{name} (#{id})";
                _customerMap[label] = id;
                labels.Add(label);
            }
        }
        catch (Exception ex)
        {
            StatusMsg.Text = ex.Message;
            // مشتری ذخیره‌شده می‌ماند تا ذخیره‌ی بعدی آن را صفر نکند
            if (selectedId > 0)
            {
                var saved = $"#{selectedId}";
                _customerMap[saved] = selectedId;
                labels.Add(saved);
            }
        }
        FixedCustomerCombo.ItemsSource = labels;
        var key = _customerMap.FirstOrDefault(kv => kv.Value == selectedId).Key;
        // If the saved id matches no label, the placeholder is selected.
        FixedCustomerCombo.SelectedItem = key ?? labels[0];
    }

    private void OnStoreChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection changes that Reload itself causes, and also the placeholder and
        // reselecting the already active store.
        if (_loading) return;
        if (StoreCombo.SelectedItem is not string label) return;
        if (!_storeMap.TryGetValue(label, out var id)) return;
        if (id == ConfigService.Load().ActiveStoreId) return;
        // After switching, the database is re-initialised before Reload, so the stats read the new
        // store's cache.
        ConfigService.SetActiveStoreId(id);
        Database.Init();
        Reload();
        if (Window.GetWindow(this) is MainWindow mw) mw.RefreshStoreChrome();
    }

    private void OnAddStore(object sender, RoutedEventArgs e)
    {
        // The new store becomes active straight away, so the empty form that follows edits it.
        ConfigService.AddStore(setActive: true);
        Database.Init();
        Reload();
        if (Window.GetWindow(this) is MainWindow mw) mw.RefreshStoreChrome();
        StatusMsg.Text = "فروشگاه جدید اضافه شد — اطلاعات اتصال را وارد کنید.";
    }

    private void OnDeleteStore(object sender, RoutedEventArgs e)
    {
        var activeId = ConfigService.Load().ActiveStoreId;
        // Without an active store there is nothing to delete, and no confirmation is shown.
        if (string.IsNullOrEmpty(activeId)) return;
        if (!AppDialog.Confirm("فروشگاه فعال و کش محلی آن حذف شود؟", "حذف"))
            return;
        ConfigService.DeleteStore(activeId);
        Database.Init();
        Reload();
        if (Window.GetWindow(this) is MainWindow mw) mw.RefreshStoreChrome();
    }

    private void OnCustomerModeChanged(object? sender, SelectionChangedEventArgs? e)
    {
        var label = CustomerModeCombo.SelectedItem as string ?? "";
        // An unmatched label falls back to guest, which hides the fixed-customer picker.
        var key = CustomerModes.FirstOrDefault(m => m.label == label).key ?? "guest";
        FixedCustomerPanel.Visibility = key == "fixed" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnShippingToggle(object? sender, RoutedEventArgs? e)
    {
        ShippingAmountPanel.Visibility = ShippingCheck.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // An invalid URL stops the save before anything is written, and the error stays in the
        // status line. Callers re-check the same normalization to know whether the save happened.
        var (url, urlError) = StoreUrlHelper.Normalize(UrlBox.Text);
        if (urlError is not null)
        {
            StatusMsg.Text = urlError;
            return;
        }
        var modeLabel = CustomerModeCombo.SelectedItem as string ?? CustomerModes[0].label;
        string mode = CustomerModes.FirstOrDefault(m => m.label == modeLabel).key ?? "guest";
        int fixedId = 0;
        // A customer id is stored only in fixed mode. Every other mode saves 0.
        if (mode == "fixed")
        {
            var sel = FixedCustomerCombo.SelectedItem as string;
            if (sel is not null && _customerMap.TryGetValue(sel, out var cid)) fixedId = cid;
        }
        var fmtLabel = FormatCombo.SelectedItem as string ?? PrintFormats[0].label;
        string fmt = PrintFormats.FirstOrDefault(f => f.label == fmtLabel).key ?? "thermal80";
        if (string.IsNullOrEmpty(fmt)) fmt = "thermal80";
        string soundKey = SoundService.KeyFromIndex(SoundCombo.SelectedIndex);
        // Fields that fail to parse become 0. The interval fallbacks below then apply defaults of
        // 5, 60 and 120 minutes, e.g. "abc" for orders saves 5, and negative values also take the
        // default.
        int.TryParse(OrdersInterval.Text, out var oi);
        int.TryParse(ProductsInterval.Text, out var pi);
        int.TryParse(CustomersInterval.Text, out var ci);
        int.TryParse(ShippingAmountBox.Text, out var shipAmt);
        string printer = PrinterCombo.SelectedItem as string ?? "";
        if (printer.StartsWith("(")) printer = "";  // گزینه پیش‌فرض سیستم
        var saved = ConfigService.UpsertActiveStore(s =>
        {
            s.Name = NameBox.Text.Trim();
            s.SellerAddress = AddressBox.Text.Trim();
            s.StoreUrl = url;
            s.ConsumerKey = KeyBox.Text.Trim();
            s.ConsumerSecret = SecretBox.Password.Trim();
            s.ManagerPhone = PhoneBox.Text.Trim();
            s.OrderCustomerMode = mode;
            s.DefaultCustomerId = fixedId;
            s.OrderShippingEnabled = ShippingCheck.IsChecked == true;
            // A negative or unparsable shipping amount is saved as 0.
            s.OrderShippingAmount = Math.Max(0, shipAmt);
            s.AutoPrintPaidOrders = AutoPrintCheck.IsChecked == true;
            s.PrintPrinterName = printer;
            s.PrintFormat = fmt;
            s.OrderSoundEnabled = SoundCheck.IsChecked == true;
            s.OrderSoundType = soundKey;
            s.AutoSyncEnabled = AutoSyncCheck.IsChecked == true;
            s.OrdersSyncMinutes = Math.Max(1, oi > 0 ? oi : 5);
            s.ProductsSyncMinutes = Math.Max(1, pi > 0 ? pi : 60);
            s.CustomersSyncMinutes = Math.Max(1, ci > 0 ? ci : 120);
        });
        Database.Init();
        var cfg = ConfigService.Load();
        // The returned store and the install id are passed on after the config has been written.
        RegistrationService.MaybeSubmit(saved, cfg.InstallId);
        StatusMsg.Text = "تنظیمات ذخیره شد";
        AppToast.Success("تنظیمات ذخیره شد");
        if (Window.GetWindow(this) is MainWindow mw) mw.RefreshStoreChrome();
        ReloadStats();
    }

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        OnSave(sender, e);
        // The URL is normalized again only to find out whether OnSave stopped early. Its error
        // message is left on screen.
        if (StoreUrlHelper.Normalize(UrlBox.Text).Error is not null) return;  // ذخیره نشد؛ پیام خطا می‌ماند
        if (!ConfigService.IsConfigured())
        {
            StatusMsg.Text = "کلید و رمز را کامل کنید.";
            return;
        }
        try
        {
            StatusMsg.Text = "در حال تست...";
            var cfg = ConfigService.Load().ActiveStore;
            // Values are read back from the saved config rather than the text boxes, so the test
            // uses exactly what was persisted.
            using var client = new WooCommerceClient(cfg.StoreUrl, cfg.ConsumerKey, cfg.ConsumerSecret, 30);
            await client.TestConnectionAsync();
            StatusMsg.Text = "اتصال موفق بود.";
        }
        catch (Exception ex)
        {
            StatusMsg.Text = ex.Message;
        }
    }

    private void OnTestPrint(object sender, RoutedEventArgs e)
    {
        OnSave(sender, e);
        // Format and printer come from the combos, not the saved config, so printing goes ahead
        // even if OnSave stopped on a URL error.
        var (fmt, printer, order) = SamplePrintArgs();
        try
        {
            PrinterService.PrintOrder(order, false, fmt, printer);
            StatusMsg.Text = fmt == "a4" ? "نمونه فاکتور A4 ارسال شد."
                           : fmt == "a5" ? "نمونه فاکتور A5 ارسال شد."
                           : "نمونه رسید حرارتی ارسال شد.";
        }
        catch (Exception ex)
        {
            StatusMsg.Text = ex.Message;
            AppDialog.Error(ex.Message, "خطای پرینت");
        }
    }

    /// <summary>پیش‌نمایش نمونه با قالب و چاپگر انتخاب‌شده (بدون چاپ واقعی).</summary>
    private void OnPreviewSample(object sender, RoutedEventArgs e)
    {
        // Like the test print, it saves first and then previews with the current combo choices.
        OnSave(sender, e);
        var (fmt, printer, order) = SamplePrintArgs();
        try
        {
            PrinterService.ShowPreview(order, Window.GetWindow(this), fmt, printer);
        }
        catch (Exception ex)
        {
            StatusMsg.Text = ex.Message;
            AppDialog.Error(ex.Message, "خطای پیش‌نمایش");
        }
    }

    /// <summary>
    /// Returns the chosen format key and printer name with a fixed sample order. The order has a
    /// long item name to test line wrapping and a zero-priced second item.
    /// </summary>
    private (string fmt, string printer, System.Text.Json.JsonElement order) SamplePrintArgs()
    {
        var fmtLabel = FormatCombo.SelectedItem as string ?? PrintFormats[0].label;
        string fmt = PrintFormats.FirstOrDefault(f => f.label == fmtLabel).key ?? "thermal80";
        string printer = PrinterCombo.SelectedItem as string ?? "";
        // سفارش نمونه در حد چند خط برای آزمودن قالب
        using var doc = System.Text.Json.JsonDocument.Parse(@"{""id"":9999,""status"":""processing"",""total"":""150000"",""currency"":""IRT"",""date_created"":""2026-01-01T12:00:00"",
 ""billing"":{""first_name"":""علی"",""last_name"":""تست"",""phone"":""09120000000"",""email"":""test@example.com"",
   ""address_1"":""خیابان نمونه"",""city"":""تهران""},
 ""payment_method_title"":""پرداخت آنلاین"",
 ""line_items"":[
   {""name"":""کالای نمونه با نام بلند برای تست شکستن خط"",""quantity"":2,""price"":""75000"",""total"":""150000"",""sku"":""TEST""},
   {""name"":""کالای دوم"",""quantity"":1,""price"":""0"",""total"":""0"",""sku"":""DEMO""}
 ]}");
        // The document is disposed when the method returns. Clone gives an element that stays
        // valid after that.
        return (fmt, printer, doc.RootElement.Clone());
    }

    private void OnPreviewSound(object sender, RoutedEventArgs e)
    {
        // از برچسب روی خود گزینه انتخاب‌شده استفاده می‌کنیم تا با اندیس مپ فرق نداشته باشد
        var label = SoundCombo.SelectedItem as string;
        // The index is used only when no label is selected.
        if (label is not null) SoundService.PlayPreviewByLabel(label);
        else SoundService.PlayPreviewByIndex(SoundCombo.SelectedIndex);
    }

    private void OnSyncAll(object sender, RoutedEventArgs e)
    {
        // Saves first so the sync uses the entered connection details, and skips the request if
        // the URL was rejected.
        OnSave(sender, e);
        if (StoreUrlHelper.Normalize(UrlBox.Text).Error is not null) return;
        AppServices.Sync.RequestSync();
        StatusMsg.Text = "همگام‌سازی همه شروع شد.";
    }

    private void OnSyncOrders(object sender, RoutedEventArgs e)
    {
        // The single-type sync buttons do not save first, so they run with the config as last
        // stored.
        AppServices.Sync.RequestSync("orders");
        StatusMsg.Text = "سینک سفارش‌ها...";
    }

    private void OnSyncProducts(object sender, RoutedEventArgs e)
    {
        AppServices.Sync.RequestSync("products");
        StatusMsg.Text = "سینک محصولات...";
    }

    private void OnSyncCustomers(object sender, RoutedEventArgs e)
    {
        AppServices.Sync.RequestSync("customers");
        StatusMsg.Text = "سینک مشتریان...";
    }
}
