namespace WooDesktop.Dialogs;

/// <summary>یک سطر از بلوک آدرس پنجره‌ی جزئیات سفارش.</summary>
public sealed record AddressRow(string Title, string Value);
