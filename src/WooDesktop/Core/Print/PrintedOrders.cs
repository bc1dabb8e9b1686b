using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WooDesktop.Core.Config;

namespace WooDesktop.Core.Print;

/// <summary>
/// ذخیره‌ی محلی سفارش‌هایی که قبلاً به چاپگر ارسال شده‌اند
/// (در فایل جدا در پوشهٔ فروشگاه فعال).
/// </summary>
public static class PrintedOrders
{
    // فایل جدا، در پوشهٔ همان فروشگاهی که در حال حاضر فعال است
    private static string PathForStore()
    {
        // Read on every call, so switching stores switches files; with no active store the app
        // folder is used.
        var id = ConfigService.Load().ActiveStoreId;
        var dir = string.IsNullOrEmpty(id)
            ? AppPaths.AppDir
            : Path.Combine(AppPaths.StoresDir, id);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "printed_orders.json");
    }

    public static bool WasPrinted(int orderId) => Load().Contains(orderId);

    public static void MarkPrinted(int orderId)
    {
        var set = Load();
        // The file is rewritten only when the id is new.
        if (set.Add(orderId))
            File.WriteAllText(PathForStore(), JsonSerializer.Serialize(set.ToList()));
    }

    /// برای دستهٔ سفارش — یک بار نوشتن فایل
    public static void MarkPrintedMany(IEnumerable<int> orderIds)
    {
        var set = Load();
        var changed = false;
        foreach (var id in orderIds)
            if (set.Add(id)) changed = true;
        if (changed)
            File.WriteAllText(PathForStore(), JsonSerializer.Serialize(set.ToList()));
    }

    private static HashSet<int> Load()
    {
        // A missing or unreadable file counts as nothing printed; the next mark then rewrites it
        // with only that set.
        try
        {
            if (!File.Exists(PathForStore())) return new HashSet<int>();
            var list = JsonSerializer.Deserialize<List<int>>(File.ReadAllText(PathForStore()));
            return list?.ToHashSet() ?? new HashSet<int>();
        }
        catch { return new HashSet<int>(); }
    }
}
