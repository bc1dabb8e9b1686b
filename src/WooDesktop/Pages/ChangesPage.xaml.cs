/*
 * Shows the recent change log as a list. Reload re-initializes the database, reads change rows
 * from the shared repository and projects them into display items; the refresh button and the main
 * window's navigation both call it.
 */
using System.Windows;
using System.Windows.Controls;
using WooDesktop.Core.Util;
using WooDesktop.Ui;

namespace WooDesktop.Pages;

public partial class ChangesPage : UserControl
{
    public ChangesPage() => InitializeComponent();

    public void Reload()
    {
        try
        {
            Core.Data.Database.Init();
            // Missing or null fields become empty strings; the three known entity names get
            // localized labels and any other value passes through.
            var rows = AppServices.Repo.ListChanges(40)
                .Select(r => new
                {
                    Summary = r.GetValueOrDefault("summary")?.ToString() ?? "",
                    Details = r.GetValueOrDefault("details")?.ToString() ?? "",
                    When = Jalali.FormatDateTime(r.GetValueOrDefault("created_at")?.ToString()),
                    Entity = r.GetValueOrDefault("entity")?.ToString() switch
                    {
                        "orders" => "سفارش",
                        "products" => "محصول",
                        "customers" => "مشتری",
                        var e => e ?? "",
                    },
                })
                .ToList();
            List.ItemsSource = rows;
        }
        catch (Exception ex)
        {
            // On any failure the list is cleared and the message appears as an error toast.
            List.ItemsSource = null;
            AppToast.Error(ex.Message);
        }
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Reload();
}
