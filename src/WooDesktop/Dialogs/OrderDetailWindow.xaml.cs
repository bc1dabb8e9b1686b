/*
 * Shows one WooCommerce order, held as a JsonElement, and lets the user change its status, cancel
 * it, and preview or print its receipt. Bind copies the current _order into every control, and it
 * runs again after each successful update so the window shows the order the server returned. The
 * status and cancel handlers build a client for the active store, send the new status, store the
 * returned order through the repository, rebind, and then invoke the optional callback so the
 * opener can refresh. The print handlers pass the order to PrinterService and record it as printed
 * only when its id is a JSON number.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using WooDesktop.Core.Api;
using WooDesktop.Core.Config;
using WooDesktop.Core.Data;
using WooDesktop.Core.Print;
using WooDesktop.Core.Orders;
using WooDesktop.Core.Util;
using WooDesktop.Ui;

namespace WooDesktop.Dialogs;

public partial class OrderDetailWindow : Window
{
    /// <summary>
    /// Not readonly because a successful status change replaces it with the server's response.
    /// </summary>
    private JsonElement _order;
    /// <summary>
    /// Optional callback, run only after a successful change; when it is null, no one is notified.
    /// </summary>
    private readonly Action? _onChanged;
    private enum StatusTone { Info, Success, Error }

    public OrderDetailWindow(JsonElement order, Action? onChanged = null)
    {
        InitializeComponent();
        _order = order; _onChanged = onChanged;
        Bind();
    }

    /// <summary>
    /// Each missing property falls back to a placeholder ("?", "0", "—" or empty) instead of
    /// throwing, so a partial order still renders.
    /// </summary>
    private void Bind()
    {
        // ToString accepts the id whether the JSON holds it as a number or as a string.
        var id = _order.TryGetProperty("id", out var q) ? q.ToString() : "?";
        Title = $"جزئیات سفارش #{id}";
        TitleText.Text = $"سفارش شماره {id}";

        var status = _order.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
        StatusBadge.Text = CacheRepository.StatusLabel(status);
        // Colours are chosen from the raw status slug, while the badge text is the label from
        // CacheRepository.
        var (bg, fg) = StatusColors(status);
        StatusBadgeBorder.Background = bg; StatusBadge.Foreground = fg;

        DateText.Text = "تاریخ ثبت: " + Jalali.FormatDateTime(
            _order.TryGetProperty("date_created", out var jd) ? jd.GetString() : null);

        // The total may be a JSON string or a number. Its text is parsed with the invariant
        // culture, so a dot is the decimal separator, and a failed parse leaves tn at 0.
        var totalStr = _order.TryGetProperty("total", out var t) ? t.ToString() : "0";
        var cur = _order.TryGetProperty("currency", out var c) ? c.GetString() : "";
        double.TryParse(totalStr, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var tn);
        TotalText.Text = CacheRepository.FormatMoney(tn, cur);

        // Prefers the readable payment title, falls back to the method code, and finally shows a
        // dash.
        var pm = _order.TryGetProperty("payment_method_title", out var pmt) ? pmt.GetString() : null;
        if (string.IsNullOrWhiteSpace(pm))
            pm = _order.TryGetProperty("payment_method", out var pmc) ? pmc.GetString() : null;
        PaymentText.Text = string.IsNullOrWhiteSpace(pm) ? "—" : pm;

        // آدرس
        JsonElement? billing = _order.TryGetProperty("billing", out var bl) ? bl : null;
        // An empty address list becomes a single placeholder row, so the list is never blank.
        var addressLines = OrderHelpers.FormatIranAddress(billing);
        AddressList.ItemsSource = addressLines.Count == 0
            ? new[] { new AddressRow("—", "آدرسی ثبت نشده") }
            : addressLines.Select(a => new AddressRow(a.Title, a.Value)).ToArray();

        // آیتم‌ها — واحد ارز و ستون SKU
        var ccy = cur ?? "";
        var lineRows = new List<object>();
        if (_order.TryGetProperty("line_items", out var li) && li.ValueKind == JsonValueKind.Array)
        {
            foreach (var l in li.EnumerateArray())
            {
                // Quantity is kept as raw text for display and parsed only when the line total has
                // to be computed.
                var qty = l.TryGetProperty("quantity", out var qe) ? qe.ToString() : "0";
                double.TryParse(l.TryGetProperty("price", out var pe) ? pe.ToString() : "0",
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var price);
                double.TryParse(l.TryGetProperty("total", out var td) ? td.ToString() : null,
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var tot);
                // When the line total is missing, zero or unparsable, it is rebuilt as price ×
                // quantity. For example, price 25000 and quantity "3" give 75000. If the quantity
                // does not parse, the total stays 0.
                if (tot <= 0) tot = price * (double.TryParse(qty, out var q0) ? q0 : 0);
                // Anonymous rows are bound by property name (Name, Sku, Qty, Price, Total) from
                // the XAML.
                lineRows.Add(new
                {
                    Name = l.TryGetProperty("name", out var n) ? (n.GetString() ?? "—") : "—",
                    Sku = l.TryGetProperty("sku", out var sk) ? (sk.GetString() ?? "—") : "—",
                    Qty = qty,
                    Price = $"{price:N0}",
                    Total = CacheRepository.FormatMoney(tot, ccy),
                });
            }
        }
        LinesList.ItemsSource = lineRows;
        // The empty-state text also appears when line_items is absent or is not an array.
        EmptyLines.Visibility = lineRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // یادداشت مشتری
        var note = _order.TryGetProperty("customer_note", out var ne) ? ne.GetString() ?? "" : "";
        // A whitespace-only note counts as no note, and the card is hidden.
        if (string.IsNullOrWhiteSpace(note)) NoteCard.Visibility = Visibility.Collapsed;
        else
        {
            NoteCard.Visibility = Visibility.Visible;
            NoteText.Text = note;
        }

        // The combo lists labels only. OnSaveStatus maps the chosen label back to its slug.
        StatusCombo.ItemsSource = OrderHelpers.Statuses.Select(s => s.Label).ToList();
        var label = CacheRepository.StatusLabel(status);
        // If the current label is not among OrderHelpers.Statuses, the entry at index 1 is
        // preselected.
        StatusCombo.SelectedItem = OrderHelpers.Statuses.Any(s => s.Label == label) ? label : OrderHelpers.Statuses[1].Label;

        // The quick-cancel panel is shown only for quick orders that are not already cancelled
        // (either spelling), trashed or refunded. Rebinding after a cancel therefore hides it.
        var quick = OrderHelpers.IsQuickOrder(_order)
                    && status != "cancelled" && status != "canceled"
                    && status != "trash" && status != "refunded";
        QuickPanel.Visibility = quick ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// async void because it is an event handler. Failures are caught below and shown in both the
    /// banner and a dialog.
    /// </summary>
    private async void OnSaveStatus(object sender, RoutedEventArgs e)
    {
        if (!ConfigService.IsConfigured())
        {
            AppDialog.Warning("ابتدا تنظیمات اتصال را کامل کنید", "خطا", this);
            return;
        }
        var label = StatusCombo.SelectedItem as string;
        var key = OrderHelpers.Statuses.FirstOrDefault(s => s.Label == label).Slug;
        // Ends quietly when the selected label resolves to no slug.
        if (string.IsNullOrEmpty(key)) return;
        // Needs an integer id. A non-numeric id ends the handler before any confirmation.
        if (!int.TryParse(_order.GetProperty("id").ToString(), out var id)) return;
        if (!AppDialog.Confirm($"وضعیت سفارش #{id} به «{label}» تغییر کند؟", "تغییر وضعیت", this)) return;
        try
        {
            SetStatus("در حال بروزرسانی…", StatusTone.Info);
            // Settings are reloaded on each save so the currently active store is used. The client
            // is disposed when the try block exits.
            var store = ConfigService.Load().ActiveStore;
            using var client = new WooCommerceClient(store.StoreUrl, store.ConsumerKey,
                store.ConsumerSecret, 30);
            var updated = await client.UpdateOrderStatusAsync(id, key);
            // The cache is updated before rebinding so that other views reading the repository see
            // the new status.
            AppServices.Repo.UpsertOrder(updated);
            _order = updated; Bind();
            SetStatus("وضعیت با موفقیت بروزرسانی شد", StatusTone.Success);
            AppToast.Success("وضعیت سفارش بروزرسانی شد");
            // Invoked last, and only after the update, cache write and rebind have all succeeded.
            _onChanged?.Invoke();
        }
        catch (Exception ex) { SetStatus(ex.Message, StatusTone.Error); AppDialog.Error(ex.Message, "خطا", this); }
    }

    /// <summary>
    /// Sends the fixed "cancelled" slug and shows no progress banner. Otherwise it follows the same
    /// steps as OnSaveStatus.
    /// </summary>
    private async void OnCancelQuick(object sender, RoutedEventArgs e)
    {
        if (!ConfigService.IsConfigured())
        {
            AppDialog.Warning("ابتدا تنظیمات اتصال را کامل کنید", "خطا", this);
            return;
        }
        if (!int.TryParse(_order.GetProperty("id").ToString(), out var id)) return;
        if (!AppDialog.Confirm($"سفارش #{id} لغو شود؟", "لغو سفارش", this)) return;
        try
        {
            var store = ConfigService.Load().ActiveStore;
            using var client = new WooCommerceClient(store.StoreUrl, store.ConsumerKey,
                store.ConsumerSecret, 30);
            var updated = await client.UpdateOrderStatusAsync(id, "cancelled");
            AppServices.Repo.UpsertOrder(updated);
            _order = updated; Bind();
            _onChanged?.Invoke();
            SetStatus("سفارش لغو شد", StatusTone.Success);
            AppDialog.Success("سفارش لغو شد.", "موفق", this);
        }
        catch (Exception ex) { SetStatus(ex.Message, StatusTone.Error); AppDialog.Error(ex.Message, "خطا", this); }
    }

    private void OnPreviewPrint(object sender, RoutedEventArgs e)
    {
        try
        {
            PrinterService.ShowPreview(_order, this);
        }
        catch (Exception ex) { SetStatus(ex.Message, StatusTone.Error); AppDialog.Error(ex.Message, "خطای پیش‌نمایش", this); }
    }

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        try
        {
            // Marks the order printed only if PrintOrder returned without throwing and the id is a
            // JSON number. A string id is printed but never marked.
            PrinterService.PrintOrder(_order, showDialog: true);
            SetStatus("رسید به چاپگر ارسال شد", StatusTone.Success);
            if (_order.TryGetProperty("id", out var oid) && oid.ValueKind == JsonValueKind.Number)
                PrintedOrders.MarkPrinted(oid.GetInt32());
        }
        catch (Exception ex) { SetStatus(ex.Message, StatusTone.Error); AppDialog.Error(ex.Message, "خطای پرینت", this); }
    }

    /// <summary>
    /// An empty or whitespace message hides the banner. The tone selects the background and text
    /// colours, and Info is the fallback.
    /// </summary>
    private void SetStatus(string message, StatusTone tone)
    {
        StatusMsg.Text = message;
        StatusBanner.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        StatusBanner.Background = tone switch
        {
            StatusTone.Success => Brush("#ECFDF5"),
            StatusTone.Error => Brush("#FEF2F2"),
            _ => Brush("#EEF2FF"),
        };
        StatusMsg.Foreground = tone switch
        {
            StatusTone.Success => Brush("#059669"),
            StatusTone.Error => Brush("#DC2626"),
            _ => Brush("#5B4FC9"),
        };
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Matching is case-insensitive. Any unlisted slug, including an empty one, gets grey.
    /// </summary>
    private static (Brush bg, Brush fg) StatusColors(string status) => status.ToLowerInvariant() switch
    {
        "completed" => (Brush("#ECFDF5"), Brush("#059669")),
        "processing" => (Brush("#CCFBF1"), Brush("#0F766E")),
        "pending" => (Brush("#FFFBEB"), Brush("#D97706")),
        "cancelled" or "canceled" or "refunded" or "failed" => (Brush("#FEF2F2"), Brush("#DC2626")),
        _ => (Brush("#F3F4F6"), Brush("#6B7280")),
    };

    /// <summary>
    /// Builds a new brush from a hex string on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
}
