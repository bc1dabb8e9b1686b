/*
 * Runs a keyboard-driven quick-order page: a SKU, then Enter, moves focus to quantity, and a
 * second Enter adds the product to an in-memory cart, which is later submitted as a paid
 * WooCommerce order. Products come from AppServices.Repo, and lines for the same product id are
 * merged. The observable _cart is the shared state: its change events and each add, remove and
 * submit call Recalc to refresh the total and the empty view. A successful submit caches the
 * created order, may print it, then clears the cart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WooDesktop.Core.Api;
using WooDesktop.Core.Config;
using WooDesktop.Core.Orders;
using WooDesktop.Core.Print;

namespace WooDesktop.Pages;

public partial class QuickOrderPage : UserControl
{
    private readonly ObservableCollection<CartLine> _cart = new();
    /// <summary>
    /// Set for the whole await in OnSubmit so a second click or Enter cannot post the same cart
    /// twice.
    /// </summary>
    private bool _submitting;

    public QuickOrderPage()
    {
        InitializeComponent();
        CartList.ItemsSource = _cart;
        // Adding, removing or clearing lines updates the total, but changing an existing line's
        // Quantity does not raise this event, so OnAdd calls Recalc itself.
        _cart.CollectionChanged += (_, _) => Recalc();
    }

    public void OnShow()
    {
        HintText.Text = ConfigService.IsConfigured()
            ? "کد کالا را وارد کنید و Enter بزنید"
            : "ابتدا از تنظیمات اتصال را کامل کنید";
        // The focus request is queued on the dispatcher rather than run inside this call.
        Dispatcher.BeginInvoke(new Func<bool>(() => SkuBox.Focus()));
    }

    private void OnSkuKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            QtyBox.Focus();
            QtyBox.SelectAll();
        }
    }

    private void OnQtyKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // KeyEventArgs is a RoutedEventArgs, so the click handler can be reused as is.
            OnAdd(sender, e);
        }
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var sku = SkuBox.Text.Trim();
        if (string.IsNullOrEmpty(sku)) return;
        // Text that is not a number, or is below 1, falls back to 1: "abc" or "0" gives 1, and "3"
        // gives 3.
        var qty = int.TryParse(QtyBox.Text.Trim(), out var q) && q >= 1 ? q : 1;
        var p = AppServices.Repo.FindProductBySku(sku);
        // A numeric entry that matched no SKU is also tried as a product id by searching with that
        // text and keeping the result whose id equals it.
        if (p == null && int.TryParse(sku, out var pid))
        {
            var found = AppServices.Repo.ListProducts(sku, 5, 1);
            p = found.FirstOrDefault(x => x.TryGetProperty("id", out var pr) && pr.GetInt32() == pid);
            // When nothing matched, FirstOrDefault returns a default element whose kind is
            // Undefined; turning it into null sends it to the not-found branch.
            if (p is { ValueKind: JsonValueKind.Undefined }) p = null;
        }
        if (p == null)
        {
            SetStatus($"کالا یافت نشد: {sku}", StatusTone.Error);
            return;
        }
        var product = (JsonElement)p;
        var productId = product.GetProperty("id").GetInt32();
        var name = product.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
        var skuResolved = product.TryGetProperty("sku", out var sk) ? sk.GetString() ?? sku : sku;
        // The price is parsed with the invariant culture. A missing price parses "0", and text
        // that cannot be parsed leaves price at 0.
        double.TryParse(
            product.TryGetProperty("price", out var priceEl) ? priceEl.ToString() : "0",
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out var price);

        // Lines are keyed by product id, so adding the same product with 2 and then 3 gives one
        // line with quantity 5.
        var existing = _cart.FirstOrDefault(c => c.ProductId == productId);
        if (existing != null)
        {
            existing.Quantity += qty;
            existing.Refresh();
        }
        else
        {
            _cart.Add(new CartLine
            {
                ProductId = productId,
                Name = name,
                Sku = skuResolved,
                UnitPrice = price,
                Quantity = qty,
            });
        }
        // Needed for merged lines, because a quantity change alone fires no collection event.
        Recalc();
        SkuBox.Clear();
        QtyBox.Text = "1";
        SkuBox.Focus();
        SetStatus($"افزوده شد: {name}", StatusTone.Success);
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: CartLine line })
            _cart.Remove(line);
        Recalc();
    }

    private void Recalc()
    {
        var total = _cart.Sum(c => c.LineTotal);
        var store = ConfigService.Load().ActiveStore;
        if (store?.OrderShippingEnabled == true)
            total += Math.Max(0, store.OrderShippingAmount);
        TotalText.Text = WooDesktop.Core.Data.CacheRepository.FormatMoney(total, AppServices.Repo.ResolveCurrencyCode(), false);
        var empty = _cart.Count == 0;
        EmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        CartList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // Redraws rows so that a merged line's quantity and line total show their new values.
        CartList.Items.Refresh();
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (_submitting) return;
        if (_cart.Count == 0)
        {
            SetStatus("سبد خالی است", StatusTone.Warning);
            return;
        }
        if (!ConfigService.IsConfigured())
        {
            Dialogs.AppDialog.Error("اتصال پیکربندی نشده", "خطا");
            return;
        }
        _submitting = true;
        try
        {
            SetStatus("در حال ثبت سفارش…", StatusTone.Info);
            var store = ConfigService.Load().ActiveStore;
            int customerId = 0;
            // Only the "fixed" mode sends the stored customer id, clamped to at least 0. A missing
            // or any other mode sends 0.
            if ((store.OrderCustomerMode ?? "guest") == "fixed")
                customerId = Math.Max(0, store.DefaultCustomerId);

            object[] shippingLines = Array.Empty<object>();
            // A shipping line is sent only for a positive amount, and that amount matches what
            // Recalc added to the displayed total.
            if (store.OrderShippingEnabled && store.OrderShippingAmount > 0)
            {
                shippingLines = new object[]
                {
                    new
                    {
                        method_id = "flat_rate",
                        method_title = "حمل و نقل",
                        total = store.OrderShippingAmount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    },
                };
            }

            // The order is created already paid with status processing. Line items send only
            // product id and quantity, so the server sets the prices.
            var payload = new Dictionary<string, object?>
            {
                ["status"] = "processing",
                ["set_paid"] = true,
                ["customer_id"] = customerId,
                ["customer_note"] = OrderHelpers.QuickOrderNote,
                ["meta_data"] = new object[]
                {
                    new { key = OrderHelpers.QuickOrderMetaKey, value = "1" },
                },
                ["line_items"] = _cart.Select(c => new { product_id = c.ProductId, quantity = c.Quantity }).ToArray(),
                ["shipping_lines"] = shippingLines,
            };
            using var api = new WooCommerceClient(store.StoreUrl, store.ConsumerKey, store.ConsumerSecret);
            var order = await api.CreateOrderAsync(payload);
            // The created order is stored in the local repository before printing, so it is cached
            // even if printing fails.
            AppServices.Repo.UpsertOrder(order);
            var oid = order.TryGetProperty("id", out var idEl) ? idEl.ToString() : "?";
            if (store.AutoPrintPaidOrders)
            {
                try
                {
                    // Print errors are swallowed so that an order already created is still
                    // reported as placed. It is marked printed only when printing returned and the
                    // id is numeric.
                    PrinterService.PrintOrder(order);
                    if (order.TryGetProperty("id", out var idEl2) && idEl2.ValueKind == JsonValueKind.Number)
                        PrintedOrders.MarkPrinted(idEl2.GetInt32());
                }
                catch { /* چاپ خودکار اختیاری */ }
            }
            // The cart is cleared only after the order is created. On an exception the lines stay,
            // so the user can submit again.
            _cart.Clear();
            Recalc();
            SetStatus($"سفارش #{oid} ثبت شد", StatusTone.Success);
            Dialogs.AppDialog.Success($"سفارش #{oid} با موفقیت ثبت شد.", "موفق");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, StatusTone.Error);
            Dialogs.AppDialog.Error(ex.Message, "خطا");
        }
        finally
        {
            // Reset in finally so a failed request does not leave submission locked.
            _submitting = false;
        }
    }

    private enum StatusTone { Info, Success, Warning, Error }

    private void SetStatus(string message, StatusTone tone)
    {
        StatusMsg.Text = message;
        StatusBanner.Visibility = Visibility.Visible;
        // Info and any other tone use the default colours.
        switch (tone)
        {
            case StatusTone.Success:
                StatusBanner.Background = Brush("#ECFDF5");
                StatusMsg.Foreground = Brush("#047857");
                StatusIcon.Text = "\uE73E";
                StatusIcon.Foreground = Brush("#059669");
                break;
            case StatusTone.Error:
                StatusBanner.Background = Brush("#FEE2E2");
                StatusMsg.Foreground = Brush("#B91C1C");
                StatusIcon.Text = "\uE783";
                StatusIcon.Foreground = Brush("#DC2626");
                break;
            case StatusTone.Warning:
                StatusBanner.Background = Brush("#FEF3C7");
                StatusMsg.Foreground = Brush("#B45309");
                StatusIcon.Text = "\uE7BA";
                StatusIcon.Foreground = Brush("#D97706");
                break;
            default:
                StatusBanner.Background = Brush("#EEF2FF");
                StatusMsg.Foreground = Brush("#4338CA");
                StatusIcon.Text = "\uE946";
                StatusIcon.Foreground = Brush("#5B4FC9");
                break;
        }
    }

    /// <summary>
    /// The hex string is parsed by BrushConverter, and the result is cast to a solid brush.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}

/// <summary>
/// One cart row. Identity and price are fixed at creation, and only Quantity changes, when the same
/// product is added again.
/// </summary>
public sealed class CartLine
{
    public int ProductId { get; init; }
    public string Name { get; init; } = "";
    public string Sku { get; init; } = "";
    public double UnitPrice { get; init; }
    public int Quantity { get; set; }
    /// <summary>
    /// Computed on each read, so it follows Quantity without being stored, and Recalc sums these
    /// values.
    /// </summary>
    public double LineTotal => UnitPrice * Quantity;
    public string QtyText => $"× {Quantity}";
    /// <summary>
    /// Formatted with the currency the repository resolves at read time.
    /// </summary>
    public string LineTotalText =>
        WooDesktop.Core.Data.CacheRepository.FormatMoney(LineTotal, AppServices.Repo.ResolveCurrencyCode(), false);
    public void Refresh()
    {
    }
}
