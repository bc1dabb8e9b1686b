/*
 * Reads WooCommerce order JSON. It detects quick orders from the customer note or a meta_data
 * flag, turns a billing object into titled rows for an Iranian address block, and lists the status
 * slugs with their Persian labels. FormatIranAddress builds its rows through Add and Str, so a
 * missing or non-string field just drops its row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WooDesktop.Core.Orders;

/// <summary>وضعیت‌های استاندارد ووکامرس + برچسب فارسی</summary>
public static class OrderHelpers
{
    // متن یادداشت/متای مشخصهٔ سفارش‌های ثبت‌شده از افزونهٔ سفارش سریع.
    public const string QuickOrderNote =
        "\u062b\u0628\u062a\u200c\u0634\u062f\u0647 \u0627\u0632 \u0633\u0641\u0627\u0631\u0634 \u0633\u0631\u06cc\u0639 \u0648\u0648\u06a9\u0627\u0645\u0631\u0633";
    public const string QuickOrderMetaKey = "_woopc_quick_order";

    /// چنین سفارشی از سفارش سریع ثبت شده؟ دو نشانه — متن یادداشت مشتری
    /// یا متای '_woopc_quick_order' = 1.
    public static bool IsQuickOrder(JsonElement order)
    {
        // The match is an ordinal substring test, so the marker text counts anywhere inside a
        // longer note.
        if (order.TryGetProperty("customer_note", out var n)
            && (n.GetString() ?? "").Contains(QuickOrderNote, StringComparison.Ordinal))
            return true;

        if (!order.TryGetProperty("meta_data", out var meta)
            || meta.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var m in meta.EnumerateArray())
        {
            // Entries that are not objects are skipped rather than ending the scan.
            if (m.ValueKind != JsonValueKind.Object) continue;
            var key = m.TryGetProperty("key", out var k) ? k.GetString() : "";
            // ToString lets the value be a number 1, a string "1", "true" or "yes", or a JSON true
            // (rendered "True").
            var val = m.TryGetProperty("value", out var v) ? v.ToString() : "";
            if (key == QuickOrderMetaKey && (val == "1" || val == "true" || val == "True" || val == "yes"))
                return true;
        }
        return false;
    }

    // بلوک آدرس ایرانی
    public static List<(string Title, string Value)> FormatIranAddress(JsonElement? billing)
    {
        var rows = new List<(string, string)>();
        // A null or non-object billing value gives an empty list, not an error.
        if (billing is not { ValueKind: JsonValueKind.Object } b) return rows;
        // Trim drops the stray space when one name part is empty, so a lone last name gives no
        // leading blank.
        var name = (Str(b, "first_name") + " " + Str(b, "last_name")).Trim();
        if (!string.IsNullOrEmpty(name)) rows.Add(("نام", name));
        Add(rows, b, "company", "شرکت");
        Add(rows, b, "state", "استان");
        Add(rows, b, "city", "شهر");
        // Empty address lines are filtered out first, so a lone address_2 appears without a
        // leading separator.
        var addr = string.Join("، ", new[] { Str(b, "address_1"), Str(b, "address_2") }
            .Where(x => !string.IsNullOrEmpty(x)));
        if (!string.IsNullOrEmpty(addr)) rows.Add(("آدرس", addr));
        Add(rows, b, "postcode", "کد پستی");
        Add(rows, b, "phone", "تلفن");
        Add(rows, b, "email", "ایمیل");
        return rows;
    }

    private static void Add(List<(string, string)> rows, JsonElement b, string key, string title)
    {
        var v = Str(b, key);
        if (!string.IsNullOrEmpty(v)) rows.Add((title, v));
    }

    /// <summary>
    /// Any absent, null or non-string property reads as "".
    /// </summary>
    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    public static readonly (string Slug, string Label)[] Statuses =
    [
        ("pending",    "در انتظار پرداخت"),
        ("processing", "در حال پردازش"),
        ("on-hold",    "معلق"),
        ("completed",  "تکمیل شده"),
        ("cancelled",  "لغو شده"),
        ("refunded",   "بازپرداخت شده"),
        ("failed",     "ناموفق")
    ];
}
