/*
 * Offers success, error and info toasts with fixed color pairs and icons, and hands each one to
 * the main window's ShowToast on the UI thread.
 */
using System.Linq;
using System.Windows;

namespace WooDesktop.Ui;

public static class AppToast
{
    public static void Success(string message) => Show(message, "#ECFDF5", "#059669", "\uE73E");

    public static void Error(string message) => Show(message, "#FEF2F2", "#DC2626", "\uE783");

    public static void Info(string message) => Show(message, "#EEF2FF", "#4F46E5", "\uE946");

    private static void Show(string message, string bg, string fg, string glyph)
    {
        var app = System.Windows.Application.Current;
        // Off the UI thread the call re-runs itself through Dispatcher.Invoke; with no current
        // Application, app is null and nothing is shown.
        if (app?.Dispatcher.CheckAccess() != true)
        {
            app?.Dispatcher.Invoke(() => Show(message, bg, fg, glyph));
            return;
        }

        // Prefers an open MainWindow; if none is found, the toast is dropped.
        var main = app.Windows.OfType<MainWindow>().FirstOrDefault()
                   ?? app.MainWindow as MainWindow;
        main?.ShowToast(message, bg, fg, glyph);
    }
}
