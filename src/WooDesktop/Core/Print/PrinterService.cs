/*
 * Turns an order JSON element into a detached WPF visual and prints it, either as an 80 mm thermal
 * receipt or as an A4/A5 invoice. Every public entry point resolves the format key the same way:
 * an explicit override first, then the active store's PrintFormat, then thermal80. The builders
 * also re-read store name, URL and seller address through ConfigService.Load on each call.
 * PrintOrder runs on the UI dispatcher, builds the visual, measures and arranges it at the page
 * width, picks the queue, optionally shows the Print dialog, and only then sizes the PrintTicket.
 * That order matters because the thermal page height is read from the arranged ActualHeight.
 * PrintNewlyPaid drives PrintOrder for auto-printing and records each printed id through
 * PrintedOrders so later calls skip it.
 */
using System.Globalization;
using System.Text;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using WooDesktop.Core.Config;
using WooDesktop.Core.Data;
using WooDesktop.Core.Util;
using WooDesktop.Dialogs;

namespace WooDesktop.Core.Print;

/// <summary>
/// Receipt printing: one XAML visual per order, with three layouts —
///   thermal80 → ~80 mm roll receipt with a bold table grid (default)
///   a4        → A4 portrait invoice
///   a5        → A5 portrait invoice
///
/// Text uses the app's Iran Sans XFaNum family and every number is rendered with
/// Arabic-Indic digits (Fa) for Persian receipts. The Windows Print dialog is
/// skipped when the store has AutoPrintPaidOrders enabled.
///
/// Printing prepares the visual (Measure→Arrange→UpdateLayout) and sizes the
/// thermal PrintTicket to the content height, so tall receipts are not chopped
/// at a fixed paper height.
/// </summary>
public static class PrinterService
{
    // ---------------------------------------------------------------- layout consts
    /// <summary>Printable width for a 80 mm POS roll in DIPs.</summary>
    public const double ThermalWidthDip = 302;
    /// <summary>
    /// Worked number: 210 mm / 25.4 × 96 ≈ 793.7, rounded to 794 DIPs.
    /// </summary>
    public const double A4WidthDip = 794;    // A4 @ 96 DPI
    /// <summary>
    /// Worked number: 148 mm / 25.4 × 96 ≈ 559.4, rounded to 559, which stays under the 560
    /// threshold BuildOffice uses to pick A5 sizing.
    /// </summary>
    public const double A5WidthDip = 559;    // A5 @ 96 DPI

    /// <summary>
    /// Under a RightToLeft FlowDirection WPF mirrors layout, so Left here lands text on the
    /// physical right edge, the reading start for Persian; the builders use TextAlignment.Left in
    /// that sense throughout.
    /// </summary>
    private const TextAlignment StartAlign =
        TextAlignment.Left;

    // --- printer enumeration ----------------------------------------------

