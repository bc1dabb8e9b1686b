using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using WooDesktop.Core.Data;
using WooDesktop.Core.Util;

namespace WooDesktop.Pages;

/// <summary>
/// Orders page: a paged, searchable table with a status chip per row and a
/// detail window on double click.
/// Search and paging run against the local cache; "sync" refreshes from the store.
/// </summary>
public partial class OrdersPage : UserControl
{
    private const int PageSize = 30;

    /// <summary>
    /// One row of the orders table, ready for binding.
    /// </summary>
    private sealed class OrderRow
    {
        public int OrderId { get; init; }
        public string Id { get; init; } = "";
        public string Date { get; init; } = "";
        public string Customer { get; init; } = "";
        public string Status { get; init; } = "";
        public string Total { get; init; } = "";
        public Brush StatusBrush { get; init; } = Brushes.Transparent;
        public Brush StatusFg { get; init; } = Brushes.Black;
    }

    private readonly List<JsonElement> _orders = new();
    private int _page = 1;
    private int _totalPages = 1;
    private int _totalCount;
    private string _search = "";

    /// <summary>Creates the page and its component tree.</summary>
    public OrdersPage()
    {
        InitializeComponent();
    }

    /// <summary>Reloads from the local cache (keeps the current page).</summary>
    public void Reload()
    {
        Reload(resetPage: false);
    }

    /// <summary>
    /// Reloads the visible page from the local cache.
    /// </summary>
    /// <param name="resetPage">Jump back to the first page (used after a
    /// search or refresh).</param>
    private void Reload(bool resetPage)
    {
        try
        {
            Database.Init(null);
            if (resetPage)
            {
                _page = 1;
            }
            // The box is re-read on every reload, so paging and the detail-window refresh also
            // apply any text typed since the last search.
            _search = SearchBox.Text.Trim();
            _totalCount = AppServices.Repo.CountOrders(null, _search);
            // Ceiling division with a floor of one page, so an empty result still shows "page 1 of
            // 1". Example: 61 orders give (61 + 29) / 30 = 3 pages.
            _totalPages = Math.Max(1, (_totalCount + PageSize - 1) / PageSize);
            // The count can shrink between reloads, for example after a narrower search, so the
            // current page is clamped to the last one that exists.
            if (_page > _totalPages)
            {
                _page = _totalPages;
            }
            // The raw elements are kept so the double-click handler can hand the full order to the
            // detail window.
            _orders.Clear();
            _orders.AddRange(AppServices.Repo.ListOrders(_page, PageSize, null, _search));
            var rows = new List<OrderRow>();
            foreach (var order in _orders)
            {
                // A missing id becomes 0. A non-numeric id throws here and sends the whole page to
                // the catch block.
                var id = order.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
                var status = order.TryGetProperty("status", out var stEl) ? stEl.GetString() ?? "" : "";
                // Keeps the raw JSON text whether the store sent the total as a string or a
                // number.
                var total = order.TryGetProperty("total", out var totalEl) ? totalEl.ToString() : "0";
                var currency = order.TryGetProperty("currency", out var currEl) ? currEl.GetString() : "";
                var date = Jalali.FormatDateTime(order.TryGetProperty("date_created", out var dateEl) ? dateEl.GetString() : null);
                // "#0" survives only when billing is missing or not an object. An object with
                // blank names and no email yields an empty name.
                var customer = "#0";
                if (order.TryGetProperty("billing", out var billEl) && billEl.ValueKind == JsonValueKind.Object)
                {
                    var first = billEl.TryGetProperty("first_name", out var fnEl) ? fnEl.GetString() : "";
                    var last = billEl.TryGetProperty("last_name", out var lnEl) ? lnEl.GetString() : "";
                    customer = $"{first} {last}".Trim();
                    if (string.IsNullOrEmpty(customer) && billEl.TryGetProperty("email", out var emEl))
                    {
                        customer = emEl.GetString() ?? customer;
                    }
                }
                // Invariant culture parses "12.50" with a dot regardless of the OS locale. A
                // failed parse leaves the value at 0.
                double.TryParse(total, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var totalValue);
                var (bg, fg) = StatusColors(status);
                rows.Add(new OrderRow
                {
                    OrderId = id,
                    Id = $"#{id}",
                    Date = date,
                    Customer = customer,
                    Status = CacheRepository.StatusLabel(status),
                    Total = CacheRepository.FormatMoney(totalValue, currency, currencyPlace: false),
                    StatusBrush = bg,
                    StatusFg = fg,
                });
            }
            OrdersList.ItemsSource = rows;
            UpdatePager();
            var suffix = string.IsNullOrEmpty(_search) ? "" : " (نتیجه جستجو)";
            HintText.Text = _totalCount == 0
                ? (string.IsNullOrEmpty(_search)
                    ? "سفارشی در کش نیست — از تنظیمات همگام‌سازی را بزنید"
                    : "سفارشی با این جستجو پیدا نشد")
                : $"{rows.Count} سفارش در این صفحه · {_totalCount} کل{suffix} — دوبار کلیک برای جزئیات";
        }
        catch (Exception ex)
        {
            // Any failure replaces the hint with the message and empties the table. The pager
            // keeps its previous state.
            HintText.Text = ex.Message;
            OrdersList.ItemsSource = null;
        }
    }

