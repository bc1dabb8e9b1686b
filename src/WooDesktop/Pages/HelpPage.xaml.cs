/*
 * Opens help links outside the app: buttons supply the URL through their Tag, hyperlinks through
 * the requested URI, and both go to one launcher that shows any failure as a warning.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using WooDesktop.Dialogs;

namespace WooDesktop.Pages;

/// <summary>Help page with external help links (opened in the default browser).</summary>
public partial class HelpPage : UserControl
{
    public HelpPage()
    {
        InitializeComponent();
    }

    private void OnOpenLink(object sender, RoutedEventArgs e)
    {
        // Buttons carry the target URL in their Tag.
        if (sender is not FrameworkElement el || el.Tag is not string url || string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        OpenUrl(url);
    }

    private void OnHyperlinkNavigate(object sender, RequestNavigateEventArgs e)
    {
        OpenUrl(e.Uri.AbsoluteUri);
        // Marks the event handled so nothing else acts on this navigation.
        e.Handled = true;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // Shell execution hands the URL to the system's registered handler rather than running
            // it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            AppDialog.Warning(ex.Message, "هشدار", null);
        }
    }
}
