/*
 * Normalizes the manager's Iranian mobile number and, unless that number was already registered,
 * posts it with the store URL and install id from a background task, then stamps the matching
 * store's config on success.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WooDesktop.Core.Config;

namespace WooDesktop.Core.Registration;

public static class RegistrationService
{
    /// <summary>
    /// Strips non-digits and adds the leading zero, e.g. "+98 912 345 6789" becomes 989123456789,
    /// then 09123456789; anything else returns null.
    /// </summary>
    public static string? NormalizeIranMobile(string? raw)
    {
        var digits = System.Text.RegularExpressions.Regex.Replace(raw ?? "", @"\D", "");
        if (digits.StartsWith("98") && digits.Length == 12) digits = "0" + digits[2..];
        if (digits.StartsWith("9") && digits.Length == 10) digits = "0" + digits;
        return digits.Length == 11 && digits.StartsWith("09") ? digits : null;
    }

    public static void MaybeSubmit(StoreConfig store, string installId)
    {
        var phone = NormalizeIranMobile(store.ManagerPhone);
        if (phone == null || string.IsNullOrWhiteSpace(store.StoreUrl)) return;
        // Resubmits whenever the normalized phone differs from the one last registered.
        if (!string.IsNullOrWhiteSpace(store.RegistrationSubmittedAt) &&
            string.Equals(store.RegisteredPhone, phone, StringComparison.Ordinal)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var body = new StringContent(JsonSerializer.Serialize(new
                {
                    phone,
                    storeUrl = store.StoreUrl,
                    version = "2.0.0",
                    product = "WooDesktop",
                    installId
                }), Encoding.UTF8, "application/json");
                var response = await http.PostAsync("https://api.vendor.example/register.php", body);
                if (!response.IsSuccessStatusCode) return;
                ConfigService.UpsertActiveStore(s =>
                {
                    // Config is touched only after a success status, and only when the store's Id
                    // matches the one submitted.
                    if (s.Id != store.Id) return;
                    s.ManagerPhone = phone;
                    s.RegisteredPhone = phone;
                    s.RegistrationSubmittedAt = DateTime.UtcNow.ToString("o");
                });
            }
            catch { }
        });
    }
}
