/*
 * Pulls products, customers and orders from a WooCommerce store into the local SQLite cache,
 * fetching only what changed since a per-entity cursor kept in the repository's sync state. Each
 * sync builds a SyncResult with counts from the repository's upsert actions. For orders it also
 * collects orders that turned paid since the cached copy. SyncWorker runs these syncs on a timer
 * or on request, from thread-pool tasks. A shared busy flag skips a run while another is in
 * progress, and the worker reports progress through StatusText and its events and plays the
 * configured sound when newly paid orders arrive.
 */
using System.Text.Json;
using WooDesktop.Core.Api;
using WooDesktop.Core.Config;
using WooDesktop.Core.Data;
using WooDesktop.Core.Print;
using WooDesktop.Core.Sound;
using WooDesktop.Core.Util;

namespace WooDesktop.Core.Sync;

/// <summary>
/// Holds the outcome of one entity sync. Fetched counts only items from the main listing, while
/// Created, Updated and Unchanged also count variation upserts, so their sum can exceed Fetched. Ok
/// is true exactly when Error is null, and NewlyPaid is filled only by the orders sync.
/// </summary>
public sealed class SyncResult
{
    public string Entity { get; init; } = "";
    public int Fetched { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public string? Error { get; set; }
    public bool Ok => Error is null;
    public List<JsonElement> NewlyPaid { get; } = new();
}

/// <summary>
/// Incremental offline-cache sync: modified_after high-water mark per entity,
/// upsert in SQLite, refresh variations of variable products.
/// </summary>
public sealed class SyncService
{
    private readonly WooCommerceClient _client;
    private readonly CacheRepository _repo;

    /// <summary>
    /// When no repository is passed, a fresh CacheRepository is created here and used by every sync
    /// on this instance.
    /// </summary>
    public SyncService(WooCommerceClient client, CacheRepository? repo = null)
    {
        _client = client;
        _repo = repo ?? new CacheRepository();
    }

