// Stand-in for a WooCommerce store (WordPress + WooCommerce REST API, wp-json/wc/v3) for trying
// WooDesktop and for its tests. It is no part of the program and not the real store: it serves only
// the calls that WooCommerceClient makes, from an in-memory state loaded from seed.json beside it.
//   dotnet run --project stubs/WooStub -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

StubStore.Build(args).Run();

public static class StubStore
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new StoreState(Path.Combine(AppContext.BaseDirectory, "seed.json"));

        var api = app.MapGroup("/wp-json/wc/v3").AddEndpointFilter(async (ctx, next) =>
        {
            // Like WooCommerce: key and secret in the query over https, an OAuth 1.0a signature over http.
            var r = ctx.HttpContext.Request;
            return (r.IsHttps
                    ? store.Accepts(r.Query["consumer_key"], r.Query["consumer_secret"])
                    : store.AcceptsSigned(r.Method, $"{r.Scheme}://{r.Host}{r.PathBase}{r.Path}", r.Query))
                ? await next(ctx)
                : Error(401, "woocommerce_rest_authentication_error", "کلید یا رمز مصرف‌کننده نامعتبر است.");
        });

        api.MapGet("/products", (HttpContext http) =>
            store.List(http, s => s.Products, p => Filter(http, "status", p)));
        api.MapGet("/products/{id:int}/variations", (HttpContext http, int id) =>
            store.Find(s => s.Products, id) is null
                ? Error(404, "woocommerce_rest_product_invalid_id", "شناسه محصول نامعتبر است.")
                : store.List(http, s => s.Variations, v => (int?)v["parent_id"] == id));
        api.MapGet("/customers", (HttpContext http) => store.List(http, s => s.Customers, _ => true));
        api.MapGet("/orders", (HttpContext http) =>
            store.List(http, s => s.Orders, o => http.Request.Query["status"] == "any" || Filter(http, "status", o)));
        api.MapPost("/orders", (JsonObject body) => store.CreateOrder(body));
        api.MapPut("/orders/{id:int}", (int id, JsonObject body) => store.UpdateOrder(id, body));
        return app;
    }

    private static bool Filter(HttpContext http, string field, JsonNode item)
    {
        var wanted = http.Request.Query[field].ToString();
        return wanted.Length == 0 || wanted.Split(',').Contains((string?)item[field]);
    }

    internal static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, message, data = new { status } }, statusCode: status);
}