    /// <summary>Updates the page label and the prev/next button states.</summary>
    private void UpdatePager()
    {
        PageLabel.Text = $"صفحه {_page} از {_totalPages}";
        PrevBtn.IsEnabled = _page > 1;
        NextBtn.IsEnabled = _page < _totalPages;
    }

    /// <summary>Search button: refetch with the new query from page one.</summary>
    private void OnSearch(object sender, RoutedEventArgs e) => Reload(resetPage: true);

    /// <summary>Enter key in the search box: same as the Search button.</summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Reload(resetPage: true);
            // Marks Enter as consumed so it is not processed further after the search.
            e.Handled = true;
        }
    }

    /// <summary>Refresh button: back to page one, same query.</summary>
    private void OnRefresh(object sender, RoutedEventArgs e) => Reload(resetPage: true);

    /// <summary>Previous page button.</summary>
    private void OnPrevPage(object sender, RoutedEventArgs e)
    {
        if (_page <= 1)
        {
            return;
        }
        _page--;
        Reload(resetPage: false);
    }

    /// <summary>Next page button.</summary>
    private void OnNextPage(object sender, RoutedEventArgs e)
    {
        if (_page >= _totalPages)
        {
            return;
        }
        _page++;
        Reload(resetPage: false);
    }

    /// <summary>Asks the sync loop to refresh orders from the store.</summary>
    private void OnSync(object sender, RoutedEventArgs e)
    {
        AppServices.Sync.RequestSync("orders", false);
        HintText.Text = "همگام‌سازی سفارش‌ها شروع شد...";
    }

    /// <summary>
    /// Opens the detail window for the double-clicked row; refreshes the table
    /// when the detail window reports a change back.
    /// </summary>
    private void OnOrderDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (OrdersList.SelectedItem is not OrderRow row)
        {
            return;
        }
        // The Number check avoids GetInt32 throwing on a non-numeric id.
        var order = _orders.FirstOrDefault(o =>
            o.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
            && idEl.GetInt32() == row.OrderId);
        // JsonElement is a struct, so a miss returns default, whose ValueKind is Undefined.
        if (order.ValueKind == JsonValueKind.Undefined)
        {
            return;
        }
        // The callback reloads the same page so an edited order shows its new status in place.
        var win = new Dialogs.OrderDetailWindow(order, () => Reload(resetPage: false))
        {
            Owner = Window.GetWindow(this),
        };
        win.ShowDialog();
    }

    /// <summary>
    /// Maps a raw woo status to a (background, foreground) brush pair for the
    /// table's status chip.
    /// </summary>
    private static (Brush Bg, Brush Fg) StatusColors(string status)
    {
        // Matching is case-insensitive. Unknown statuses get the grey chip.
        return status.ToLowerInvariant() switch
        {
            "completed" => (Brush("#ECFDF5"), Brush("#059669")),
            "processing" => (Brush("#CCFBF1"), Brush("#0F766E")),
            "pending" => (Brush("#FFFBEB"), Brush("#D97706")),
            "cancelled" or "canceled" or "refunded" or "failed" => (Brush("#FEF2F2"), Brush("#DC2626")),
            _ => (Brush("#F3F4F6"), Brush("#4B5563")),
        };
    }

    /// <summary>Parses a hex string such as <c>#ECFDF5</c> into a brush.</summary>
    private static Brush Brush(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