    public async Task<SyncResult> SyncProductsAsync(bool forceFull = false, CancellationToken ct = default)
    {
        var result = new SyncResult { Entity = "products" };
        var state = _repo.GetSyncState("products");
        // A null cursor means a full fetch. That happens when forced, when the products table is
        // empty even if a cursor is stored, or when the stored cursor is not a string.
        var cursor = forceFull || _repo.Count("products") == 0
            ? null
            : state["last_modified_cursor"] as string;

        try
        {
            var extra = new Dictionary<string, string> { ["status"] = "publish" };
            var items = await FetchDeltaAsync("products", cursor, extra, ct);
            result.Fetched = items.Count;
            // Set when any variable parent's variation fetch throws. It blocks advancing the
            // cursor for this run.
            var variationsFailed = false;

            foreach (var p in items)
            {
                Tally(result, _repo.UpsertProduct(p));
                // The type is compared in lower case, so "Variable" also matches. A missing or
                // null type becomes "" and no variations are fetched.
                var type = p.TryGetProperty("type", out var t) ? (t.GetString() ?? "").ToLowerInvariant() : "";
                if (type == "variable")
                {
                    // An id that is absent or not a JSON number yields 0. The parent is then
                    // skipped, and its variations are left to the backfill loop if the repository
                    // lists it there.
                    var parentId = p.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number
                        ? id.GetInt32() : 0;
                    if (parentId > 0)
                    {
                        try
                        {
                            var variations = await _client.ListProductVariationsAsync(parentId, ct);
                            foreach (var v in variations)
                            {
                                Tally(result, _repo.UpsertProduct(v));
                            }
                        }
                        catch
                        {
                            // ignore per-parent failure; the cursor stays, so the next cycle retries
                            variationsFailed = true;
                        }
                    }
                }
            }

            // MaxModified starts from the old cursor, so the cursor never moves backwards. When it
            // yields null, the stored cursor is rewritten unchanged through the newCursor ??
            // cursor argument below.
            var newCursor = variationsFailed ? null : MaxModified(items, cursor);
            // Backfill variations for any known variable product missing them.
            foreach (var parentId in _repo.ListVariableParentIdsMissingVariations())
            {
                // A failure here is swallowed and does not touch the cursor. The
                // missing-variations query runs on every products sync, so those parents are tried
                // again next time.
                try
                {
                    var variations = await _client.ListProductVariationsAsync(parentId, ct);
                    foreach (var v in variations)
                    {
                        Tally(result, _repo.UpsertProduct(v));
                    }
                }
                catch
                {
                }
            }
            // The success path stores the current time, the cursor, an empty error text and the
            // row count taken after all upserts, including the backfilled variations.
            _repo.SetSyncState("products",
                CacheRepository.UtcNow(),
                newCursor ?? cursor,
                "",
                _repo.Count("products"));
        }
        catch (WooCommerceException ex)
        {
            // Only WooCommerceException becomes a result Error. Any other exception type
            // propagates to the caller.
            result.Error = ex.Message;
            _repo.SetSyncState("products", null, null, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Works like the products sync without the variation steps. The cursor is the largest
    /// date_modified among the fetched customers, or the old cursor when none is newer.
    /// </summary>
    public async Task<SyncResult> SyncCustomersAsync(bool forceFull = false, CancellationToken ct = default)
    {
        var result = new SyncResult { Entity = "customers" };
        var state = _repo.GetSyncState("customers");
        var cursor = forceFull || _repo.Count("customers") == 0
            ? null
            : state["last_modified_cursor"] as string;

        try
        {
            var items = await FetchDeltaAsync("customers", cursor, null, ct);
            result.Fetched = items.Count;
            foreach (var c in items)
            {
                Tally(result, _repo.UpsertCustomer(c));
            }
            var newCursor = MaxModified(items, cursor);
            _repo.SetSyncState("customers",
                CacheRepository.UtcNow(),
                newCursor ?? cursor,
                "",
                _repo.Count("customers"));
        }
        catch (WooCommerceException ex)
        {
            result.Error = ex.Message;
            _repo.SetSyncState("customers", null, null, ex.Message);
        }
        return result;
    }

    public async Task<SyncResult> SyncOrdersAsync(bool forceFull = false, CancellationToken ct = default)
    {
        var result = new SyncResult { Entity = "orders" };
        var state = _repo.GetSyncState("orders");
        var cursor = forceFull || _repo.Count("orders") == 0
            ? null
            : state["last_modified_cursor"] as string;

        try
        {
            List<JsonElement> items;
            if (cursor is null)
            {
                // Full bootstrap: newest orders first.
                var extra = new Dictionary<string, string> { ["orderby"] = "date", ["order"] = "desc" };
                // A bootstrap fetches at most 10 pages of 100, newest first. Older orders are not
                // pulled until their modification makes them appear in a later delta.
                items = await _client.FetchAllPagesAsync("orders", extra, perPage: 100, maxPages: 10, ct: ct);
            }
            else
            {
                items = await FetchDeltaAsync("orders", cursor, null, ct);
            }
            result.Fetched = items.Count;

            // On the first bootstrap no order counts as newly paid, so orders
            // already paid before login never fire a sound.
            var isFirstSync = cursor is null;
            // The auto-print setting is read once per sync. A missing active store counts as off.
            var autoPrint = ConfigService.Load().ActiveStore?.AutoPrintPaidOrders == true;
            foreach (var o in items)
            {
                var id = o.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
                    ? idEl.GetInt32() : 0;
                // The cached copy must be read before the upsert below replaces it. Otherwise
                // BecamePaid would compare the new order with itself. Orders with no usable id get
                // a null previous copy.
                using var before = id > 0 ? _repo.GetOrder(id) : null;
                Tally(result, _repo.UpsertOrder(o));
                // Example: a cached order with status "pending" that now arrives as "processing"
                // is added. An order already cached as "completed" is not added.
                if (!isFirstSync && BecamePaid(before, o))
                {
                    result.NewlyPaid.Add(o);
                }
            }

            // After bootstrap, mark already-paid orders as printed so auto-print
            // never triggers on historical orders.
            if (autoPrint && isFirstSync)
            {
                // Gathers the ids of every paid order in the bootstrap batch, so all of them count
                // as printed in one call.
                var paidIds = new List<int>();
                foreach (var o in items)
                {
                    if (IsPaid(o) && o.TryGetProperty("id", out var idEl)
                        && idEl.ValueKind == JsonValueKind.Number)
                    {
                        paidIds.Add(idEl.GetInt32());
                    }
                }
                PrintedOrders.MarkPrintedMany(paidIds);
            }

            var newCursor = MaxModified(items, cursor);
            _repo.SetSyncState("orders",
                CacheRepository.UtcNow(),
                newCursor ?? cursor,
                "",
                _repo.Count("orders"));
        }
        catch (WooCommerceException ex)
        {
            result.Error = ex.Message;
            _repo.SetSyncState("orders", null, null, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Runs the three syncs one after another in this order, each awaited before the next starts. A
    /// WooCommerceException in one is recorded in its result and the next still runs, but any other
    /// exception aborts the rest.
    /// </summary>
    public async Task<Dictionary<string, SyncResult>> SyncAllAsync(bool forceFull = false, CancellationToken ct = default)
    {
        return new Dictionary<string, SyncResult>
        {
            ["products"] = await SyncProductsAsync(forceFull, ct),
            ["customers"] = await SyncCustomersAsync(forceFull, ct),
            ["orders"] = await SyncOrdersAsync(forceFull, ct)
        };
    }

    /// <summary>
    /// With a cursor, the query asks for items modified after it in ascending modified order, up to
    /// 50 pages of 100. Without a cursor, the caller's extra parameters are sent as given, and a
    /// failure is not retried.
    /// </summary>
    private async Task<List<JsonElement>> FetchDeltaAsync(string path, string? modifiedAfter,
        Dictionary<string, string>? extra, CancellationToken ct)
    {
        // Copies extra so the delta and fallback keys added or removed here never change the
        // caller's dictionary.
        var query = extra is null ? new Dictionary<string, string>() : new Dictionary<string, string>(extra);
        if (!string.IsNullOrEmpty(modifiedAfter))
        {
            query["modified_after"] = modifiedAfter;
            query["orderby"] = "modified";
            query["order"] = "asc";
        }
        try
        {
            return await _client.FetchAllPagesAsync(path, query, perPage: 100, maxPages: 50, ct: ct);
        }
        catch (WooCommerceException) when (!string.IsNullOrEmpty(modifiedAfter))
        {
            // Older Woo builds may not honour some delta params on every endpoint; retry plainly.
            query.Remove("modified_after");
            query.Remove("orderby");
            query.Remove("order");
            // The fallback has no modified filter and a 5-page cap, so it returns the start of the
            // full listing. Rows that did not change are tallied by the upsert as unchanged.
            return await _client.FetchAllPagesAsync(path, query, perPage: 100, maxPages: 5, ct: ct);
        }
    }

    /// <summary>
    /// Picks the largest date_modified by ordinal string comparison, which orders correctly when
    /// all timestamps share one fixed-width format. Example: "2024-05-02T08:00:00" beats
    /// "2024-05-01T23:59:59". Items with a missing, non-string or empty date are ignored, and the
    /// result is null only when current is null and no item has a date.
    /// </summary>
    private static string? MaxModified(List<JsonElement> items, string? current)
    {
        var max = current;
        foreach (var item in items)
        {
            if (item.TryGetProperty("date_modified", out var d) && d.ValueKind == JsonValueKind.String)
            {
                var text = d.GetString();
                if (!string.IsNullOrEmpty(text) && (max is null || string.CompareOrdinal(text, max) > 0))
                {
                    max = text;
                }
            }
        }
        return max;
    }

    /// <summary>
    /// Maps the repository's upsert action string to a counter. Any other string is ignored, so it
    /// counts toward no bucket.
    /// </summary>
    private static void Tally(SyncResult result, string action)
    {
        switch (action)
        {
            case "created": result.Created++; break;
            case "updated": result.Updated++; break;
            case "unchanged": result.Unchanged++; break;
        }
    }

    /// <summary>
    /// A paid order counts as newly paid when there is no cached copy or when the cached copy was
    /// not paid. An unpaid current order never counts.
    /// </summary>
    private static bool BecamePaid(JsonDocument? previous, JsonElement current)
    {
        if (!IsPaid(current)) return false;
        return previous is null || !IsPaid(previous.RootElement);
    }

    private static bool IsPaid(JsonElement o)
    {
        var status = o.TryGetProperty("status", out var s) ? (s.GetString() ?? "").ToLowerInvariant() : "";
        // Example: "wc-processing" becomes "processing", so prefixed and plain statuses are
        // treated alike.
        if (status.StartsWith("wc-"))
        {
            status = status[3..];
        }

        // Paid means: status "processing" or "completed", a non-empty date_paid,
        // or set_paid === true.
        if (status == "processing" || status == "completed") return true;
        // Either paid-date field is enough. Blank text, "None" and "null" do not count as a date.
        foreach (var dateField in new[] { "date_paid", "date_paid_gmt" })
        {
            if (o.TryGetProperty(dateField, out var dp)
                && dp.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(dp.GetString()))
            {
                var txt = dp.GetString();
                if (txt != "None" && txt != "null")
                {
                    return true;
                }
            }
        }
        // set_paid counts when it is the JSON value true or the exact lower-case string "true",
        // "1" or "yes".
        if (o.TryGetProperty("set_paid", out var setPaid)
            && (setPaid.ValueKind == JsonValueKind.True
                || (setPaid.ValueKind == JsonValueKind.String
                    && setPaid.GetString() is "true" or "1" or "yes")))
        {
            return true;
        }
        return false;
    }
}

/// <summary>
/// Background cycle: polls the store on the configured interval while auto-sync
/// is enabled. Never overlaps itself; plays the configured notification sound
/// when new paid orders arrive.
/// </summary>
public sealed class SyncWorker : IDisposable
{
    /// <summary>
    /// Locks only the _busy flag, so the check and the set happen as one step for both the timer
    /// path and the manual path.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private bool _busy;

    /// <summary>
    /// Both events and the StatusText updates are raised from thread-pool tasks, so UI handlers
    /// need to marshal to their own thread.
    /// </summary>
    public event Action<string, SyncResult>? SyncCompleted;
    public event Action? StatusChanged;
    public string StatusText { get; private set; } = "همگام\u200Cسازی آماده است";

    /// <summary>
    /// Does nothing while a loop exists. Stop clears _loop, which lets Start begin a new loop.
    /// </summary>
    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(() => LoopAsync(token));
    }

    /// <summary>
    /// Cancels and drops the loop's token without waiting for the loop. A run already in
    /// RunOnceAsync continues, because that method takes no token.
    /// </summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { /* ignore */ }
        _cts?.Dispose();
        _cts = null;
        _loop = null;
    }

    /// <summary>
    /// Fire-and-forget. When a run is already in progress, the request is dropped instead of
    /// queued.
    /// </summary>
    public void RequestSync(string? entity = null, bool forceFull = false)
    {
        Task.Run(async () =>
        {
            lock (_gate)
            {
                if (_busy) return;
                _busy = true;
            }
            try
            {
                await RunOnceAsync(entity, forceFull);
            }
            finally
            {
                lock (_gate) _busy = false;
            }
        });
    }

    /// <summary>
    /// Each tick reloads the config, so changes to the enable flag and the interval apply at the
    /// next tick. A run is started without awaiting it, so the wait below counts from the start of
    /// the run, and a slow run makes the next tick skip.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var config = ConfigService.Load();
                if (config.ActiveStore?.AutoSyncEnabled == true && ConfigService.IsConfigured(config))
                {
                    lock (_gate)
                    {
                        if (!_busy)
                        {
                            _busy = true;
                            _ = Task.Run(async () =>
                            {
                                try { await RunOnceAsync(); }
                                finally { lock (_gate) _busy = false; }
                            });
                        }
                    }
                }
                // The interval is clamped to at least one minute, and defaults to 5 when there is
                // no active store. Example: a setting of 0 gives 1 minute.
                var minutes = Math.Max(1, config.ActiveStore?.OrdersSyncMinutes ?? 5);
                await Task.Delay(TimeSpan.FromMinutes(minutes), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
            }
        }
    }

    /// <summary>
    /// Each run builds its own client and SyncService from the current active store, and disposes
    /// the client at the end of the run.
    /// </summary>
    private async Task RunOnceAsync(string? entity = null, bool forceFull = false)
    {
        if (!ConfigService.IsConfigured(null))
        {
            StatusText = "اتصال پیکربندی نشده";
            StatusChanged?.Invoke();
            return;
        }
        // Relies on the configured check above leaving an active store in place.
        var store = ConfigService.Load().ActiveStore!;
        StatusText = "در حال همگام\u200Cسازی...";
        StatusChanged?.Invoke();
        try
        {
            using var client = new WooCommerceClient(store.StoreUrl, store.ConsumerKey, store.ConsumerSecret, 30);
            var sync = new SyncService(client);
            // A null entity or "all" syncs every entity. Status and events then follow the
            // dictionary's insertion order, so the last status shown is for orders.
            if (string.IsNullOrEmpty(entity) || entity == "all")
            {
                var results = await sync.SyncAllAsync(forceFull);
                foreach (var (key, r) in results)
                {
                    StatusText = r.Ok
                        ? $"{Label(key)}: +{r.Created} / ~{r.Updated}"
                        : $"خطا {Label(key)}";
                    StatusChanged?.Invoke();
                    SyncCompleted?.Invoke(key, r);
                    if (key == "orders" && r.NewlyPaid.Count > 0)
                    {
                        SoundService.PlayConfigured(null);
                    }
                }
                return;
            }
            // Any entity string other than "products" or "customers" runs the orders sync.
            SyncResult outcome = entity switch
            {
                "products" => await sync.SyncProductsAsync(forceFull),
                "customers" => await sync.SyncCustomersAsync(forceFull),
                _ => await sync.SyncOrdersAsync(forceFull)
            };
            StatusText = outcome.Ok ? $"{Label(entity)}: +{outcome.Created} / ~{outcome.Updated}" : "خطا " + Label(entity);
            StatusChanged?.Invoke();
            SyncCompleted?.Invoke(entity, outcome);
            if (entity == "orders" && outcome.NewlyPaid.Count > 0)
            {
                SoundService.PlayConfigured(null);
            }
        }
        catch (Exception ex)
        {
            StatusText = "خطا در همگام\u200Cسازی";
            StatusChanged?.Invoke();
            // The failure is reported under the requested entity, or under "all" when none was
            // given.
            SyncCompleted?.Invoke(entity ?? "all", new SyncResult { Entity = entity ?? "all", Error = ex.Message });
        }
    }

    /// <summary>
    /// Names without a label come back unchanged.
    /// </summary>
    private static string Label(string entity) => entity switch
    {
        "orders" => "سفارش",
        "products" => "محصول",
        "customers" => "مشتری",
        _ => entity
    };

    public void Dispose() => Stop();
}
