/*
 * Start page with two views: choosing to have a store raises HaveStoreChosen for the host, while
 * choosing no store switches to a second view that Back or ResetView leaves.
 */
using System.Windows;
using System.Windows.Controls;

namespace WooDesktop.Pages;

/// <summary>صفحه‌ی آغاز، تا وقتی فروشگاهی پیکربندی نشده.</summary>
public partial class WelcomePage : UserControl
{
    public event Action? HaveStoreChosen;

    public WelcomePage() => InitializeComponent();

    public void ResetView()
    {
        ChoiceView.Visibility = Visibility.Visible;
        NoStoreView.Visibility = Visibility.Collapsed;
    }

    private void OnHaveStore(object sender, RoutedEventArgs e) => HaveStoreChosen?.Invoke();

    private void OnNoStore(object sender, RoutedEventArgs e)
    {
        ChoiceView.Visibility = Visibility.Collapsed;
        NoStoreView.Visibility = Visibility.Visible;
    }

    private void OnBack(object sender, RoutedEventArgs e) => ResetView();

    /// <summary>
    /// Forwards to MainWindow's handler; nothing happens when the page is hosted in another window.
    /// </summary>
    private void OnOpenWebsite(object sender, RoutedEventArgs e) =>
        (Window.GetWindow(this) as MainWindow)?.OnOpenWebsite(sender, e);
}
