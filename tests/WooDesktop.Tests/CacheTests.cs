/*
 * Exercises CacheRepository with small JSON objects shaped like WooCommerce records, each test
 * starting after TestEnv.Reset() because xUnit builds a new class instance for every test. The
 * tests cover upsert results and the change log, order search and paging, dashboard totals within
 * the current Jalali month, product lookup, money and status labels, and Jalali dates.
 */
using System.Globalization;
using System.Text.Json;
using WooDesktop.Core.Data;
using WooDesktop.Core.Util;

namespace WooDesktop.Tests;

public class CacheTests
{
    private readonly CacheRepository _repo = new();

    public CacheTests() => TestEnv.Reset();

    /// <summary>
    /// Clone gives an element that no longer depends on the parsed document.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// The phone is "0912" plus the id padded to seven digits, e.g. id 3 gives 09120000003; the
    /// creation time is written without a zone in invariant format.
    /// </summary>
    private static JsonElement Order(int id, string status, string total, DateTime created, string first = "علی",
        string email = "ali@example.com") => Json($$"""
        {"id":{{id}},"number":"{{id}}","status":"{{status}}","total":"{{total}}","currency":"IRT",
         "date_created":"{{created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}}",
         "billing":{"first_name":"{{first}}","last_name":"","email":"{{email}}","phone":"0912{{id:0000000}}"} }
        """);

    [Fact]
    public void Upsert_tells_created_updated_unchanged_and_logs_changes()
    {
        var order = Order(501, "pending", "185000", DateTime.Now);
        Assert.Equal("created", _repo.UpsertOrder(order));
        // Upserting identical JSON a second time reports unchanged and logs nothing.
        Assert.Equal("unchanged", _repo.UpsertOrder(order));
        Assert.Equal("updated", _repo.UpsertOrder(Order(501, "processing", "185000", DateTime.Now)));
        Assert.Equal("created", _repo.UpsertProduct(Json("""{"id":11,"name":"چای","sku":"TEA-500","price":"185000"}""")));
        Assert.Equal("created", _repo.UpsertCustomer(Json("""{"id":101,"first_name":"مریم","email":"maryam@example.com"}""")));

        var changes = _repo.ListChanges(10);
        // Changes come newest first: the customer, the product, the order update and the order
        // creation, with no entry for the unchanged upsert.
        Assert.Equal(["customers", "products", "orders", "orders"], changes.Select(c => c["entity"].ToString()));
        Assert.Contains("maryam@example.com", changes[0]["details"].ToString());
        Assert.Contains("TEA-500", changes[1]["details"].ToString());
        Assert.Contains("#501", changes[2]["summary"].ToString());
        // The update's details carry the label that StatusLabel gives for processing, as
        // Money_and_status_labels asserts.
        Assert.Contains("در حال پردازش", changes[2]["details"].ToString());
        // The created and updated entries for #501 have different summaries.
        Assert.NotEqual(changes[2]["summary"], changes[3]["summary"]);
        Assert.Equal("processing", _repo.GetOrder(501)!.RootElement.GetProperty("status").GetString());
        Assert.Null(_repo.GetOrder(999));
        // Three upserts of id 501 leave a single row.
        Assert.Equal(1, _repo.Count("orders"));
    }

    [Fact]
    public void Orders_are_searched_and_paged_newest_first()
    {
        var now = DateTime.Now;
        _repo.UpsertOrder(Order(1, "completed", "10", now.AddDays(-4), "رضا", "reza@example.com"));
        _repo.UpsertOrder(Order(2, "pending", "10", now.AddDays(-3)));
        _repo.UpsertOrder(Order(3, "processing", "10", now.AddDays(-2)));
        _repo.UpsertOrder(Order(4, "pending", "10", now.AddDays(-1), "رضا", "reza@example.com"));
        _repo.UpsertOrder(Order(5, "completed", "10", now));

        int[] Ids(List<JsonElement> list) => list.Select(o => o.GetProperty("id").GetInt32()).ToArray();
        Assert.Equal(5, _repo.CountOrders(null, ""));
        // Orders are newest first by date_created, so with two per page the pages are [5,4], [3,2]
        // and [1].
        Assert.Equal([5, 4], Ids(_repo.ListOrders(1, 2, null, "")));
        Assert.Equal([3, 2], Ids(_repo.ListOrders(2, 2, null, "")));
        Assert.Equal([1], Ids(_repo.ListOrders(3, 2, null, "")));
        // The email search ignores case: "REZA@" matches orders 1 and 4.
        Assert.Equal(2, _repo.CountOrders(null, "REZA@"));
        Assert.Equal([4, 1], Ids(_repo.ListOrders(1, 30, null, "رضا")));
        // This number is the phone the Order helper builds for id 3, and no other order matches
        // it.
        Assert.Equal([3], Ids(_repo.ListOrders(1, 30, null, "09120000003")));
        // The pending orders are 2 and 4; the completed ones counted below are 1 and 5.
        Assert.Equal(2, _repo.CountOrders("pending", null));
        Assert.Equal(2, _repo.OrdersByStatus()["completed"]);
        // The currency is taken from the cached orders, which all carry IRT.
        Assert.Equal("IRT", _repo.ResolveCurrencyCode());
    }

