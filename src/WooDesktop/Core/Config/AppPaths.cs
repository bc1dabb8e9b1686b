using System.IO;

namespace WooDesktop.Core.Config;

/// <summary>پوشه‌های داده‌ی برنامه: تنظیمات در AppDir، و هر فروشگاه در StoresDir/&lt;id&gt;.</summary>
public static class AppPaths
{
    public static string AppDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "WooDesktop");

    public static string StoresDir => Path.Combine(AppDir, "stores");

    public static void Ensure()
    {
        Directory.CreateDirectory(AppDir);
        Directory.CreateDirectory(StoresDir);
    }
}
