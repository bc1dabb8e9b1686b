/*
 * Shows cached products one page at a time with a search box, and every action goes through
 * Reload. Reload counts matches, clamps the page, loads that page's rows from the repository and
 * updates the paging buttons and hint line. _page and _totalPages persist between calls, so Prev
 * and Next step from the page last shown.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using WooDesktop.Core.Data;

namespace WooDesktop.Pages;

public partial class ProductsPage : System.Windows.Controls.UserControl
{
    private const int PageSize = 40;
    private int _page = 1;
    private int _totalPages = 1;

    public ProductsPage() => InitializeComponent();

    public void Reload() => Reload(resetPage: false);

    private void Reload(bool resetPage)
    {
        try
        {
            Database.Init();
            if (resetPage)
                _page = 1;

            var search = SearchBox.Text.Trim();
            var total = AppServices.Repo.CountProducts(search);
            // Ceiling division: 81 products at 40 per page give 3 pages, and zero products still
            // give 1.
            _totalPages = Math.Max(1, (total + PageSize - 1) / PageSize);
            // Pulls the page back when a new search or sync shrinks the result, so it never points
            // past the last page.
            _page = Math.Min(_page, _totalPages);

            var currency = AppServices.Repo.ResolveCurrencyCode();
            // Stock shows the quantity when it is a number, then an out-of-stock label, otherwise
            // a dash.
            var list = AppServices.Repo.ListProducts(search, PageSize, _page)
                .Select(p => new
                {
                    Name = Text(p, "name", "بدون نام"),
                    Sku = Text(p, "sku", "—"),
                    Price = CacheRepository.FormatMoney(Text(p, "price", "0"), currency),
                    Stock = p.TryGetProperty("stock_quantity", out var q) && q.ValueKind == JsonValueKind.Number
                        ? $"موجودی: {q}"
                        : Text(p, "stock_status", "") == "outofstock" ? "ناموجود" : "—",
                })
                .ToList();

            List.ItemsSource = list;
            PageLabel.Text = $"صفحه {_page} از {_totalPages}";
            PrevBtn.IsEnabled = _page > 1;
            NextBtn.IsEnabled = _page < _totalPages;
            HintText.Text = total == 0
                ? (search.Length == 0 ? "محصولی نیست — همگام‌سازی کنید" : "محصولی با این جستجو پیدا نشد")
                : $"{list.Count} محصول در این صفحه · {total} کل{(search.Length == 0 ? "" : " (نتیجه جستجو)")}";
        }
        catch (Exception ex)
        {
            // Any failure, including a database error, is shown in the hint line instead of being
            // thrown.
            HintText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Null, missing or empty-text values use the fallback; numbers come back as their JSON text.
    /// </summary>
    private static string Text(JsonElement el, string name, string fallback) =>
        el.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null && v.ToString() is { Length: > 0 } s
            ? s
            : fallback;

    private void OnSearch(object sender, RoutedEventArgs e) => Reload(resetPage: true);

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        Reload(resetPage: true);
        e.Handled = true;
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Reload(resetPage: true);

    private void OnPrevPage(object sender, RoutedEventArgs e)
    {
        // Clamped here and again inside Reload against the recounted total.
        _page = Math.Max(1, _page - 1);
        Reload(resetPage: false);
    }

    private void OnNextPage(object sender, RoutedEventArgs e)
    {
        _page = Math.Min(_totalPages, _page + 1);
        Reload(resetPage: false);
    }

    private void OnSync(object sender, RoutedEventArgs e)
    {
        // Only requests a sync; the list is not reloaded here.
        AppServices.Sync.RequestSync("products");
        HintText.Text = "همگام‌سازی محصولات شروع شد...";
    }
}