    [Fact]
    public void Dashboard_counts_today_and_this_jalali_month_and_sums_only_paid()
    {
        var today = DateTime.Today;
        var (_, _, day) = Jalali.ToJalali(today);
        // This is the first day of the current Jalali month; on day 10, for instance, it is today
        // minus 9 days.
        var monthStart = today.AddDays(1 - day);
        _repo.UpsertOrder(Order(1, "processing", "100", today.AddHours(9)));
        _repo.UpsertOrder(Order(2, "pending", "50", today.AddHours(10)));
        _repo.UpsertOrder(Order(3, "completed", "1000", monthStart.AddHours(1)));
        _repo.UpsertOrder(Order(4, "completed", "7000", monthStart.AddDays(-1).AddHours(23)));

        // On day 1 monthStart is today, so order 3 also counts as today: 3 orders and 1100 in
        // sales, against 2 and 100 on other days.
        var firstDay = day == 1 ? 1 : 0;
        var (ordersToday, salesToday, ordersMonth, salesMonth) = _repo.DashboardStats();
        Assert.Equal(2 + firstDay, ordersToday);
        Assert.Equal(100 + 1000 * firstDay, salesToday);
        // Order 4 falls on the last day of the previous Jalali month and is excluded; pending
        // order 2 counts as an order but adds nothing to sales, so sales are 100 + 1000 = 1100.
        Assert.Equal(3, ordersMonth);
        Assert.Equal(1100, salesMonth);
    }

    [Fact]
    public void Products_are_found_by_sku_name_and_id_and_paged()
    {
        _repo.UpsertProduct(Json("""{"id":11,"name":"چای سیاه","type":"simple","sku":"TEA-500","price":"185000"}"""));
        _repo.UpsertProduct(Json("""{"id":30,"name":"آب معدنی","type":"simple","sku":"W-110","price":"10000"}"""));
        _repo.UpsertProduct(Json("""{"id":20,"name":"تی‌شرت نخی","type":"variable","sku":"TSH","price":"350000"}"""));
        // Variable product 20 has no variation rows yet, so it is listed.
        Assert.Equal([20], _repo.ListVariableParentIdsMissingVariations());
        _repo.UpsertProduct(Json("""{"id":21,"parent_id":20,"name":"تی‌شرت نخی - M","type":"variation","sku":"TSH-M","price":"350000"}"""));
        _repo.UpsertProduct(Json("""{"id":22,"parent_id":20,"name":"تی‌شرت نخی - L","type":"variation","sku":"TSH-L","price":"370000"}"""));

        Assert.Empty(_repo.ListVariableParentIdsMissingVariations());
        // SKU lookup ignores case, and an unknown SKU gives null.
        Assert.Equal(21, _repo.FindProductBySku("tsh-m")!.Value.GetProperty("id").GetInt32());
        Assert.Null(_repo.FindProductBySku("TSH-XL"));
        // Products 20, 21 and 22 match "tsh"; with a page size of 2 they split into 2 and then 1.
        Assert.Equal(3, _repo.CountProducts("tsh"));
        Assert.Equal(2, _repo.ListProducts("tsh", 2, 1).Count);
        Assert.Single(_repo.ListProducts("tsh", 2, 2));
        Assert.Equal(11, _repo.ListProducts("سیاه", 40).Single().GetProperty("id").GetInt32());
        // Searching for the id text finds product 11 first.
        Assert.Equal(11, _repo.ListProducts("11", 5).First().GetProperty("id").GetInt32());
        // The total of 5 includes the two variations.
        Assert.Equal(5, _repo.CountProducts(null));
    }

    [Fact]
    public void Money_and_status_labels()
    {
        // Thousands get commas and IRT gets its unit; false drops the unit, and the currency code
        // matches without regard to case.
        Assert.Equal("1,234,567 تومان", CacheRepository.FormatMoney(1234567.0, "IRT"));
        Assert.Equal("1,500", CacheRepository.FormatMoney("1500.00", "IRR", false));
        Assert.Equal("250 ریال", CacheRepository.FormatMoney("250", "irr"));
        // A "wc-" prefix gives the same label as the bare status, and an unknown status comes back
        // unchanged.
        Assert.Equal("در حال پردازش", CacheRepository.StatusLabel("wc-processing"));
        Assert.Equal("checkout-draft", CacheRepository.StatusLabel("checkout-draft"));
    }

    [Fact]
    public void Jalali_dates()
    {
        // These two cases sit on either side of the Jalali new year; the earlier day is day 30 of
        // month 12, which only a leap Jalali year has.
        Assert.Equal((1404, 1, 1), Jalali.ToJalali(new DateTime(2025, 3, 21)));
        Assert.Equal((1403, 12, 30), Jalali.ToJalali(new DateTime(2025, 3, 20)));
        Assert.Equal("1405/08/29 18:00", Jalali.FormatDateTime("2026-11-20T18:00:00"));
        // Empty input gives a dash rather than throwing.
        Assert.Equal("—", Jalali.FormatDateTime(""));
    }
}
