/*
 * SendAsync carries every call: it copies the query, adds credentials chosen by the base URL's
 * scheme and sends any body as JSON. It then reads and parses the whole response, returning the
 * root element and the headers, or throwing on a network failure, a timeout, unparsable text or a
 * non-success status. The public methods only pick the method, path, query and payload, and
 * FetchAllPagesAsync repeats SendAsync once per page. The single HttpClient lives until Dispose.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WooDesktop.Core.Api;

/// <summary>
/// کلاینت REST ووکامرس (wp-json/wc/v3)، با consumer_key و consumer_secret در query روی https
/// و امضای OAuth 1.0a یک‌مرحله‌ای روی http تا رمز بی‌رمزنگاری فرستاده نشود.
/// هر خطا WooCommerceException با پیام خوانا است.
/// </summary>
public sealed class WooCommerceClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _consumerKey;
    private readonly string _consumerSecret;

    public WooCommerceClient(string storeUrl, string consumerKey, string consumerSecret, int timeoutSeconds = 30)
    {
        // Trimming spaces and trailing slashes leaves exactly one slash before wp-json/wc/v3/, so
        // paths passed later must not start with a slash.
        _baseUrl = storeUrl.Trim().TrimEnd('/') + "/wp-json/wc/v3/";
        _consumerKey = consumerKey;
        _consumerSecret = consumerSecret;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "WooDesktop/2.0.0");
    }

    public async Task<List<JsonElement>> FetchAllPagesAsync(string path, Dictionary<string, string>? query,
        int perPage = 100, int maxPages = 10, CancellationToken ct = default)
    {
        var all = new List<JsonElement>();
        for (var page = 1; page <= maxPages; page++)
        {
            // A fresh copy for each page leaves the caller's dictionary untouched and overwrites
            // any page or per_page it already held.
            var q = query is null ? new Dictionary<string, string>() : new Dictionary<string, string>(query);
            q["page"] = page.ToString(CultureInfo.InvariantCulture);
            q["per_page"] = perPage.ToString(CultureInfo.InvariantCulture);
            var (items, headers) = await SendAsync(HttpMethod.Get, path, q, null, ct);
            // A non-array body or an empty page ends paging, so a store that sends no total-pages
            // header still stops.
            if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0) break;
            all.AddRange(items.EnumerateArray());
            // With X-WP-TotalPages at 3, the loop stops after page 3 instead of asking for an
            // empty page 4; the defaults cap the result at 10 pages of 100, which is 1000 items.
            if (headers.TryGetValues("X-WP-TotalPages", out var values)
                && int.TryParse(values.FirstOrDefault(), out var totalPages)
                && page >= totalPages)
                break;
        }
        return all;
    }

    public Task<List<JsonElement>> ListProductVariationsAsync(int parentId, CancellationToken ct = default) =>
        FetchAllPagesAsync($"products/{parentId}/variations", null, perPage: 100, maxPages: 100, ct: ct);

    public async Task TestConnectionAsync(CancellationToken ct = default) =>
        await SendAsync(HttpMethod.Get, "products", new() { ["per_page"] = "1" }, null, ct);

    public async Task<JsonElement> CreateOrderAsync(object payload, CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Post, "orders", null, payload, ct)).Body;

    public async Task<JsonElement> UpdateOrderStatusAsync(int orderId, string status, CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Put, $"orders/{orderId}", null, new { status }, ct)).Body;

    private async Task<(JsonElement Body, System.Net.Http.Headers.HttpResponseHeaders Headers)> SendAsync(
        HttpMethod method, string path, Dictionary<string, string>? query, object? body, CancellationToken ct)
    {
        // This copy keeps credentials and OAuth fields out of the caller's dictionary.
        var q = new Dictionary<string, string>(query ?? []);
        if (_baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            q["consumer_key"] = _consumerKey;
            q["consumer_secret"] = _consumerSecret;
        }
        else
            Sign(method, _baseUrl + path, q);
        // Keys and values use the same EscapeDataString encoding as Sign, so the server rebuilds
        // the exact text that was signed.
        var url = _baseUrl + path + "?" + string.Join("&",
            q.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        using var request = new HttpRequestMessage(method, url);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        string text;
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
            text = await response.Content.ReadAsStringAsync(ct);
        }
        catch (HttpRequestException ex)
        {
            throw new WooCommerceException("اتصال به فروشگاه برقرار نشد؛ آدرس سایت و اینترنت را بررسی کنید.", null, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new WooCommerceException("فروشگاه در زمان مقرر پاسخ نداد؛ دوباره تلاش کنید.", null, ex);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            JsonElement json;
            try
            {
                using var doc = JsonDocument.Parse(text);
                // Clone keeps the element valid after the JsonDocument is disposed at the end of
                // this block.
                json = doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                // An unparsable body, such as an HTML page sent with status 502, gives a generic
                // message carrying 502; with a success status it points the user at the store
                // address instead.
                throw new WooCommerceException(response.IsSuccessStatusCode
                    ? "پاسخ فروشگاه معتبر نیست؛ آدرس سایت را بررسی کنید."
                    : $"خطای فروشگاه (HTTP {status})", status, ex);
            }
            if (!response.IsSuccessStatusCode)
            {
                // A WooCommerce error object's message string is shown as is; when it is missing
                // or blank, the HTTP status is shown.
                var message = json.ValueKind == JsonValueKind.Object
                              && json.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : null;
                throw new WooCommerceException(
                    string.IsNullOrWhiteSpace(message) ? $"خطای فروشگاه (HTTP {status})" : message, status);
            }
            return (json, response.Headers);
        }
    }

    private void Sign(HttpMethod method, string url, Dictionary<string, string> q)
    {
        q["oauth_consumer_key"] = _consumerKey;
        q["oauth_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        // A new nonce and the current timestamp make each signed request's text distinct.
        q["oauth_nonce"] = Guid.NewGuid().ToString("N");
        q["oauth_signature_method"] = "HMAC-SHA256";
        var pairs = q.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value));
        var text = method.Method + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(string.Join("&", pairs));
        // The HMAC key is the secret plus "&" because there is no token secret; the text is the
        // method, "&", the encoded URL, "&", and the encoded join of the sorted pairs, e.g.
        // GET&<url>&<"a=1&b=2" encoded once more.
        q["oauth_signature"] = Convert.ToBase64String(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(_consumerSecret + "&"), Encoding.UTF8.GetBytes(text)));
    }

    public void Dispose() => _http.Dispose();
}