internal sealed class StoreState
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly object _gate = new();
    private readonly string _key;
    private readonly string _secret;
    private readonly string _currency;
    private DateTime _lastStamp;

    public JsonArray Products { get; }
    public JsonArray Variations { get; }
    public JsonArray Customers { get; }
    public JsonArray Orders { get; }

    public StoreState(string seedPath)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        _key = (string)seed["consumer_key"]!;
        _secret = (string)seed["consumer_secret"]!;
        _currency = (string)seed["currency"]!;
        Products = seed["products"]!.AsArray();
        Variations = seed["variations"]!.AsArray();
        Customers = seed["customers"]!.AsArray();
        Orders = seed["orders"]!.AsArray();
        _lastStamp = new[] { Products, Variations, Customers, Orders }
            .SelectMany(a => a).Select(n => DateTime.Parse((string)n!["date_modified"]!, Inv)).Max();
    }

    public bool Accepts(string? key, string? secret) => key == _key && secret == _secret;

    public bool AcceptsSigned(string method, string url, IQueryCollection query)
    {
        // The stub checks only the key, the method and the signature and ignores oauth_timestamp
        // and oauth_nonce, whereas WooCommerce refuses a timestamp outside its allowed window and
        // a reused nonce.
        if (query["oauth_consumer_key"] != _key || query["oauth_signature_method"] != "HMAC-SHA256") return false;
        var pairs = query.Where(p => p.Key != "oauth_signature").OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value.ToString()));
        var text = method + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(string.Join("&", pairs));
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret + "&"), Encoding.UTF8.GetBytes(text));
        return Convert.ToBase64String(expected) == query["oauth_signature"];
    }

    public JsonNode? Find(Func<StoreState, JsonArray> source, int id) =>
        source(this).FirstOrDefault(n => (int?)n!["id"] == id);

    /// <summary>GET a collection: modified_after, orderby, order, page and per_page, with the X-WP-* headers.</summary>
    public IResult List(HttpContext http, Func<StoreState, JsonArray> source, Func<JsonNode, bool> filter)
    {
        var q = http.Request.Query;
        lock (_gate)
        {
            var after = q["modified_after"].ToString();
            var items = source(this).Select(n => n!)
                .Where(n => filter(n) && (after.Length == 0 || string.CompareOrdinal((string?)n["date_modified"], after) > 0));
            var key = q["orderby"].ToString() switch { "id" => "id", "modified" => "date_modified", _ => "date_created" };
            Func<JsonNode, string> sortKey = key == "id" ? n => ((int)n["id"]!).ToString("D10") : n => (string?)n[key] ?? "";
            items = q["order"] == "asc" ? items.OrderBy(sortKey, StringComparer.Ordinal) : items.OrderByDescending(sortKey, StringComparer.Ordinal);

            var all = items.ToList();
            // The stub clamps an out-of-range per_page or page, whereas WordPress rejects a
            // per_page outside 1 to 100, or a page below 1, with a 400 error.
            var perPage = Math.Clamp(int.TryParse(q["per_page"], out var pp) ? pp : 10, 1, 100);
            var page = Math.Max(1, int.TryParse(q["page"], out var pg) ? pg : 1);
            http.Response.Headers["X-WP-Total"] = all.Count.ToString(Inv);
            http.Response.Headers["X-WP-TotalPages"] = ((all.Count + perPage - 1) / perPage).ToString(Inv);
            return Results.Json(new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).Select(n => n.DeepClone()).ToArray()));
        }
    }

    public IResult CreateOrder(JsonObject body)
    {
        lock (_gate)
        {
            var lines = new JsonArray();
            decimal total = 0;
            foreach (var item in body["line_items"]?.AsArray() ?? [])
            {
                var id = (int?)item?["product_id"] ?? 0;
                var product = Find(s => s.Products, id) ?? Find(s => s.Variations, id);
                if (product is null)
                    return StubStore.Error(400, "woocommerce_rest_invalid_product_id", $"محصول #{id} وجود ندارد.");
                var quantity = (int?)item!["quantity"] ?? 1;
                var price = decimal.Parse((string)product["price"]!, Inv);
                total += price * quantity;
                lines.Add(new JsonObject
                {
                    ["id"] = lines.Count + 1,
                    ["product_id"] = (int?)product["parent_id"] is > 0 ? (int)product["parent_id"]! : id,
                    ["variation_id"] = (int?)product["parent_id"] is > 0 ? id : 0,
                    ["name"] = (string?)product["name"],
                    ["sku"] = (string?)product["sku"],
                    ["quantity"] = quantity,
                    ["price"] = price.ToString(Inv),
                    ["total"] = (price * quantity).ToString(Inv),
                });
            }
            var shipping = new JsonArray();
            foreach (var s in body["shipping_lines"]?.AsArray() ?? [])
            {
                total += decimal.Parse((string?)s?["total"] ?? "0", Inv);
                shipping.Add(s!.DeepClone());
            }

            var customerId = (int?)body["customer_id"] ?? 0;
            var status = (string?)body["status"] ?? "pending";
            var stamp = Stamp();
            var paid = (bool?)body["set_paid"] == true;
            if (paid && status == "pending") status = "processing";
            var orderId = Orders.Select(o => (int)o!["id"]!).DefaultIfEmpty(0).Max() + 1;
            var order = new JsonObject
            {
                ["id"] = orderId,
                ["number"] = orderId.ToString(Inv),
                ["status"] = status,
                ["currency"] = _currency,
                ["date_created"] = stamp,
                ["date_modified"] = stamp,
                ["date_paid"] = paid ? stamp : null,
                ["total"] = total.ToString(Inv),
                ["customer_id"] = customerId,
                ["customer_note"] = (string?)body["customer_note"] ?? "",
                ["billing"] = (customerId > 0 ? Find(s => s.Customers, customerId)?["billing"] : body["billing"])?.DeepClone()
                              ?? new JsonObject(),
                ["payment_method_title"] = (string?)body["payment_method_title"] ?? "",
                ["line_items"] = lines,
                ["shipping_lines"] = shipping,
                ["meta_data"] = body["meta_data"]?.DeepClone() ?? new JsonArray(),
            };
            Orders.Add(order);
            return Results.Json(order.DeepClone(), statusCode: 201);
        }
    }

    public IResult UpdateOrder(int id, JsonObject body)
    {
        lock (_gate)
        {
            if (Find(s => s.Orders, id) is not JsonObject order)
                return StubStore.Error(404, "woocommerce_rest_shop_order_invalid_id", "شناسه سفارش نامعتبر است.");
            var stamp = Stamp();
            // The stub applies only status from the body, whereas WooCommerce also updates any
            // other writable order field that is sent.
            if ((string?)body["status"] is { } status)
            {
                order["status"] = status;
                if (status is "processing" or "completed" && order["date_paid"] is null) order["date_paid"] = stamp;
            }
            order["date_modified"] = stamp;
            return Results.Json(order.DeepClone());
        }
    }

    /// <summary>Now in the store's local time, always later than every earlier stamp.</summary>
    private string Stamp()
    {
        var now = DateTime.Now;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        _lastStamp = now > _lastStamp ? now : _lastStamp.AddSeconds(1);
        return _lastStamp.ToString("yyyy-MM-ddTHH:mm:ss", Inv);
    }
}
