/*
 * Shows a paged, searchable list of customers drawn from AppServices.Repo. Every button, key and
 * refresh action goes through Reload(resetPage). Reload reads the search box, recounts the
 * matches, clamps the current page, fetches one page of JSON customer records and turns each into
 * a Name/Email/Phone row, then updates the pager and the hint text. Search and refresh start again
 * at page 1, while the previous and next handlers change _page and keep it. Sync only asks the
 * sync service to start and does not reload the list.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WooDesktop.Core.Data;

namespace WooDesktop.Pages;

public partial class CustomersPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Rows fetched per page; it is also the divisor for the page count.
    /// </summary>
    private const int PageSize = 40;
    private int _page = 1;
    private int _totalPages = 1;
    private int _totalCount;
    private string _search = "";

    public CustomersPage() => InitializeComponent();

    public void Reload()
    {
        Reload(resetPage: false);
    }

    private void Reload(bool resetPage)
    {
        try
        {
            Database.Init();
            if (resetPage)
                _page = 1;

            // The box is read on every reload, paging included, so text that was typed but never
            // submitted still filters the next page.
            _search = SearchBox.Text.Trim();
            _totalCount = AppServices.Repo.CountCustomers(_search);
            // Ceiling division: 81 matches give (81+39)/40 = 3 pages, and 0 matches give
            // Math.Max(1, 0) = 1, so the pager never shows 0 pages.
            _totalPages = Math.Max(1, (_totalCount + PageSize - 1) / PageSize);
            // Clamps the page when a narrower search or a smaller result set leaves the old page
            // past the end.
            if (_page > _totalPages)
                _page = _totalPages;

            var list = AppServices.Repo.ListCustomers(_search, PageSize, _page)
                .Select(c =>
                {
                    // A missing property yields an empty string, and a JSON null yields null,
                    // which the interpolation below prints as nothing.
                    var first = c.TryGetProperty("first_name", out var f) ? f.GetString() : "";
                    var last = c.TryGetProperty("last_name", out var l) ? l.GetString() : "";
                    var email = c.TryGetProperty("email", out var e) ? e.GetString() : "";
                    var phone = "";
                    // The phone is read only when billing is a JSON object, so a null or other
                    // kind of value leaves it empty.
                    if (c.TryGetProperty("billing", out var billing) && billing.ValueKind == JsonValueKind.Object)
                        phone = billing.TryGetProperty("phone", out var p) ? p.GetString() ?? "" : "";

                    // The name falls back from "first last" to the email, and then to a fixed
                    // placeholder when both are empty.
                    var name = $"{first} {last}".Trim();
                    if (string.IsNullOrEmpty(name))
                        name = string.IsNullOrEmpty(email) ? "بدون نام" : email!;

                    return new
                    {
                        Name = name,
                        Email = string.IsNullOrEmpty(email) ? "—" : email!,
                        Phone = string.IsNullOrEmpty(phone) ? "—" : phone
                    };
                })
                .ToList();

            List.ItemsSource = list;
            UpdatePager();
            var searchNote = string.IsNullOrEmpty(_search) ? "" : " (نتیجه جستجو)";
            // There are three hint cases: no customers at all, no match for the search, or this
            // page's count with the total.
            HintText.Text = _totalCount == 0
                ? (string.IsNullOrEmpty(_search) ? "مشتری‌ای نیست — همگام‌سازی کنید" : "مشتری‌ای با این جستجو پیدا نشد")
                : $"{list.Count} مشتری در این صفحه · {_totalCount} کل{searchNote}";
        }
        catch (Exception ex)
        {
            // On any failure the error message replaces the hint, and the grid keeps its previous
            // items.
            HintText.Text = ex.Message;
        }
    }

    private void UpdatePager()
    {
        PageLabel.Text = $"صفحه {_page} از {_totalPages}";
        PrevBtn.IsEnabled = _page > 1;
        NextBtn.IsEnabled = _page < _totalPages;
    }

    private void OnSearch(object sender, RoutedEventArgs e) => Reload(resetPage: true);

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Reload(resetPage: true);
            e.Handled = true;
        }
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Reload(resetPage: true);

    private void OnPrevPage(object sender, RoutedEventArgs e)
    {
        // This guard mirrors UpdatePager, which disables the button on the first page.
        if (_page <= 1)
            return;
        _page--;
        Reload(resetPage: false);
    }

    private void OnNextPage(object sender, RoutedEventArgs e)
    {
        if (_page >= _totalPages)
            return;
        _page++;
        Reload(resetPage: false);
    }

    private void OnSync(object sender, RoutedEventArgs e)
    {
        // Only the sync request is sent here; the list itself changes on a later Reload.
        AppServices.Sync.RequestSync("customers");
        HintText.Text = "همگام‌سازی مشتریان شروع شد...";
    }
}
