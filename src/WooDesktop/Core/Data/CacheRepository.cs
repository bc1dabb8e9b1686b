/*
 * Keeps each store item's raw JSON in the SQLite tables products, customers and orders, next to
 * extracted columns for filtering, sorting and a lowercase search text. The public upsert methods
 * derive those columns and pass them to Upsert, which skips identical JSON, replaces the row and
 * logs a readable entry in the changes table. Count and list methods share SearchFilter,
 * SearchArgs and PageArgs, so a count and its page apply the same filter. Each call opens its own
 * connection through Database.Open and disposes it before returning. The class also records
 * per-entity sync progress in sync_state and formats money, currency and status text.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WooDesktop.Core.Orders;
using WooDesktop.Core.Util;

namespace WooDesktop.Core.Data;

/// <summary>
/// خواندن و نوشتن کش محلی: JSON هر آیتم همان‌طور که ووکامرس فرستاده، با ستون‌هایی برای جستجو.
/// </summary>
public sealed class CacheRepository
{
    /// <summary>
    /// Invariant culture keeps ids, dates and amounts independent of the user's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // --- upsert ---------------------------------------------------------------

    public string UpsertProduct(JsonElement p)
    {
        var name = Str(p, "name");
        var sku = Str(p, "sku");
        // The search text joins id, name and SKU: id 12, name "Blue Cup" and SKU "BC-1" give "12
        // blue cup bc-1". The price in the details line has no currency label.
        return Upsert("products", p, new()
        {
            ["parent_id"] = Int(p, "parent_id"),
            ["type"] = Str(p, "type"),
            ["name"] = name,
            ["sku"] = sku,
            ["search"] = SearchText(Int(p, "id").ToString(Inv), name, sku),
        }, created => $"محصول «{name}» {(created ? "اضافه شد" : "بروزرسانی شد")}",
            $"SKU: {(sku.Length > 0 ? sku : "—")} · قیمت: {FormatMoney(Str(p, "price"), null, false)}");
    }

    /// <summary>
    /// The name falls back to the email when both name parts are empty; the phone is read only when
    /// billing is an object.
    /// </summary>
    public string UpsertCustomer(JsonElement c)
    {
        var email = Str(c, "email");
        var name = $"{Str(c, "first_name")} {Str(c, "last_name")}".Trim();
        if (name.Length == 0) name = email;
        var phone = c.TryGetProperty("billing", out var b) && b.ValueKind == JsonValueKind.Object ? Str(b, "phone") : "";
        return Upsert("customers", c, new()
        {
            ["name"] = name,
            ["search"] = SearchText(name, email, phone),
        }, created => $"مشتری «{name}» {(created ? "اضافه شد" : "بروزرسانی شد")}",
            $"ایمیل: {(email.Length > 0 ? email : "—")}");
    }

    public string UpsertOrder(JsonElement o)
    {
        var number = Str(o, "number");
        // The order number falls back to the numeric id when the number field is empty.
        if (number.Length == 0) number = Int(o, "id").ToString(Inv);
        var status = Str(o, "status");
        var currency = Str(o, "currency");
        // A default JsonElement has kind Undefined, so a missing billing object leaves the billing
        // search text empty.
        var b = o.TryGetProperty("billing", out var bl) && bl.ValueKind == JsonValueKind.Object ? bl : default;
        var billing = b.ValueKind == JsonValueKind.Object
            ? SearchText(Str(b, "first_name"), Str(b, "last_name"), Str(b, "email"), Str(b, "phone"))
            : "";
        // The total is stored as a parsed number so DashboardStats can sum it; an unparsable total
        // becomes 0.
        return Upsert("orders", o, new()
        {
            ["status"] = status,
            ["total"] = ParseMoney(Str(o, "total")),
            ["currency"] = currency,
            ["date_created"] = Str(o, "date_created"),
            ["search"] = SearchText(number, billing),
        }, created => $"سفارش #{number} {(created ? "ثبت شد" : "بروزرسانی شد")}",
            $"وضعیت: {StatusLabel(status)} · مبلغ: {FormatMoney(Str(o, "total"), currency)}");
    }

    /// <summary>
    /// Returns "unchanged", "created" or "updated". The dictionary keys become both the column list
    /// and the parameter names, so they must match the table's columns exactly.
    /// </summary>
    private static string Upsert(string table, JsonElement item, Dictionary<string, object?> columns,
        Func<bool, string> summary, string details)
    {
        // A missing or non-integer id becomes 0.
        var id = Int(item, "id");
        var json = item.GetRawText();
        using var conn = Database.Open();
        var old = Scalar(conn, $"SELECT json FROM {table} WHERE id = @id", ("id", id)) as string;
        // The comparison is textual, so the same data with a different key order or spacing counts
        // as a change.
        if (old == json) return "unchanged";

        columns["id"] = id;
        columns["json"] = json;
        // INSERT OR REPLACE rewrites the whole row, so a column not in the dictionary goes back to
        // its default.
        Exec(conn, $"INSERT OR REPLACE INTO {table} ({string.Join(", ", columns.Keys)}) " +
                   $"VALUES ({string.Join(", ", columns.Keys.Select(k => "@" + k))})",
            columns.Select(kv => (kv.Key, kv.Value)).ToArray());
        // No previous row means the item is new, which decides both the summary wording and the
        // return value.
        var created = old is null;
        Exec(conn, "INSERT INTO changes (entity, entity_id, summary, details, created_at) VALUES (@e, @id, @s, @d, @t)",
            ("e", table), ("id", id), ("s", summary(created)), ("d", details), ("t", UtcNow()));
        return created ? "created" : "updated";
    }

    // --- sync state -------------------------------------------------------------

    public JsonDocument? GetOrder(int id)
    {
        using var conn = Database.Open();
        // The caller owns and must dispose the returned document; returns null when there is no
        // row.
        return Scalar(conn, "SELECT json FROM orders WHERE id = @id", ("id", id)) is string json
            ? JsonDocument.Parse(json)
            : null;
    }

    public int Count(string entity)
    {
        using var conn = Database.Open();
        // Table() accepts only the three entity names before the name is placed in the SQL; any
        // other name throws ArgumentException.
        return Convert.ToInt32(Scalar(conn, $"SELECT COUNT(*) FROM {Table(entity)}"));
    }

    public Dictionary<string, object> GetSyncState(string entity)
    {
        // All four keys exist even when no row is found, so callers can index them without
        // checking.
        var state = new Dictionary<string, object>
        {
            ["last_sync_at"] = null!,
            ["last_modified_cursor"] = null!,
            ["last_error"] = null!,
            ["item_count"] = null!,
        };
        using var conn = Database.Open();
        using var cmd = Command(conn,
            "SELECT last_sync_at, last_modified_cursor, last_error, item_count FROM sync_state WHERE entity = @e",
            ("e", entity));
        using var r = cmd.ExecuteReader();
        // The selected column names equal the dictionary keys, so each stored value overwrites its
        // null default; a database NULL stays null.
        if (r.Read())
            for (var i = 0; i < r.FieldCount; i++)
                state[r.GetName(i)] = r.IsDBNull(i) ? null! : r.GetValue(i);
        return state;
    }

    /// <summary>مقدار null مقدار ذخیره‌شده را نگه می‌دارد؛ خطا همیشه نوشته می‌شود.</summary>
    public void SetSyncState(string entity, string? lastSyncAt, string? cursor, string error, int? count = null)
    {
        using var conn = Database.Open();
        // The first call for an entity inserts a row. Later calls keep the stored value for each
        // null argument through COALESCE, but always replace last_error, so an empty string stores
        // an empty error.
        Exec(conn, """
            INSERT INTO sync_state (entity, last_sync_at, last_modified_cursor, last_error, item_count)
            VALUES (@e, @t, @c, @err, @n)
            ON CONFLICT(entity) DO UPDATE SET
                last_sync_at = COALESCE(excluded.last_sync_at, last_sync_at),
                last_modified_cursor = COALESCE(excluded.last_modified_cursor, last_modified_cursor),
                last_error = excluded.last_error,
                item_count = COALESCE(excluded.item_count, item_count)
            """, ("e", entity), ("t", lastSyncAt), ("c", cursor), ("err", error), ("n", count));
    }

    /// <summary>
    /// Second-precision UTC text in a fixed-width format, so string order matches time order.
    /// </summary>
    public static string UtcNow() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv);

    // --- orders -------------------------------------------------------------------

    public int CountOrders(string? status, string? search) =>
        CountWhere("orders", "(@status = '' OR status = @status) AND " + SearchFilter,
            [("status", status ?? ""), .. SearchArgs(search)]);

    /// <summary>
    /// An empty status matches every status. Rows are newest first by date_created text, with ties
    /// broken by id.
    /// </summary>
    public List<JsonElement> ListOrders(int page, int pageSize, string? status = null, string? search = null) =>
        Items("SELECT json FROM orders WHERE (@status = '' OR status = @status) AND " + SearchFilter +
              " ORDER BY date_created DESC, id DESC LIMIT @limit OFFSET @offset",
            [("status", status ?? ""), .. SearchArgs(search), .. PageArgs(page, pageSize)]);

    public (int OrdersToday, double SalesToday, int OrdersMonth, double SalesMonth) DashboardStats()
    {
        // Comparisons use the first 10 characters of date_created as yyyy-MM-dd text. Order counts
        // include every status, while sales add only processing and completed totals.
        var today = DateTime.Today;
        var (_, _, day) = Jalali.ToJalali(today);
        // The month starts on day 1 of the current Jalali month: on Jalali day 5, monthStart is
        // today minus 4 days.
        var monthStart = today.AddDays(1 - day);
        using var conn = Database.Open();
        using var cmd = Command(conn, """
            SELECT
                SUM(substr(date_created, 1, 10) = @today),
                SUM(CASE WHEN substr(date_created, 1, 10) = @today AND status IN ('processing', 'completed') THEN total ELSE 0 END),
                SUM(substr(date_created, 1, 10) >= @month),
                SUM(CASE WHEN substr(date_created, 1, 10) >= @month AND status IN ('processing', 'completed') THEN total ELSE 0 END)
            FROM orders
            """, ("today", today.ToString("yyyy-MM-dd", Inv)), ("month", monthStart.ToString("yyyy-MM-dd", Inv)));
        using var r = cmd.ExecuteReader();
        // The aggregate always returns one row; SUM over an empty table is NULL, which At maps to
        // 0.
        r.Read();
        double At(int i) => r.IsDBNull(i) ? 0 : r.GetDouble(i);
        return ((int)At(0), At(1), (int)At(2), At(3));
    }

    /// <summary>
    /// A NULL status is counted under the empty-string key.
    /// </summary>
    public Dictionary<string, int> OrdersByStatus()
    {
        var result = new Dictionary<string, int>();
        using var conn = Database.Open();
        using var cmd = Command(conn, "SELECT status, COUNT(*) FROM orders GROUP BY status");
        using var r = cmd.ExecuteReader();
        while (r.Read()) result[r.IsDBNull(0) ? "" : r.GetString(0)] = r.GetInt32(1);
        return result;
    }

    public string ResolveCurrencyCode()
    {
        using var conn = Database.Open();
        // Uses the currency of the most recent order that has one, and IRT when no order does.
        return Scalar(conn, "SELECT currency FROM orders WHERE currency <> '' ORDER BY date_created DESC, id DESC LIMIT 1")
            as string ?? "IRT";
    }

    // --- customers and products -----------------------------------------------------

    public int CountCustomers(string? search) => CountWhere("customers", SearchFilter, SearchArgs(search));

    /// <summary>
    /// Sorted case-insensitively by name, then by id, so page boundaries stay stable.
    /// </summary>
    public List<JsonElement> ListCustomers(string? search, int limit, int page = 1) =>
        Items("SELECT json FROM customers WHERE " + SearchFilter + " ORDER BY name COLLATE NOCASE, id LIMIT @limit OFFSET @offset",
            [.. SearchArgs(search), .. PageArgs(page, limit)]);

    public int CountProducts(string? search) => CountWhere("products", SearchFilter, SearchArgs(search));

    /// <summary>جستجو در نام، SKU و شناسه؛ شناسه‌ی دقیق اول می‌آید.</summary>
    public List<JsonElement> ListProducts(string? search, int limit, int page = 1) =>
        Items("SELECT json FROM products WHERE " + SearchFilter +
              " ORDER BY CAST(id AS TEXT) = @q DESC, name COLLATE NOCASE, id LIMIT @limit OFFSET @offset",
            [.. SearchArgs(search), .. PageArgs(page, limit)]);

    public JsonElement? FindProductBySku(string sku)
    {
        // Matches the trimmed SKU case-insensitively; the sku <> '' guard stops an empty search
        // from matching products without a SKU.
        var found = Items("SELECT json FROM products WHERE sku <> '' AND sku = @sku COLLATE NOCASE LIMIT 1",
            [("sku", sku.Trim())]);
        return found.Count > 0 ? found[0] : null;
    }

    public List<int> ListVariableParentIdsMissingVariations()
    {
        var ids = new List<int>();
        using var conn = Database.Open();
        // Returns variable products that have no cached row whose parent_id points to them.
        using var cmd = Command(conn,
            "SELECT id FROM products p WHERE type = 'variable' AND NOT EXISTS (SELECT 1 FROM products v WHERE v.parent_id = p.id)");
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt32(0));
        return ids;
    }

    public List<Dictionary<string, object>> ListChanges(int limit)
    {
        var rows = new List<Dictionary<string, object>>();
        using var conn = Database.Open();
        // Newest entries first by insertion id; NULL columns become empty strings, unlike
        // GetSyncState, which keeps null.
        using var cmd = Command(conn,
            "SELECT entity, summary, details, created_at FROM changes ORDER BY id DESC LIMIT @n", ("n", limit));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var row = new Dictionary<string, object>();
            for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? "" : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    // --- formatting -------------------------------------------------------------------

    public static string FormatMoney(double amount, string? currency, bool currencyPlace = true)
    {
        // N0 rounds to whole units with comma grouping: 1234567.6 gives "1,234,568".
        var text = amount.ToString("N0", Inv);
        // TrimEnd removes the trailing space when the currency label is empty.
        return currencyPlace ? $"{text} {CurrencyLabel(currency)}".TrimEnd() : text;
    }

    public static string FormatMoney(string amount, string? currency, bool currencyPlace = true) =>
        FormatMoney(ParseMoney(amount), currency, currencyPlace);

    /// <summary>
    /// IRT and IRR, in any case and spacing, map to Persian names; any other code is returned as
    /// passed, and null becomes empty.
    /// </summary>
    public static string CurrencyLabel(string? code) => (code ?? "").Trim().ToUpperInvariant() switch
    {
        "IRT" => "تومان",
        "IRR" => "ریال",
        _ => code ?? "",
    };

    public static string StatusLabel(string? status)
    {
        var slug = (status ?? "").Trim().ToLowerInvariant();
        // "wc-completed" and " Completed" both reduce to "completed"; when the looked-up label is
        // null, the cleaned slug is shown.
        if (slug.StartsWith("wc-")) slug = slug[3..];
        return OrderHelpers.Statuses.FirstOrDefault(s => s.Slug == slug).Label ?? slug;
    }

    // --- helpers --------------------------------------------------------------------------

    private const string SearchFilter = "(@q = '' OR search LIKE @like)";

    private static (string, object?)[] SearchArgs(string? search)
    {
        var q = (search ?? "").Trim().ToLowerInvariant();
        return [("q", q), ("like", $"%{q}%")];
    }

    /// <summary>
    /// A page below 1 counts as 1: page 3 with size 40 gives offset 80.
    /// </summary>
    private static (string, object?)[] PageArgs(int page, int size) =>
        [("limit", size), ("offset", (Math.Max(1, page) - 1) * size)];

    /// <summary>
    /// Empty parts are dropped to avoid double spaces, and the result is lowercased to match
    /// SearchArgs.
    /// </summary>
    private static string SearchText(params string[] parts) =>
        string.Join(" ", parts.Where(p => p.Length > 0)).ToLowerInvariant();

    private static string Table(string entity) => entity switch
    {
        "products" or "customers" or "orders" => entity,
        _ => throw new ArgumentException($"Unknown entity: {entity}", nameof(entity)),
    };

    /// <summary>
    /// The table and where text go into the SQL directly; only the values are parameters.
    /// </summary>
    private static int CountWhere(string table, string where, params (string, object?)[] args)
    {
        using var conn = Database.Open();
        return Convert.ToInt32(Scalar(conn, $"SELECT COUNT(*) FROM {table} WHERE {where}", args));
    }

    private static List<JsonElement> Items(string sql, (string, object?)[] args)
    {
        var list = new List<JsonElement>();
        using var conn = Database.Open();
        using var cmd = Command(conn, sql, args);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            using var doc = JsonDocument.Parse(r.GetString(0));
            // The root is cloned because the element is unusable once its document is disposed at
            // the end of the iteration.
            list.Add(doc.RootElement.Clone());
        }
        return list;
    }

    private static SqliteCommand Command(SqliteConnection conn, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Names get their @ prefix here, and a null value is sent as DBNull so SQLite stores NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue("@" + name, value ?? DBNull.Value);
        return cmd;
    }

    private static object? Scalar(SqliteConnection conn, string sql, params (string, object?)[] args)
    {
        using var cmd = Command(conn, sql, args);
        var value = cmd.ExecuteScalar();
        // DBNull becomes null so callers can test the result with "as string" or "is string".
        return value is DBNull ? null : value;
    }

    private static void Exec(SqliteConnection conn, string sql, params (string, object?)[] args)
    {
        using var cmd = Command(conn, sql, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// NumberStyles.Any accepts grouping, signs and currency symbols; unparsable text gives 0.
    /// </summary>
    private static double ParseMoney(string text) =>
        double.TryParse(text, NumberStyles.Any, Inv, out var v) ? v : 0;

    /// <summary>
    /// Numbers, booleans, arrays and objects come back as their JSON text; null or missing values
    /// come back as empty.
    /// </summary>
    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString())
            : "";

    /// <summary>
    /// Non-numeric, fractional or out-of-range values give 0.
    /// </summary>
    private static int Int(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
}
