namespace WooDesktop.Core.Api;

/// <summary>خطای فروشگاه با پیام قابل نمایش به کاربر و کد HTTP در صورت وجود.</summary>
public sealed class WooCommerceException(string message, int? statusCode = null, Exception? inner = null)
    : Exception(message, inner)
{
    public int? StatusCode { get; } = statusCode;
}
