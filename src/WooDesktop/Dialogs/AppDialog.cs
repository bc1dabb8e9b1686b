/*
 * Wraps MessageBox so every dialog reads right-to-left with right-aligned text. The public helpers
 * differ only in their buttons and icon, and Confirm returns true only for Yes.
 */
using System.Windows;

namespace WooDesktop.Dialogs;

/// <summary>پیام‌های راست‌به‌چپ برنامه.</summary>
public static class AppDialog
{
    public static void Warning(string message, string title, Window? owner = null) =>
        Show(message, title, owner, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void Error(string message, string title, Window? owner = null) =>
        Show(message, title, owner, MessageBoxButton.OK, MessageBoxImage.Error);

    public static void Success(string message, string title, Window? owner = null) =>
        Show(message, title, owner, MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Confirm(string message, string title, Window? owner = null) =>
        Show(message, title, owner, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private static MessageBoxResult Show(string message, string title, Window? owner,
        MessageBoxButton buttons, MessageBoxImage icon)
    {
        const MessageBoxOptions rtl = MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;
        // Without an owner the box is not tied to any window; with one, the box belongs to that
        // window.
        return owner is null
            ? MessageBox.Show(message, title, buttons, icon, MessageBoxResult.None, rtl)
            : MessageBox.Show(owner, message, title, buttons, icon, MessageBoxResult.None, rtl);
    }
}
