/*
 * Shows an order's receipt in a preview host and prints it on request. Both steps go through
 * PrinterService with the same optional format and printer overrides passed to the constructor.
 * Rendering waits for the window's Loaded event.
 */
using System.Text.Json;
using System.Windows;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Markup;
using WooDesktop.Core.Print;

namespace WooDesktop.Dialogs;

public partial class PrintPreviewWindow : Window
{
    private readonly JsonElement _order;
    private readonly string? _formatOverride;
    private readonly string? _printerOverride;

    public PrintPreviewWindow(JsonElement order, string? formatOverride = null, string? printerOverride = null)
    {
        _order = order;
        _formatOverride = formatOverride;
        _printerOverride = printerOverride;
        InitializeComponent();
        Loaded += (_, _) => RenderPreview();
    }

    private void RenderPreview()
    {
        var receipt = PrinterService.BuildReceipt(_order, _formatOverride);
        var pageW = PrinterService.PageWidthFor(_formatOverride);
        // Measuring at the page width with unbounded height lets the content decide the height.
        // The 120 floor keeps the arranged area from collapsing; for example, a desired height of
        // 80 becomes 120.
        receipt.Measure(new Size(pageW, double.PositiveInfinity));
        var h = Math.Max(receipt.DesiredSize.Height, 120);
        receipt.Width = pageW;
        receipt.Arrange(new Rect(0, 0, pageW, h));
        receipt.UpdateLayout();

        PreviewHost.Child = receipt;
        TitleText.Text = PrinterService.PreviewTitle(_formatOverride);
        SubText.Text = _order.TryGetProperty("id", out var id)
            ? $"سفارش #{id}"
            : "پیش‌نمایش چاپ";
    }

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        try
        {
            // The order is recorded as printed only if this call returns without throwing.
            PrinterService.PrintOrder(_order, showDialog: true, _formatOverride, _printerOverride);
            if (_order.TryGetProperty("id", out var pid) && pid.ValueKind == JsonValueKind.Number)
                PrintedOrders.MarkPrinted(pid.GetInt32());
            // Tells a caller that used ShowDialog that the receipt was sent.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            AppDialog.Error(ex.Message, "خطای پرینت", this);
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
