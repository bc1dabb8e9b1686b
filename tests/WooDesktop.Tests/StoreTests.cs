/*
 * Runs the store client, the sync service and application bootstrap against StubServer, which is
 * started fresh for every test after the data folder is reset. The tests cover a full bootstrap
 * sync, detecting paid orders across repeated syncs, auto-print marking and keeping sync state
 * after an authentication failure. They also cover the connection test, an unreachable host, and
 * creating and cancelling a quick order. The separate _repo reads the same database that the sync
 * writes.
 */
using WooDesktop.Core.Api;
using WooDesktop.Core.Data;
using WooDesktop.Core.Orders;
using WooDesktop.Core.Print;
using WooDesktop.Core.Sync;

namespace WooDesktop.Tests;

/// <summary>The program's store client and sync against the stand-in store.</summary>
public class StoreTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; null! only quiets the compiler until then.
    /// </summary>
    private StubServer _stub = null!;
    private readonly CacheRepository _repo = new();

    /// <summary>
    /// The reset comes first, so the new stub and every sync start against empty config and cache
    /// data.
    /// </summary>
    public async Task InitializeAsync()
    {
        TestEnv.Reset();
        _stub = await StubServer.StartAsync();
    }

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    [Fact]
    public async Task Bootstrap_syncs_products_with_variations_customers_and_orders()
    {
        // AutoSyncEnabled is set so that Bootstrap starts syncing by itself.
        TestEnv.UseStore(_stub.Url, StubServer.Key, StubServer.Secret, s => s.AutoSyncEnabled = true);
        var done = new TaskCompletionSource<string>();
        // Orders complete the run. TrySetResult ignores any later events, so a repeated "orders"
        // event cannot throw.
        AppServices.Sync.SyncCompleted += (entity, _) =>
        {
            if (entity == "orders") done.TrySetResult(AppServices.Sync.StatusText);
        };
        try
        {
            AppServices.Bootstrap();
            // The 60-second bound makes a stalled sync fail the test instead of hanging it.
            var status = await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
            // The status reads five orders created and none updated.
            Assert.Equal("سفارش: +5 / ~0", status);
        }
        finally
        {
            // Shutdown sits in finally so background syncing stops even when the wait or the
            // assert fails.
            AppServices.Shutdown();
        }
        Assert.Equal(6, AppServices.Repo.Count("products"));
        Assert.Equal(21, AppServices.Repo.FindProductBySku("TSH-M")!.Value.GetProperty("id").GetInt32());
        Assert.Equal(3, AppServices.Repo.Count("customers"));
        Assert.Equal(5, AppServices.Repo.Count("orders"));
        Assert.Equal("", AppServices.Repo.GetSyncState("products")["last_error"]);
    }

    [Fact]
    public async Task An_order_that_becomes_paid_is_reported_once_by_the_next_sync()
    {
        TestEnv.UseStore(_stub.Url, StubServer.Key, StubServer.Secret);
        using var client = _stub.Client();
        var sync = new SyncService(client);

        // The first sync creates all five orders. Orders that are already paid at this point are
        // not reported as newly paid.
        var first = await sync.SyncOrdersAsync();
        Assert.Equal(5, first.Created);
        Assert.Empty(first.NewlyPaid);

        // Moving order 503 to processing is the paid transition that the next sync must detect.
        await client.UpdateOrderStatusAsync(503, "processing");
        var second = await sync.SyncOrdersAsync();
        Assert.Equal(1, second.Updated);
        Assert.Equal(503, second.NewlyPaid.Single().GetProperty("id").GetInt32());

        // Nothing changed since the second sync, so 503 is not reported again and no rows are
        // touched.
        var third = await sync.SyncOrdersAsync();
        Assert.Empty(third.NewlyPaid);
        Assert.Equal(0, third.Created + third.Updated);
    }

    [Fact]
    public async Task With_auto_print_the_first_sync_marks_paid_orders_as_printed()
    {
        // On the first sync, auto-print marks the already paid orders 501 and 502 and skips 503,
        // which is not yet paid.
        TestEnv.UseStore(_stub.Url, StubServer.Key, StubServer.Secret, s => s.AutoPrintPaidOrders = true);
        using var client = _stub.Client();
        await new SyncService(client).SyncOrdersAsync();

        Assert.True(PrintedOrders.WasPrinted(501));
        Assert.True(PrintedOrders.WasPrinted(502));
        Assert.False(PrintedOrders.WasPrinted(503));
    }

    [Fact]
    public async Task A_wrong_secret_records_the_error_and_keeps_the_last_good_sync()
    {
        TestEnv.UseStore(_stub.Url, StubServer.Key, StubServer.Secret);
        // A good sync first records a last_sync_at and cursor for the failed run to leave in
        // place.
        using (var good = _stub.Client())
            Assert.True((await new SyncService(good).SyncCustomersAsync()).Ok);
        var before = _repo.GetSyncState("customers");

        using var bad = _stub.Client("wrong");
        // forceFull makes the bad client fetch without relying on the stored cursor, and the wrong
        // secret fails it.
        var result = await new SyncService(bad).SyncCustomersAsync(forceFull: true);

        Assert.False(result.Ok);
        var state = _repo.GetSyncState("customers");
        // The error text is stored, while the timestamp and cursor from the good sync stay
        // unchanged.
        Assert.Equal(result.Error, state["last_error"]);
        Assert.Equal(before["last_sync_at"], state["last_sync_at"]);
        Assert.Equal("2026-10-12T09:00:00", state["last_modified_cursor"]);
    }

    [Fact]
    public async Task Test_connection_passes_with_the_right_secret_and_fails_with_a_wrong_one()
    {
        using (var good = _stub.Client())
            await good.TestConnectionAsync();
        // over plain http the secret only signs the request
        Assert.DoesNotContain(_stub.Queries, q => q.Contains(StubServer.Secret));

        // A wrong secret gets a 401 from the store, which the client turns into a
        // WooCommerceException carrying that status.
        using var bad = _stub.Client("wrong");
        var ex = await Assert.ThrowsAsync<WooCommerceException>(() => bad.TestConnectionAsync());
        Assert.Equal(401, ex.StatusCode);
        Assert.Contains("نامعتبر", ex.Message);
    }

    [Fact]
    public async Task An_unreachable_store_is_a_readable_error()
    {
        // Nothing listens on loopback port 1, so the request fails before any HTTP response
        // arrives and StatusCode stays null.
        using var client = new WooCommerceClient("http://127.0.0.1:1", StubServer.Key, StubServer.Secret, 5);
        var ex = await Assert.ThrowsAsync<WooCommerceException>(() => client.TestConnectionAsync());
        Assert.Null(ex.StatusCode);
        Assert.Contains("فروشگاه", ex.Message);
    }

    [Fact]
    public async Task A_quick_order_is_priced_by_the_store_and_can_be_cancelled()
    {
        using var client = _stub.Client();
        // The payload that QuickOrderPage.OnSubmit sends, with shipping on.
        var payload = new Dictionary<string, object?>
        {
            ["status"] = "processing",
            ["set_paid"] = true,
            ["customer_id"] = 0,
            ["customer_note"] = "ثبت‌شده از سفارش سریع ووکامرس",
            ["meta_data"] = new object[] { new { key = "_woopc_quick_order", value = "1" } },
            ["line_items"] = new[] { new { product_id = 21, quantity = 2 }, new { product_id = 11, quantity = 1 } },
            ["shipping_lines"] = new object[] { new { method_id = "flat_rate", method_title = "حمل و نقل", total = "30000" } },
        };
        var order = await client.CreateOrderAsync(payload);

        // The total is worked out by the store and includes the 30000 shipping line. Two units of
        // product 21 at 350000 plus shipping leave 185000 for product 11.
        Assert.Equal("915000", order.GetProperty("total").GetString());
        Assert.Equal("350000", order.GetProperty("line_items")[0].GetProperty("price").GetString());
        Assert.Equal("30000", order.GetProperty("shipping_lines").EnumerateArray().Single().GetProperty("total").GetString());
        // The _woopc_quick_order meta entry marks the order as a quick order; order 501, fetched
        // below, has no such entry.
        Assert.True(OrderHelpers.IsQuickOrder(order));
        var plain = (await client.FetchAllPagesAsync("orders", null)).First(o => o.GetProperty("id").GetInt32() == 501);
        Assert.False(OrderHelpers.IsQuickOrder(plain));

        var cancelled = await client.UpdateOrderStatusAsync(order.GetProperty("id").GetInt32(), "cancelled");
        Assert.Equal("cancelled", cancelled.GetProperty("status").GetString());

        // An unknown product id is rejected with 400 instead of creating an order.
        var unknown = await Assert.ThrowsAsync<WooCommerceException>(() => client.CreateOrderAsync(
            new { line_items = new[] { new { product_id = 999, quantity = 1 } } }));
        Assert.Equal(400, unknown.StatusCode);
    }
}
