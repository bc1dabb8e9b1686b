/*
 * Hosts the shell window, which has custom title-bar buttons, a sidebar whose nav entries swap the
 * visible page, a store selector, a sync status line and a short-lived toast. On load it
 * subscribes to the sync worker's events and runs them on the UI thread. After each sync it
 * reloads the visible pages and prints newly paid orders, and it also polls the status text every
 * two seconds. RefreshStoreChrome rebuilds the store selector from saved config. Choosing an entry
 * switches the active store, re-initializes the database, reloads pages and requests a sync. Until
 * a store is configured, the welcome page shows and the sidebar is collapsed.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WooDesktop.Core.Config;
using WooDesktop.Core.Print;
using WooDesktop.Core.Sync;
using WooDesktop.Pages;

namespace WooDesktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sentinel entry always appended last in the selector; OnStoreComboChanged starts adding a
    /// store when it is picked.
    /// </summary>
    private const string AddStoreLabel = "＋ افزودن فروشگاه";

    /// <summary>
    /// Polls the sync worker's status text every two seconds, in addition to the StatusChanged
    /// event.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private DispatcherTimer? _toastTimer;
    /// <summary>
    /// Maps each unique selector label to its store id; RefreshStoreChrome rebuilds it.
    /// </summary>
    private readonly Dictionary<string, string> _storeMap = [];
    /// <summary>
    /// True while RefreshStoreChrome repopulates the selector, so the selection events it causes
    /// are not taken as user choices.
    /// </summary>
    private bool _storeComboLoading;

    public MainWindow()
    {
        InitializeComponent();
        try
        {
            // A failure to load the icon is swallowed and the window still opens.
            Icon = BitmapFrame.Create(
                new Uri("pack://application:,,,/Assets/Images/app-icon.png"),
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
        }
        catch
        {
            // taskbar icon optional
        }

        StateChanged += (_, _) => UpdateMaxButton();
        // Subscriptions and the first page choice wait for Loaded; OnNavChecked and
        // OnStoreComboChanged ignore events before then.
        Loaded += (_, _) =>
        {
            UpdateMaxButton();
            PageWelcome.HaveStoreChosen += OnWelcomeHaveStore;
            RefreshStoreChrome();
            // Dispatcher.Invoke runs each sync handler on the window's dispatcher thread, which
            // WPF requires before controls can be touched.
            AppServices.Sync.StatusChanged += () => Dispatcher.Invoke(RefreshSyncStatus);
            AppServices.Sync.SyncCompleted += (entity, result) => Dispatcher.Invoke(() =>
            {
                OnSyncDone();
                // Printing happens only for order syncs that report at least one newly paid order.
                if (entity == "orders" && result.NewlyPaid.Count > 0)
                    PrinterService.PrintNewlyPaid(result.NewlyPaid);
            });
            _statusTimer.Tick += (_, _) => RefreshSyncStatus();
            _statusTimer.Start();

            if (ConfigService.IsConfigured())
            {
                HideWelcome();
                AppServices.Sync.RequestSync();
            }
            else
            {
                ShowWelcome();
            }
        };
    }

    public void ShowWelcome()
    {
        HideAll();
        PageWelcome.ResetView();
        PageWelcome.Visibility = Visibility.Visible;
        // The sidebar host is collapsed and its grid column is set to zero width, so the welcome
        // page fills the window.
        SidebarHost.Visibility = Visibility.Collapsed;
        SidebarCol.Width = new GridLength(0);
    }

    public void HideWelcome()
    {
        PageWelcome.Visibility = Visibility.Collapsed;
        SidebarHost.Visibility = Visibility.Visible;
        // Restores the sidebar column to its fixed 268-unit width.
        SidebarCol.Width = new GridLength(268);
    }

    private void OnWelcomeHaveStore()
    {
        HideWelcome();
        NavSettings.IsChecked = true;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Stops status polling before the sync worker is stopped.
        _statusTimer.Stop();
        AppServices.Shutdown();
    }

    private void OnMinimizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximizeWindow(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        UpdateMaxButton();
    }

    private void UpdateMaxButton()
    {
        var isMax = WindowState == WindowState.Maximized;
        // The style changes between the restore and maximize button looks so the button matches
        // the current state.
        MaxBtn.Style = (Style)FindResource(isMax ? "WinChromeRestoreBtn" : "WinChromeMaxBtn");
        MaxBtn.ToolTip = isMax ? "بازگردانی" : "بزرگ‌نمایی";
    }

    private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();

    internal void OnOpenWebsite(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://shop-desktop.example")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // ignore
        }
    }

    public void RefreshStoreChrome()
    {
        // Set before any control change and cleared in finally, so a failure partway through still
        // leaves selection handling on.
        _storeComboLoading = true;
        try
        {
            var cfg = ConfigService.Load();
            _storeMap.Clear();
            var labels = new List<string>();

            foreach (var s in cfg.Stores)
            {
                // The label falls back from name to store URL, then to a fixed placeholder when
                // both are blank.
                var baseLabel = string.IsNullOrWhiteSpace(s.Name) ? s.StoreUrl : s.Name;
                if (string.IsNullOrWhiteSpace(baseLabel))
                    baseLabel = "فروشگاه بدون نام";
                var label = baseLabel;
                var n = 2;
                // Duplicate labels get a counter suffix so each label maps to one id. Three stores
                // named Shop become Shop, Shop (2), and Shop (3), the third after trying both
                // taken labels.
                while (_storeMap.ContainsKey(label))
                    label = $"{baseLabel} ({n++})";
                _storeMap[label] = s.Id;
                labels.Add(label);
            }

            // With no stores, a placeholder keeps an entry ahead of the add-store sentinel.
            if (labels.Count == 0)
                labels.Add("فروشگاهی ثبت نشده");
            labels.Add(AddStoreLabel);

            StoreCombo.ItemsSource = labels;
            var active = cfg.ActiveStore;
            if (active is not null)
            {
                // If no label maps to the active id, FirstOrDefault on the dictionary yields a
                // default pair with a null Key, so the first item is selected.
                var activeLabel = _storeMap.FirstOrDefault(kv => kv.Value == active.Id).Key;
                StoreCombo.SelectedItem = activeLabel ?? labels[0];
            }
            else
            {
                StoreCombo.SelectedIndex = 0;
            }

            // The connected text and URL show only when a store is active and the config counts as
            // configured.
            if (active is null || !ConfigService.IsConfigured(cfg))
            {
                ConnText.Text = "از تنظیمات کلید API را وارد کنید";
                ConnText.Foreground = (Brush)FindResource("MutedBrush");
            }
            else
            {
                ConnText.Text = "متصل: " + active.StoreUrl;
                ConnText.Foreground = (Brush)FindResource("SuccessBrush");
                // A store becoming configured while the welcome page is up also leaves the welcome
                // page.
                if (PageWelcome.Visibility == Visibility.Visible)
                    HideWelcome();
            }
        }
        finally
        {
            _storeComboLoading = false;
        }

        RefreshSyncStatus();
    }

    private void OnStoreComboChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised during RefreshStoreChrome or before the window has
        // loaded.
        if (_storeComboLoading || !IsLoaded)
            return;
        if (StoreCombo.SelectedItem is not string label)
            return;
        // Both the sentinel and the no-stores placeholder start a new store.
        if (label == AddStoreLabel || label == "فروشگاهی ثبت نشده")
        {
            NavigateToNewStore();
            return;
        }

        if (!_storeMap.TryGetValue(label, out var id))
            return;
        // Reselecting the already active store does nothing.
        if (id == ConfigService.Load().ActiveStoreId)
            return;

        ConfigService.SetActiveStoreId(id);
        // Database.Init runs again after the active id changes, before any page reloads.
        Core.Data.Database.Init();
        // This rebuild sets the loading flag, so it does not re-enter the switch logic below.
        RefreshStoreChrome();
        ReloadActivePages();
        if (ConfigService.IsConfigured())
            AppServices.Sync.RequestSync(forceFull: false);
        ShowToast("فروشگاه فعال تغییر کرد", "#ECFDF5", "#059669", "\uE73E");
    }

    public void NavigateToNewStore()
    {
        // Adds a store and makes it active, then re-initializes the database and opens settings.
        ConfigService.AddStore(setActive: true);
        Core.Data.Database.Init();
        NavSettings.IsChecked = true;
        PageSettings.Reload();
        RefreshStoreChrome();
        ShowToast("فروشگاه جدید — اطلاعات اتصال را وارد کنید", "#EEF2FF", "#5B4FC9", "\uE710");
    }

    private void RefreshSyncStatus() => SyncText.Text = AppServices.Sync.StatusText;

    private void OnSyncDone() => ReloadActivePages();

    /// <summary>
    /// Only visible pages reload, since hidden ones reload when navigated to; the quick page
    /// refreshes through OnShow and help has no reload.
    /// </summary>
    private void ReloadActivePages()
    {
        if (PageDashboard.Visibility == Visibility.Visible) PageDashboard.Reload();
        if (PageOrders.Visibility == Visibility.Visible) PageOrders.Reload();
        if (PageCustomers.Visibility == Visibility.Visible) PageCustomers.Reload();
        if (PageChanges.Visibility == Visibility.Visible) PageChanges.Reload();
        if (PageProducts.Visibility == Visibility.Visible) PageProducts.Reload();
        if (PageSettings.Visibility == Visibility.Visible) PageSettings.Reload();
        if (PageQuick.Visibility == Visibility.Visible) PageQuick.OnShow();
    }

    private void OnNavChecked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        // Leaving the welcome page restores the sidebar before the chosen page is shown.
        if (PageWelcome.Visibility == Visibility.Visible)
            HideWelcome();
        // Collapses every page, then the branch matching the sender shows and reloads just one.
        HideAll();

        if (sender == NavDashboard) { PageDashboard.Visibility = Visibility.Visible; PageDashboard.Reload(); return; }
        if (sender == NavOrders) { PageOrders.Visibility = Visibility.Visible; PageOrders.Reload(); return; }
        if (sender == NavSettings) { PageSettings.Visibility = Visibility.Visible; PageSettings.Reload(); return; }
        if (sender == NavChanges) { PageChanges.Visibility = Visibility.Visible; PageChanges.Reload(); return; }
        if (sender == NavCustomers) { PageCustomers.Visibility = Visibility.Visible; PageCustomers.Reload(); return; }
        if (sender == NavQuick) { PageQuick.Visibility = Visibility.Visible; PageQuick.OnShow(); return; }
        if (sender == NavProducts) { PageProducts.Visibility = Visibility.Visible; PageProducts.Reload(); return; }
        if (sender == NavHelp) { PageHelp.Visibility = Visibility.Visible; return; }
    }

    private void HideAll()
    {
        PageWelcome.Visibility = Visibility.Collapsed;
        PageDashboard.Visibility = Visibility.Collapsed;
        PageOrders.Visibility = Visibility.Collapsed;
        PageSettings.Visibility = Visibility.Collapsed;
        PageChanges.Visibility = Visibility.Collapsed;
        PageCustomers.Visibility = Visibility.Collapsed;
        PageQuick.Visibility = Visibility.Collapsed;
        PageProducts.Visibility = Visibility.Collapsed;
        PageHelp.Visibility = Visibility.Collapsed;
    }

    public void ShowToast(string message, string bgHex, string fgHex, string glyph)
    {
        ToastPanel.Visibility = Visibility.Visible;
        ToastText.Text = message;
        ToastIcon.Text = glyph;
        // Hex color strings are parsed with BrushConverter, and the text and icon share one
        // foreground brush.
        ToastPanel.Background = (Brush)new BrushConverter().ConvertFromString(bgHex)!;
        var fg = (Brush)new BrushConverter().ConvertFromString(fgHex)!;
        ToastText.Foreground = fg;
        ToastIcon.Foreground = fg;

        // A fresh timer per toast gives the newest message its full 3.2 seconds, because an older
        // timer is stopped before it can hide it early.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            ToastPanel.Visibility = Visibility.Collapsed;
        };
        _toastTimer.Start();
    }
}