    /// <summary>Sorted list of locally installed printer queue names.</summary>
    public static List<string> ListPrinters()
    {
        // Any exception while talking to the print spooler yields an empty list instead of
        // propagating, so callers can bind the result directly.
        try
        {
            using var server = new LocalPrintServer();
            // Local queues plus per-user network connections; the two sets can name the same
            // queue, which is why Distinct follows.
            using var queues = server.GetPrintQueues(new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections
                });
            // Duplicates are removed before sorting with the default string comparer, so each
            // queue name appears once in ascending order.
            return queues
                .Select(q => q.Name)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>Name of the Windows default printer, or empty string if none.</summary>
    public static string DefaultPrinter()
    {
        // A missing default queue (null) and any spooler exception both collapse to an empty
        // string, the same value PrintOrder treats as "use the dialog's printer".
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.DefaultPrintQueue;
            // Both the server and the queue are disposed when the method returns; only the name
            // string escapes.
            return queue?.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    // --- public API ---------------------------------------------------------

    /// <summary>Build the receipt element for the given order and format key.</summary>
    public static FrameworkElement BuildReceipt(JsonElement order, string? formatOverride = null)
    {
        // Any key other than a4 or a5, including an empty override, falls through to the thermal
        // layout; for example an override of " A4 " resolves to "a4" and builds the 794-DIP
        // invoice.
        return ResolveFormat(formatOverride) switch
        {
            "a4" => BuildOffice(order, A4WidthDip),
            "a5" => BuildOffice(order, A5WidthDip),
            _ => BuildThermal(order),
        };
    }

    /// <summary>True when the chosen format is the narrow thermal roll.</summary>
    public static bool IsThermal(string? formatOverride = null) =>
        ResolveFormat(formatOverride) is not ("a4" or "a5");

    /// <summary>Page width (DIPs) for the chosen format.</summary>
    public static double PageWidthFor(string? formatOverride = null) =>
        ResolveFormat(formatOverride) switch
        {
            "a4" => A4WidthDip,
            "a5" => A5WidthDip,
            _ => ThermalWidthDip,
        };

    /// <summary>
    /// Persian window title for the preview, chosen with the same three-way split as BuildReceipt
    /// so title and layout always agree.
    /// </summary>
    public static string PreviewTitle(string? formatOverride = null) =>
        ResolveFormat(formatOverride) switch
        {
            "a4" => "پیش‌نمایش فاکتور A4",
            "a5" => "پیش‌نمایش فاکتور A5",
            _ => "پیش‌نمایش رسید حرارتی",
        };

    /// <summary>
    /// Shared by every format-dependent method, so all of them see the same normalized key for the
    /// same inputs.
    /// </summary>
    private static string ResolveFormat(string? formatOverride)
    {
        var cfg = ConfigService.Load();
        var store = cfg.ActiveStore;
        // Precedence is override, then store setting, then thermal80; only null falls through, so
        // an empty override stays "" and later selects thermal. Re-resolving an already resolved
        // key, as PrintOrder does, returns it unchanged.
        return (formatOverride ?? store?.PrintFormat ?? "thermal80").Trim().ToLowerInvariant();
    }

    /// <param name="printerOverride">Receipt printer queue name; empty = Windows default.</param>
    public static void PrintOrder(JsonElement order, bool showDialog = false, string? formatOverride = null, string? printerOverride = null)
    {
        // Everything, including element creation and PrintDialog, runs inside RunOnUi because the
        // WPF objects must belong to the dispatcher thread.
        RunOnUi(() =>
        {
            var cfg = ConfigService.Load();
            var store = cfg.ActiveStore;
            var format = ResolveFormat(formatOverride);
            // An explicit printer override wins over the store setting even when it is an empty
            // string, in which case no queue is forced.
            var printerName = printerOverride ?? store?.PrintPrinterName ?? "";

            // Width and layout use the already resolved format so the builder and the page width
            // cannot disagree.
            double width = PageWidthFor(format);
            var receipt = BuildReceipt(order, format);
            // PrepareVisual must run before ApplyPrintTicket, which reads ActualHeight to size the
            // thermal page; without layout that height would be zero and the page would fall back
            // to the 400-DIP minimum.
            PrepareVisual(receipt, width);

            // A fresh dialog per job starts on the Windows default queue unless the block below
            // replaces it.
            var pd = new PrintDialog();
            // Route the job to the selected printer queue (skip sentinel default).
            if (!string.IsNullOrWhiteSpace(printerName)
                && !printerName.Contains("پیش‌فرض", StringComparison.Ordinal))
            {
                try
                {
                    // An unknown or unreachable queue name throws here; the catch leaves pd on its
                    // default queue so the job still prints somewhere.
                    pd.PrintQueue = new LocalPrintServer().GetPrintQueue(printerName);
                }
                catch
                {
                    // Fall back to the printer shown in the dialog.
                }
            }

            // With showDialog false the job goes straight to the selected queue, which is how
            // unattended auto-printing avoids user interaction.
            if (showDialog)
            {
                // Cancelling or closing the dialog abandons the job silently; nothing is printed
                // and no exception reaches the caller.
                if (pd.ShowDialog() != true)
                    return;
            }

            // Applied after the dialog so the page size and orientation are set on the ticket of
            // whichever printer the user ended up choosing.
            ApplyPrintTicket(pd, receipt, format);
            // Spooler job label; the id's raw JSON text is used when present, otherwise "?", so an
            // order without an id still prints.
            var label = $"WooDesktop #{(order.TryGetProperty("id", out var idEl) ? (object)idEl : "?")}";
            pd.PrintVisual(receipt, label);
        });
    }

    /// <summary>Print any paid order whose ID hasn't been printed yet.</summary>
    public static void PrintNewlyPaid(IEnumerable<JsonElement> orders)
    {
        // The auto-print switch is checked once per call, before any order is examined.
        var cfg = ConfigService.Load();
        var store = cfg.ActiveStore;
        // A missing active store and a false flag both end the call without printing.
        if (store?.AutoPrintPaidOrders != true)
            return;

        // Status is not checked in this loop, so every order passed in with a positive, not yet
        // printed id is printed.
        foreach (var o in orders)
        {
            // The id must be a JSON number; a missing id or one of another kind becomes 0 and is
            // skipped by the next check.
            int id = o.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
                ? idEl.GetInt32() : 0;
            // PrintedOrders is the dedup store: an id already recorded is skipped, which keeps
            // repeated polling from reprinting the same order.
            if (id <= 0 || PrintedOrders.WasPrinted(id))
                continue;

            try
            {
                // PrintOrder dispatches synchronously, so an exception thrown while building or
                // printing arrives here and skips MarkPrinted; that order is retried on the next
                // call.
                PrintOrder(o, showDialog: false);
                // Recorded only after PrintOrder returns normally, so a failed job is not
                // remembered as printed.
                PrintedOrders.MarkPrinted(id);
            }
            catch
            {
                // Don't mark as printed if the print itself threw.
            }
        }
    }

    /// <summary>Open the print-preview window.</summary>
    public static void ShowPreview(JsonElement order, Window? owner = null,
        string? formatOverride = null, string? printerOverride = null)
    {
        // The preview window is a WPF window too, so it must be created and shown on the
        // dispatcher thread.
        RunOnUi(() =>
        {
            // Format and printer overrides pass through unchanged, so the window resolves them
            // with the same precedence as PrintOrder.
            var win = new PrintPreviewWindow(order, formatOverride, printerOverride);
            if (owner is not null) win.Owner = owner;
            // Modal: the calling thread waits here until the preview closes.
            win.ShowDialog();
        });
    }

    // --- internals -----------------------------------------------------------

    private static void RunOnUi(Action action)
    {
        // Without a WPF Application (for example when hosted elsewhere) the action runs inline on
        // the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        // Already on the UI thread, calling Invoke is unnecessary, so the action runs directly.
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            // Background callers (order polling) are not on the UI thread, while the
            // receipt builders create WPF elements and brushes.
            dispatcher.Invoke(action, System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// Measure then Arrange a standalone visual tree so it has real height before
    /// the print queue reads it. Without this, PrintVisual on a non-visual-tree
    /// element produces mostly blank pages.
    /// </summary>
    private static void PrepareVisual(FrameworkElement visual, double width)
    {
        // Infinite available height lets the stacked content report its natural height at the
        // fixed page width.
        visual.Measure(new Size(width, double.PositiveInfinity));
        // Floor of 120 DIPs: a measured height of 85 is arranged at 120, while 900 stays 900.
        double height = Math.Max(visual.DesiredSize.Height, 120d);
        // Arranging at the measured height sets ActualHeight, which ApplyPrintTicket reads for the
        // thermal page length.
        visual.Arrange(new Rect(0, 0, width, height));
        // Forces any pending layout work to finish now, since this tree is never attached to a
        // window that would run it.
        visual.UpdateLayout();
    }

    /// <summary>
    /// Sets portrait orientation and the page size: ISO A4/A5 for invoices, and for
    /// the thermal roll a custom size of the roll width by the content height.
    /// </summary>
    private static void ApplyPrintTicket(PrintDialog pd, FrameworkElement visual, string format)
    {
        try
        {
            // Starts from the dialog's ticket so printer-specific settings already on it are kept
            // and only orientation and size change.
            var ticket = pd.PrintTicket ?? new PrintTicket();
            ticket.PageOrientation = PageOrientation.Portrait;

            if (format == "a4")
            {
                // A4 and A5 use named ISO sizes; only the thermal roll gets a computed size.
                ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            }
            else if (format == "a5")
            {
                ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA5);
            }
            else
            {
                // Concrete roll size: fixed width, height follows the content.
                double height = Math.Max(visual.ActualHeight + 24, 400);
                // Height is ActualHeight plus 24 DIPs of slack, floored at 400; content 700 high
                // gives a 724-unit page, content 300 high gives 400. PageMediaSize units are 1/96
                // inch, the same as DIPs, so the width matches the visual.
                ticket.PageMediaSize = new PageMediaSize(ThermalWidthDip, height);
            }

            // The modified ticket must be assigned back so PrintVisual uses it.
            pd.PrintTicket = ticket;
        }
        catch
        {
            // driver may reject the ticket; the raw visual still prints
        }
    }

    // --- thermal 80 mm receipt (default) ------------------------------------

    private static FrameworkElement BuildThermal(JsonElement order)
    {
        // RTL Persian receipt. Every number is rendered with Arabic-Indic digits (Fa).
        // Content is constrained to ThermalWidthDip, then a detached Measure+Arrange
        // pass gives us the true height; background is white.

        string storeName = StoreDisplayName();
        // Currency code from the order drives both the unit label and the formatting of the final
        // total.
        string currency = Prop(order, "currency");
        string unit = CacheRepository.CurrencyLabel(currency);

        // The stack holds every row in top-to-bottom order; its inherited RTL direction makes
        // column 0 of each grid the physical rightmost column.
        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };

        // A fixed Width keeps Measure from widening the receipt beyond the roll; the font and RTL
        // direction set here are inherited by every child.
        var root = new ContentControl
        {
            Width = ThermalWidthDip,
            Background = Brushes.White,
            FontFamily = FaFont,
            FlowDirection = FlowDirection.RightToLeft
        };

        // White padded wrapper around the content.
        var outer = new System.Windows.Controls.Border
        {
            Background = Brushes.White,
            Padding = new Thickness(10, 12, 10, 12),
            SnapsToDevicePixels = true,
        };
        // Nesting is root, then padded border, then stack; with 10 DIPs of padding each side the
        // rows get 302 − 20 = 282 DIPs of width.
        outer.Child = stack;
        root.Content = outer;

        // Centered header.
        stack.Children.Add(CenteredText(storeName, 13, FontWeights.Bold, Ink));
        // Muted, smaller subtitle under the store name.
        stack.Children.Add(CenteredText("رسید فروش", 10, FontWeights.SemiBold, Muted));

        // Spacers are empty fixed-height borders, used instead of margins to keep the vertical
        // rhythm explicit in the stack.
        stack.Children.Add(Spacer(6));

        // Order meta rows.
        stack.Children.Add(MetaLine($"شماره سفارش: {Fa(Prop(order, "id"))}"));
        // The raw date string is formatted by Jalali first, then its ASCII digits are mapped to
        // Persian digits.
        stack.Children.Add(MetaLine($"تاریخ: {Fa(Jalali.FormatDateTime(Prop(order, "date_created")))}"));
        // CustomerName falls back to a dash, so this row is always present.
        stack.Children.Add(MetaLine($"مشتری: {CustomerName(order)}"));

        // The phone row is optional: it is added only when billing has a non-blank phone.
        var cphone = BillingPhone(order);
        if (!string.IsNullOrWhiteSpace(cphone))
            stack.Children.Add(MetaLine($"تلفن: {Fa(cphone)}"));

        // Seller address is read from the active store config, not from the order, and shown only
        // when non-blank after trimming.
        var storeAddr = ConfigService.Load().ActiveStore?.SellerAddress?.Trim();
        if (!string.IsNullOrWhiteSpace(storeAddr))
            stack.Children.Add(MetaLine($"آدرس فروشگاه: {storeAddr}"));

        // Spacer, 1.5-DIP rule, spacer: this separates the header block from the items table.
        stack.Children.Add(Spacer(6));
        stack.Children.Add(HRule());
        stack.Children.Add(Spacer(4));

        // Table grid header.
        stack.Children.Add(ThermalHeaderRow(unit));

        // A missing or non-array line_items leaves the table with just its header row.
        if (order.TryGetProperty("line_items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                // One bordered row per item, in the order the JSON array lists them.
                stack.Children.Add(ThermalItemRow(item));
            }
        }

        stack.Children.Add(Spacer(8));

        // The final total's text comes entirely from CacheRepository.FormatMoney with the order's
        // currency; it is not run through Fa here.
        stack.Children.Add(new TextBlock
        {
            Text = $"مبلغ نهایی قابل پرداخت: {CacheRepository.FormatMoney(Prop(order, "total"), currency, true)}",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            TextAlignment = TextAlignment.Left,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FlowDirection = FlowDirection.RightToLeft,
        });

        // Repeats the currency label as a footer line, since the item table header shows only
        // column names.
        stack.Children.Add(CenteredText("واحد مبالغ: " + unit, 9, FontWeights.Normal, Muted));

        // Thank-you marker.
        stack.Children.Add(CenteredText("سپاس از خرید شما", 9, FontWeights.Normal, Muted));

        // Returned unmeasured; PrepareVisual gives it a real size before printing or preview.
        return root;
    }

    /// <summary>
    /// The unit argument is not placed in any cell; only the four column captions appear.
    /// </summary>
    private static UIElement ThermalHeaderRow(string unit)
    {
        var grid = ThermalCols(); // Item | Qty | Unit | Total (RTL → physical rightmost = Item)
        grid.Children.Add(CellLabel("عنوان", 0, bold: true));
        grid.Children.Add(CellLabel("تعداد", 1, bold: true));
        grid.Children.Add(CellLabel("واحد", 2, bold: true));
        grid.Children.Add(CellLabel("کل", 3, bold: true));

        // Full 1-DIP Ink border on all four sides; item rows below omit their top edge so
        // adjoining lines stay single.
        var border = new System.Windows.Controls.Border
        {
            BorderBrush = Ink,
            BorderThickness = new Thickness(1),
            Background = HeaderBg,
            Padding = new Thickness(0, 3, 0, 3)
        };
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Name wraps in the star column, so a long name makes the whole row taller while the numeric
    /// cells stay vertically centered.
    /// </summary>
    private static UIElement ThermalItemRow(JsonElement item)
    {
        var grid = ThermalCols();
        grid.Children.Add(InCol(
            new TextBlock
            {
                Text = Prop(item, "name"),
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(3, 3, 3, 3)
            }, 0));
        // Quantity keeps its raw text and only has digits mapped; price and total go through
        // FaMoney for grouping.
        grid.Children.Add(CellLabel(Fa(Prop(item, "quantity")), 1));
        grid.Children.Add(CellLabel(FaMoney(Prop(item, "price")), 2));
        grid.Children.Add(CellLabel(FaMoney(Prop(item, "total")), 3));

        // Top thickness is 0 because the row above already draws that line; drawing both would
        // double it.
        var border = new System.Windows.Controls.Border
        {
            BorderBrush = Border,
            BorderThickness = new Thickness(1, 0, 1, 1)
        };
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Columns for the thermal table:
    ///   name  (col 0, *) = 1.4 star → takes the remaining width and can wrap
    ///   qty   (col 1)    = 42 DIP
    ///   unit  (col 2)    = 62 DIP
    ///   total (col 3)    = 62 DIP
    /// </summary>
    private static Grid ThermalCols()
    {
        // RTL direction makes column 0 (name) the physical rightmost, with the numeric columns
        // running leftwards.
        var g = new Grid { FlowDirection = FlowDirection.RightToLeft };
        // Fixed columns take 42 + 62 + 62 = 166 DIPs; inside the 282-DIP content width the lone
        // star column gets the remaining 116, and the 1.4 factor has no effect because no other
        // star column shares the space.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        return g;
    }

    // --- A4 / A5 portrait invoice -------------------------------------------

    private static FrameworkElement BuildOffice(JsonElement order, double pageWidth)
    {
        // Config is loaded again here and again inside StoreDisplayName and SellerLines; each call
        // reads the current active store.
        var store = ConfigService.Load().ActiveStore;
        string storeName = StoreDisplayName();
        string storeUrl = store?.StoreUrl ?? "";
        string currency = Prop(order, "currency");
        string unit = CacheRepository.CurrencyLabel(currency);

        // Narrower pages (A5) use a tighter margin so content still breathes.
        double margin = pageWidth <= 560 ? 18 : 28;
        // The 560 threshold separates A5 (559) from A4 (794): A5 gets margin 18 with font sizes
        // 14/11/9.5, A4 gets margin 28 with 16/13/10.5.
        double titleSize = pageWidth <= 560 ? 14 : 16;
        double brandSize = pageWidth <= 560 ? 11 : 13;
        double bodySize = pageWidth <= 560 ? 9.5 : 10.5;

        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };

        var root = new ContentControl
        {
            Width = pageWidth,
            Background = Brushes.White,
            FontFamily = FaFont,
            FlowDirection = FlowDirection.RightToLeft
        };
        // Top padding is 0.78 of the side margin, for example 28 × 0.78 = 21.84 on A4 and 18 ×
        // 0.78 = 14.04 on A5.
        var outer = new System.Windows.Controls.Border
        {
            Background = Brushes.White,
            Padding = new Thickness(margin, margin * 0.78, margin, margin),
            SnapsToDevicePixels = true,
        };
        outer.Child = stack;
        root.Content = outer;

        // Woo accent bar.
        stack.Children.Add(new System.Windows.Controls.Border
        {
            Height = 4,
            Background = Accent,
            Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(2)
        });

        // Header row: store name (right) + document title (center) + order meta (left).
        var header = new Grid();
        // Three equal thirds; the grid inherits RightToLeft from the stack, so column 0 is
        // physical right and column 2 physical left.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Store name in the accent color sits in column 0, the physical right third.
        header.Children.Add(InCol(new TextBlock
        {
            Text = storeName,
            FontSize = brandSize,
            FontWeight = FontWeights.Bold,
            Foreground = Accent,
            TextAlignment = TextAlignment.Left,
            TextWrapping = TextWrapping.Wrap,
        }, 0));

        // Title is centered within the middle third regardless of flow direction.
        header.Children.Add(InCol(new TextBlock
        {
            Text = "فاکتور",
            FontSize = titleSize,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            TextAlignment = TextAlignment.Center,
        }, 1));

        // HorizontalAlignment is mirrored under the inherited RTL flow like text alignment, so
        // Left is the start edge of its column.
        var meta = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        meta.Children.Add(new TextBlock
        {
            Text = $"شماره: {Fa(Prop(order, "id"))}",
            FontSize = bodySize,
            Foreground = Ink,
            TextAlignment = TextAlignment.Left,
            FlowDirection = FlowDirection.RightToLeft
        });
        // Date line is half a point smaller and muted so the order number stands out above it.
        meta.Children.Add(new TextBlock
        {
            Text = $"تاریخ: {Fa(Jalali.FormatDateTime(Prop(order, "date_created")))}",
            FontSize = bodySize - 0.5,
            Foreground = Muted,
            TextAlignment = TextAlignment.Left,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Thickness(0, 2, 0, 0),
        });
        // Same effect as InCol; the column is set before adding the panel to the grid.
        Grid.SetColumn(meta, 2);
        header.Children.Add(meta);

        stack.Children.Add(header);
        stack.Children.Add(Spacer(10));

        // Buyer / Seller side-by-side info boxes.
        var party = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        party.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        party.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        party.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Seller box goes in column 0 (physical right), buyer box in column 2.
        party.Children.Add(InCol(
            InfoBox("فروشنده", SellerLines(storeName, storeUrl), bodySize), 0));
        party.Children.Add(InCol(
            InfoBox("خریدار", BuyerLines(order), bodySize), 2));

        stack.Children.Add(party);

        // Items table.
        stack.Children.Add(BuildA4ItemsTable(order, unit, bodySize));

        // Payment method + totals summary box (Persian RTL).
        var pay = Prop(order, "payment_method_title");
        // Fallback chain: display title, then the raw payment method id, then a dash when both are
        // blank.
        if (string.IsNullOrWhiteSpace(pay)) pay = Prop(order, "payment_method");
        if (string.IsNullOrWhiteSpace(pay)) pay = "—";

        // This box ends with a 1-DIP bottom edge that the total bar below reuses as its top line.
        stack.Children.Add(new System.Windows.Controls.Border
        {
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 8, 0, 0),
            Child = new TextBlock
            {
                Text = $"روش پرداخت: {pay}",
                FontSize = bodySize,
                TextAlignment = TextAlignment.Left,
            }
        });

        // Total bar.
        var totalGrid = new Grid();
        // Two equal halves: caption in column 0, amount in column 1.
        totalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        totalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Top thickness 0 joins this bar to the payment box above so only one line separates them.
        var totalBorder = new System.Windows.Controls.Border
        {
            Background = HeaderBg,
            BorderBrush = Border,
            BorderThickness = new Thickness(1, 0, 1, 1),
            Padding = new Thickness(8, 8, 8, 8),
            Child = totalGrid,
        };

        totalGrid.Children.Add(InCol(new TextBlock
        {
            Text = "مجموع مبلغ نهایی",
            FontSize = bodySize + 1,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        }, 0));

        // Total text comes from FormatMoney; it is centered in its half and one and a half points
        // larger than body text.
        totalGrid.Children.Add(InCol(new TextBlock
        {
            Text = CacheRepository.FormatMoney(Prop(order, "total"), currency, true),
            FontSize = bodySize + 1.5,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
        }, 1));

        stack.Children.Add(totalBorder);

        // The note block appears only when customer_note exists and is non-empty after trimming.
        if (order.TryGetProperty("customer_note", out var noteEl))
        {
            var note = noteEl.GetString()?.Trim();
            if (!string.IsNullOrEmpty(note))
            {
                stack.Children.Add(Spacer(8));
                // Caption and note text are separate TextBlocks so only the note wraps and is
                // muted.
                stack.Children.Add(new TextBlock { Text = "یادداشت مشتری:", FontSize = bodySize, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Left });
                stack.Children.Add(new TextBlock { Text = note, FontSize = bodySize, Foreground = Muted, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            }
        }

        // Footer.
        stack.Children.Add(Spacer(10));
        // Footer is always the last element, after the optional note.
        stack.Children.Add(CenteredText("چاپ‌شده با نرم‌افزار WooDesktop", 8.5, FontWeights.Normal, Muted));

        return root;
    }

    /// <summary>
    /// Returns a stack of bordered grid rows, header first, all sharing A4Cols so columns line up
    /// vertically.
    /// </summary>
    private static UIElement BuildA4ItemsTable(JsonElement order, string unit, double fontSize)
    {
        var stack = new StackPanel();
        // Six captions; the two money captions embed the currency unit in parentheses.
        var headerRow = A4Cols();
        headerRow.Children.Add(A4HeadCell("ردیف", 0, fontSize));
        headerRow.Children.Add(A4HeadCell("کد کالا", 1, fontSize));
        headerRow.Children.Add(A4HeadCell("شرح کالا", 2, fontSize));
        headerRow.Children.Add(A4HeadCell("تعداد", 3, fontSize));
        headerRow.Children.Add(A4HeadCell("مبلغ واحد (" + unit + ")", 4, fontSize));
        headerRow.Children.Add(A4HeadCell("مبلغ کل (" + unit + ")", 5, fontSize));

        stack.Children.Add(new System.Windows.Controls.Border
        {
            Background = HeaderBg,
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0, 4, 0, 4),
            Child = headerRow
        });

        // Row number counter starts at 1 and is shown in column 0 of each item row.
        int i = 1;
        if (order.TryGetProperty("line_items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                // Item code prefers sku and falls back to product_id when sku is blank; if both
                // are missing Fa turns the empty string into a Persian zero.
                var code = Prop(item, "sku");
                if (string.IsNullOrWhiteSpace(code)) code = Prop(item, "product_id");

                var row = A4Cols();
                // Row number is converted with the current culture's ToString and then
                // digit-mapped.
                row.Children.Add(A4BodyCell(Fa(i.ToString()), 0, fontSize, align: TextAlignment.Center));
                row.Children.Add(A4BodyCell(Fa(code), 1, fontSize, align: TextAlignment.Center));
                row.Children.Add(A4BodyCell(Prop(item, "name"), 2, fontSize, wrap: true, align: TextAlignment.Left));
                row.Children.Add(A4BodyCell(Fa(Prop(item, "quantity")), 3, fontSize, align: TextAlignment.Center));
                row.Children.Add(A4BodyCell(FaMoney(Prop(item, "price")), 4, fontSize, align: TextAlignment.Center));
                row.Children.Add(A4BodyCell(FaMoney(Prop(item, "total")), 5, fontSize, align: TextAlignment.Center));

                // Like the thermal rows, each item row drops its top border to share the line
                // above.
                stack.Children.Add(new System.Windows.Controls.Border
                {
                    BorderBrush = Border,
                    BorderThickness = new Thickness(1, 0, 1, 1),
                    Padding = new Thickness(0, 3, 0, 3),
                    Child = row
                });
                // Incremented once per rendered item, so numbering stays contiguous.
                i++;
            }
        }

        return stack;
    }

    /// <summary>A4/A5 column proportions: row №, code, description (wide), qty, unit, total.</summary>
    private static Grid A4Cols()
    {
        // Column order in code is row number, code, description, qty, unit price, total; RTL
        // places row number at physical right.
        var g = new Grid { FlowDirection = FlowDirection.RightToLeft };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });   // shifted right by RTL
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        // Fixed columns sum to 40 + 70 + 48 = 158 DIPs; on A4 about 738 − 158 = 580 remain, split
        // 2.4 : 1 : 1, giving roughly 316 for the description and 132 for each money column; A5
        // leaves about 365, giving roughly 199 and 83.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.4, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return g;
    }

    /// <summary>Boxed key/value listing used for buyer + seller panels.</summary>
    private static UIElement InfoBox(string title, IEnumerable<string> lines, double fontSize = 10.5)
    {
        // A title band with a bottom rule, then one wrapped line per entry, all inside a bordered
        // box.
        var outer = new StackPanel();

        outer.Children.Add(new System.Windows.Controls.Border
        {
            Background = HeaderBg,
            BorderBrush = Border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 5, 8, 5),
            Child = new TextBlock
            {
                Text = title,
                FontSize = fontSize + 1,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Left,
            }
        });

        // The lines sequence is enumerated once; an empty sequence leaves just the title band.
        foreach (var line in lines)
        {
            outer.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = fontSize,
                Foreground = Ink,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 3, 8, 0),
            });
        }

        // Bottom padding of 6 keeps the last line off the box's lower border.
        return new System.Windows.Controls.Border
        {
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0, 0, 0, 6),
            Child = outer
        };
    }

    private static string[] SellerLines(string storeName, string storeUrl)
    {
        // Address comes from store config and its line is included only when non-blank.
        var addr = ConfigService.Load().ActiveStore?.SellerAddress?.Trim() ?? "";
        var lines = new List<string> { $"نام: {storeName}" };
        if (!string.IsNullOrWhiteSpace(addr))
            lines.Add($"آدرس: {addr}");
        // The website line is always present, showing a dash when no store URL is configured.
        lines.Add("آدرس سایت: " + (string.IsNullOrWhiteSpace(storeUrl) ? "—" : storeUrl));
        return lines.ToArray();
    }

    private static string[] BuyerLines(JsonElement order)
    {
        // Name, phone, email and address lines are always present, each falling back to a dash
        // when empty.
        var lines = new List<string>
        {
            $"نام: {CustomerName(order)}",
            $"تلفن: {Fa(string.IsNullOrWhiteSpace(BillingPhone(order)) ? "—" : BillingPhone(order))}",
            $"ایمیل: {BillingEmail(order)}",
            $"آدرس: {BillingAddress(order)}"
        };

        // A receiver line is considered only when shipping is a JSON object.
        if (order.TryGetProperty("shipping", out var shEl) && shEl.ValueKind == JsonValueKind.Object)
        {
            var rFirst = shEl.TryGetProperty("first_name", out var v) ? v.GetString() : "";
            var rLast = shEl.TryGetProperty("last_name", out var v2) ? v2.GetString() : "";
            var receiver = $"{rFirst} {rLast}".Trim();
            // The receiver is shown only when the shipping name is non-empty and differs from the
            // billing name; when both give the same first and last name, no line is added.
            if (!string.IsNullOrEmpty(receiver) && receiver != CustomerName(order))
                lines.Add($"گیرنده: {receiver}");
        }

        return lines.ToArray();
    }

    // --- shared helpers (thermal cell/divider use; office uses A4 cells above) ---

    private static T InCol<T>(T element, int col) where T : UIElement
    {
        // Returns the same element so column placement can be written inline inside Children.Add.
        Grid.SetColumn(element, col);
        return element;
    }

    /// <summary>
    /// Shared by both thermal grid rows at a fixed 9-point size.
    /// </summary>
    private static TextBlock CellLabel(string text, int col, bool bold = false)
    {
        // Column 0 holds the item name and is start-aligned; the numeric columns are centered.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 9,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextAlignment = col == 0 ? TextAlignment.Left : TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(3, 1, 3, 1),
        };
        Grid.SetColumn(tb, col);
        return tb;
    }

    /// <summary>
    /// Only the description column (2) is start-aligned, matching its body cells.
    /// </summary>
    private static TextBlock A4HeadCell(string text, int col, double fontSize = 10.5)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = col == 2 ? TextAlignment.Left : TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(3, 0, 3, 0),
        };
        Grid.SetColumn(tb, col);
        return tb;
    }

    /// <summary>
    /// Defaults to no wrapping so numeric cells stay on one line; only the description passes wrap
    /// true.
    /// </summary>
    private static TextBlock A4BodyCell(string text, int col,
        double fontSize = 10.5, bool wrap = false, TextAlignment align = TextAlignment.Center)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            TextAlignment = align,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 1, 4, 1),
        };
        Grid.SetColumn(tb, col);
        return tb;
    }

    /// <summary>
    /// Stretched to full width so start alignment places each meta line flush with the right edge
    /// under RTL.
    /// </summary>
    private static TextBlock MetaLine(string text) => new TextBlock
    {
        Text = text,
        FontSize = 10,
        Foreground = Ink,
        TextAlignment = TextAlignment.Left,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Margin = new Thickness(0, 0, 0, 2)
    };

    /// <summary>
    /// Wrapping is on, so a long store name breaks onto more lines instead of being cut off at the
    /// roll width.
    /// </summary>
    private static TextBlock CenteredText(string text, double size, FontWeight weight, Brush color) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Foreground = color,
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 2, 0, 2),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// 1.5 DIPs high in the Ink color, used as the thermal divider.
    /// </summary>
    private static System.Windows.Controls.Border HRule() => new()
    {
        Height = 1.5,
        Background = Ink,
        Margin = new Thickness(0, 2, 0, 2)
    };

    /// <summary>
    /// An empty border contributes only its height to the stack.
    /// </summary>
    private static FrameworkElement Spacer(double h) => new System.Windows.Controls.Border { Height = h };

    /// <summary>
    /// Precedence: configured store name, then the host part of the store URL, then a fixed Persian
    /// fallback.
    /// </summary>
    private static string StoreDisplayName()
    {
        var store = ConfigService.Load().ActiveStore;
        if (!string.IsNullOrWhiteSpace(store?.Name))
            return store.Name;

        var raw = store?.StoreUrl ?? "";
        if (string.IsNullOrWhiteSpace(raw)) return "فروشگاه ووکامرس";
        try
        {
            if (!raw.Contains("://")) raw = "https://" + raw;
            return new Uri(raw).Host;
        }
        catch
        {
            // A value that still cannot be parsed as a URI gets the same fallback as a missing
            // URL.
            return "فروشگاه ووکامرس";
        }
    }

    /// <summary>
    /// A missing property gives an empty string, which the callers treat as "not set".
    /// </summary>
    private static string Prop(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return "";
        // JsonElement.ToString gives the value for JSON strings and the raw JSON text for numbers,
        // so numeric ids and prices arrive unchanged.
        return v.ToString();
    }

    /// <summary>
    /// Render a numeric string (possibly with grouping separators) with Arabic-Indic digits,
    /// e.g. "1680000" → "۱,۶۸۰,۰۰۰". Non-numeric values render as-is with Fa digit mapping.
    /// </summary>
    private static string FaMoney(string raw)
    {
        // Parsed with the invariant culture so "." is the decimal point; N0 adds comma grouping
        // and rounds away decimals, for example "12.6" becomes "13".
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
            return Fa(num.ToString("N0", CultureInfo.InvariantCulture));
        // Unparseable text keeps its characters with digits mapped; blank input prints a Persian
        // zero.
        return Fa(string.IsNullOrWhiteSpace(raw) ? "0" : raw);
    }

    /// <summary>Map ASCII digits to Arabic-Indic glyphs (U+06F0..U+06F9) for Persian printing.</summary>
    private static string Fa(string text)
    {
        // Null or empty input returns a single Persian zero rather than an empty string, so empty
        // fields still show a digit.
        if (string.IsNullOrEmpty(text)) return "۰";
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            // Only ASCII 0–9 are shifted; '7' becomes '۰' + 7, while commas and other characters
            // pass through unchanged.
            if (c >= '0' && c <= '9')
                chars[i] = (char)('۰' + (c - '0'));
        }
        return new string(chars);
    }

    private static string CustomerName(JsonElement order)
    {
        // Uses billing first and last names; a missing billing object or an all-blank name yields
        // a dash.
        if (order.TryGetProperty("billing", out var bEl) && bEl.ValueKind == JsonValueKind.Object)
        {
            var first = bEl.TryGetProperty("first_name", out var v) ? v.GetString() : "";
            var last = bEl.TryGetProperty("last_name", out var v2) ? v2.GetString() : "";
            // Trim removes the joining space when only one of the two names is present.
            var name = $"{first} {last}".Trim();
            if (!string.IsNullOrEmpty(name)) return name;
        }
        return "—";
    }

    private static string BillingPhone(JsonElement order)
    {
        // Returns an empty string, not a dash, when absent, so callers decide whether to print a
        // placeholder or skip the row.
        if (order.TryGetProperty("billing", out var bEl)
            && bEl.ValueKind == JsonValueKind.Object
            && bEl.TryGetProperty("phone", out var phoneEl))
            return phoneEl.GetString() ?? "";
        return "";
    }

    private static string BillingEmail(JsonElement order)
    {
        if (order.TryGetProperty("billing", out var bEl)
            && bEl.ValueKind == JsonValueKind.Object
            && bEl.TryGetProperty("email", out var emailEl))
        {
            var v = emailEl.GetString();
            // Blank or missing email becomes a dash so the buyer box always has an email line.
            return string.IsNullOrWhiteSpace(v) ? "—" : v;
        }
        return "—";
    }

    private static string BillingAddress(JsonElement order)
    {
        // Local helper looks up the billing object on each call and yields a trimmed string or ""
        // when the object or key is absent.
        string G(string k)
        {
            if (!order.TryGetProperty("billing", out var bEl) || bEl.ValueKind != JsonValueKind.Object) return "";
            if (!bEl.TryGetProperty(k, out var v)) return "";
            return (v.GetString() ?? "").Trim();
        }

        // Five parts in street-to-postcode order; only the postcode has its digits mapped.
        var parts = new[]
        {
            G("address_1"),
            G("address_2"),
            G("city"),
            G("state"),
            G("postcode") is { Length: > 0 } postcode ? Fa(postcode) : ""
        }.Where(p => !string.IsNullOrWhiteSpace(p));
        // Blank parts are dropped before joining, so no empty separators appear; an address with
        // only a city shows just the city.
        var joined = string.Join("، ", parts);
        return string.IsNullOrWhiteSpace(joined) ? "—" : joined;
    }

    /// <summary>
    /// Parses a #RRGGBB string through BrushConverter; used only by the static brush fields below.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter()
            .ConvertFromString(hex)!;

    /// <summary>
    /// Loads the font family embedded in the application's Assets/Fonts folder through a pack URI;
    /// the name after # selects the family inside it.
    /// </summary>
    private static readonly FontFamily FaFont = new(
        new Uri("pack://application:,,,/"),
        "./Assets/Fonts/#IRANSansXFaNum");

    /// <summary>
    /// Dark ink for primary text and rules; the following fields supply muted text, border lines,
    /// header fill and the accent bar.
    /// </summary>
    private static readonly Brush Ink = Brush("#111111");
    private static readonly Brush Muted = Brush("#555555");
    private static readonly Brush Border = Brush("#9AA7AE");
    private static readonly Brush HeaderBg = Brush("#EEF2F4");
    private static readonly Brush Accent = Brush("#0F766E");
}
