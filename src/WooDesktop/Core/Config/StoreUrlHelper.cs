/*
 * Turns typed site text into an absolute http or https URL, or returns an error message when it is
 * empty or invalid.
 */
namespace WooDesktop.Core.Config;

public static class StoreUrlHelper
{
    /// <summary>آدرس سایت را یکدست می‌کند: https پیش‌فرض، بدون اسلش پایانی، مسیر زیرپوشه می‌ماند.</summary>
    public static (string Url, string? Error) Normalize(string? text)
    {
        var url = (text ?? "").Trim();
        if (url.Length == 0) return ("", "آدرس سایت را وارد کنید");
        if (!url.Contains("://")) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host))
            return ("", "آدرس سایت معتبر نیست؛ مانند https://example.com");
        return (url.TrimEnd('/'), null);
    }
}
