/*
 * Fills a dashboard with today's and this month's order and sales figures, an order-status donut,
 * a seven-day order trend drawn on a canvas, an update notice and a rotating banner carousel.
 * Reload reads the statistics synchronously, then loads the update notice and the banners on a
 * background task and applies them on the UI thread through Dispatcher.Invoke. The banner timer
 * starts on Loaded and stops on Unloaded. NextBanner, the dot clicks and ShowBanner all share
 * _banners and _bannerIndex. Resizing redraws only the trend, whose points depend on the canvas
 * size, while the donut uses fixed coordinates. Clicks open only absolute http or https links
 * through the shell.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Threading;
using WooDesktop.Core.Banners;
using WooDesktop.Core.Data;
using WooDesktop.Core.Versioning;
using WooDesktop.Core.Util;

namespace WooDesktop.Pages;

public partial class DashboardPage : System.Windows.Controls.UserControl
{
    private int _bannerIndex;
    private string _bannerLink = "";
    private string _updateUrl = "";
    private List<BannerItem> _banners = new();
    /// <summary>
    /// Advances the carousel every 5 seconds while the page is loaded.
    /// </summary>
    private readonly DispatcherTimer _bannerTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    public DashboardPage()
    {
        InitializeComponent();
        _bannerTimer.Tick += (_, _) => NextBanner();
        Loaded += (_, _) =>
        {
            Reload();
            _bannerTimer.Start();
        };
        Unloaded += (_, _) => _bannerTimer.Stop();
        // Queues the redraw on the dispatcher instead of running it inside the SizeChanged event.
        SizeChanged += (_, _) => Dispatcher.BeginInvoke(RedrawCharts);
    }

    public void Reload()
    {
        try
        {
            Database.Init();
            var (orders, sales, monthOrders, monthSales) = AppServices.Repo.DashboardStats();
            var currency = AppServices.Repo.ResolveCurrencyCode();

            TodayOrders.Text = orders.ToString("N0");
            TodaySales.Text = CacheRepository.FormatMoney(sales, currency);
            MonthOrders.Text = monthOrders.ToString("N0");
            MonthSales.Text = CacheRepository.FormatMoney(monthSales, currency);
            DateHint.Text = $"امروز — {Jalali.TodayText()}";

            TodayOrdersHint.Text = orders > 0 ? "فعال امروز" : "بدون سفارش";
            TodaySalesHint.Text = sales > 0 ? "درآمد روزانه" : "—";
            MonthOrdersHint.Text = "مجموع ماه جاری";
            MonthSalesHint.Text = "درآمد ماه جاری";

            var byStatus = AppServices.Repo.OrdersByStatus();
            // Paid counts only completed and processing orders: 10 completed, 5 processing and 3
            // pending give paid 15, other 3 and a centre total of 18.
            var paid = byStatus.GetValueOrDefault("completed") + byStatus.GetValueOrDefault("processing");
            var other = byStatus.Values.Sum() - paid;
            if (other < 0)
                other = 0;

            DonutCenter.Text = byStatus.Values.Sum().ToString("N0");
            LegendPaid.Text = $"پرداخت‌شده {paid:N0}";
            LegendOther.Text = $"سایر {other:N0}";
            DrawDonut(paid, other);

            var series = BuildLast7Days();
            TrendLabels.ItemsSource = series.Select(s => s.Label).ToList();
            DrawTrend(series.Select(s => s.Count).ToList());

            if (series.Count >= 2)
            {
                // The previous day's count is floored at 1 to avoid dividing by zero: 4 then 6
                // gives +50%, and 0 then 3 gives +300%.
                var prev = Math.Max(1, series[^2].Count);
                var delta = (series[^1].Count - series[^2].Count) * 100.0 / prev;
                TrendBadge.Text = $"{(delta >= 0 ? "+" : "")}{delta:0}%";
            }
            else
            {
                TrendBadge.Text = "—";
            }

            // Any exception is swallowed, so a null notice hides the panel and an empty banner
            // list shows the fallback. The UI is touched only inside Dispatcher.Invoke, and the
            // index is reset because the list may have changed.
            _ = Task.Run(() =>
            {
                UpdateNotice? notice = null;
                try { notice = VersionService.GetUpdateNotice(forceRefresh: false); } catch { }

                List<BannerItem> banners;
                try { banners = BannerService.GetBanners(force: false); }
                catch { banners = new(); }

                Dispatcher.Invoke(() =>
                {
                    ApplyUpdateNotice(notice);
                    _banners = banners;
                    _bannerIndex = 0;
                    RebuildDots();
                    ShowBanner();
                });
            });
        }
        catch (Exception ex)
        {
            DateHint.Text = ex.Message;
        }
    }

    private void ApplyUpdateNotice(UpdateNotice? notice)
    {
        if (notice == null)
        {
            UpdateNotice.Visibility = Visibility.Collapsed;
            _updateUrl = "";
            return;
        }

        UpdateNoticeText.Text = $"{notice.Message} — نسخه {notice.LatestVersion}";
        _updateUrl = notice.Url;
        UpdateNotice.Visibility = Visibility.Visible;
    }

    private void OnUpdateClick(object sender, MouseButtonEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_updateUrl))
            return;
        if (!TryGetWebUri(_updateUrl, out var uri))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Trims the text and accepts only absolute http or https URIs; on false, uri is null.
    /// </summary>
    private static bool TryGetWebUri(string url, out Uri uri)
    {
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
        {
            uri = parsed;
            return true;
        }

        uri = null!;
        return false;
    }

    private void RebuildDots()
    {
        BannerDots.Children.Clear();
        // One banner or none gets no dots.
        if (_banners.Count <= 1) return;
        for (var i = 0; i < _banners.Count; i++)
        {
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(3, 0, 3, 0),
                Fill = i == _bannerIndex
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
                Cursor = Cursors.Hand
            };
            // Copies the loop variable so each handler keeps its own index.
            var idx = i;
            dot.MouseLeftButtonUp += (_, e2) =>
            {
                // Marks the click handled so it does not bubble to the elements that contain the
                // dot.
                e2.Handled = true;
                _bannerIndex = idx;
                RebuildDots();
                ShowBanner();
            };
            BannerDots.Children.Add(dot);
        }
    }

    private void RedrawCharts()
    {
        try
        {
            var series = BuildLast7Days();
            DrawTrend(series.Select(s => s.Count).ToList());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Counts the orders returned by ListOrders(1, 300) per calendar day, from six days ago through
    /// today. Orders whose date is missing, cannot be parsed or falls outside that window are
    /// ignored.
    /// </summary>
    private List<(string Label, int Count)> BuildLast7Days()
    {
        var list = AppServices.Repo.ListOrders(1, 300);
        var days = Enumerable.Range(0, 7)
            .Select(i => DateTime.Today.AddDays(-6 + i))
            .ToList();
        Dictionary<DateTime, int> counts = days.ToDictionary(d => d, _ => 0);

        foreach (var o in list)
        {
            var dc = o.TryGetProperty("date_created", out var d) ? d.GetString() : null;
            if (DateTime.TryParse(dc, out var gdt))
            {
                var day = gdt.Date;
                if (counts.ContainsKey(day))
                    counts[day]++;
            }
        }

        return days.Select(d =>
        {
            // The label is the last '/' segment of the Jalali date.
            var label = Jalali.FormatDate(d).Split('/').LastOrDefault() ?? d.Day.ToString();
            return (label, counts[d]);
        }).ToList();
    }

    private void DrawTrend(List<int> values)
    {
        TrendCanvas.Children.Clear();
        // Nothing is drawn before the canvas has a usable width, which is why SizeChanged redraws
        // later.
        if (TrendCanvas.ActualWidth < 10 || values.Count == 0)
            return;

        var w = TrendCanvas.ActualWidth;
        var h = TrendCanvas.ActualHeight;
        var max = Math.Max(1, values.Max());
        var pts = new PointCollection();
        for (var i = 0; i < values.Count; i++)
        {
            // Points are spread across the width with 4 px padding on each side. A width of 308
            // with 7 values gives steps of 50, so x = 4, 54, …, 304. The y value maps 0 to h-8 and
            // the maximum to 12.
            var x = values.Count == 1 ? w / 2 : i * (w - 8) / (values.Count - 1) + 4;
            var y = h - 8 - values[i] * (h - 20) / max;
            pts.Add(new System.Windows.Point(x, y));
        }

        // Closes the line down to the bottom edge to draw the translucent area under it.
        var fill = new PointCollection(pts) { new System.Windows.Point(pts[^1].X, h), new System.Windows.Point(pts[0].X, h) };
        TrendCanvas.Children.Add(new System.Windows.Shapes.Polygon
        {
            Points = fill,
            Fill = new SolidColorBrush(Color.FromArgb(40, 108, 93, 211))
        });
        TrendCanvas.Children.Add(new System.Windows.Shapes.Polyline
        {
            Points = pts,
            Stroke = (Brush)FindResource("ChartPurpleBrush"),
            StrokeThickness = 2.5,
            StrokeLineJoin = PenLineJoin.Round
        });

        foreach (var pt in pts)
        {
            TrendCanvas.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = (Brush)FindResource("ChartPurpleBrush"),
                Margin = new Thickness(pt.X - 3.5, pt.Y - 3.5, 0, 0)
            });
        }
    }

    private void DrawDonut(int paid, int other)
    {
        // Flooring the total at 1 keeps the angles finite; with no orders both sweeps are 0 and
        // come back as empty geometry.
        var total = Math.Max(1, paid + other);
        var cx = 75.0;
        var cy = 75.0;
        var rOuter = 56.0;

        // 15 paid and 3 other draw arc A from 0° to 300° and arc B from 300° to 360°.
        DonutA.Data = Arc(cx, cy, rOuter, 0, 360.0 * paid / total);
        DonutB.Data = Arc(cx, cy, rOuter, 360.0 * paid / total, 360.0 * (paid + other) / total);
    }

    private static Geometry Arc(double cx, double cy, double r, double startDeg, double endDeg)
    {
        // Sweeps under 0.5° draw nothing.
        if (endDeg - startDeg < 0.5) return Geometry.Empty;

        // A near-full sweep becomes a full circle, because an ArcSegment whose end equals its
        // start draws nothing.
        if (endDeg - startDeg >= 359.9)
        {
            return new EllipseGeometry(new System.Windows.Point(cx, cy), r, r);
        }

        var start = Polar(cx, cy, r, startDeg);
        var end = Polar(cx, cy, r, endDeg);
        // An ArcSegment needs IsLargeArc to choose the long way round for sweeps over 180°.
        var largeArc = (endDeg - startDeg) > 180;
        var fig = new PathFigure { StartPoint = start, IsClosed = false };
        fig.Segments.Add(new ArcSegment
        {
            Point = end,
            Size = new System.Windows.Size(r, r),
            IsLargeArc = largeArc,
            SweepDirection = SweepDirection.Clockwise
        });
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        return geo;
    }

    private static System.Windows.Point Polar(double cx, double cy, double r, double deg)
    {
        // Subtracting 90° puts 0° at the top, and with screen y pointing down, rising angles go
        // clockwise.
        var rad = (deg - 90) * Math.PI / 180;
        return new System.Windows.Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }

    private void OnBannerClick(object sender, MouseButtonEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_bannerLink)) return;
        if (!TryGetWebUri(_bannerLink, out var uri)) return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The forced fetches run first on a background thread, and then Reload runs on the UI thread,
    /// which fetches again with force false.
    /// </summary>
    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        _ = Task.Run(() =>
        {
            try { BannerService.GetBanners(force: true); } catch { }
            try { VersionService.GetUpdateNotice(forceRefresh: true); } catch { }
            Dispatcher.Invoke(Reload);
        });
    }

    private void NextBanner()
    {
        if (_banners.Count <= 1) return;
        // Wraps around, so with 3 banners index 2 goes back to 0.
        _bannerIndex = (_bannerIndex + 1) % _banners.Count;
        RebuildDots();
        ShowBanner();
    }

    private void ShowBanner()
    {
        if (_banners.Count == 0)
        {
            BannerFallback.Visibility = Visibility.Visible;
            BannerImage.Source = null;
            _bannerLink = "";
            return;
        }

        // The modulo keeps the index inside the list if the list has changed size.
        var item = _banners[_bannerIndex % _banners.Count];
        _bannerLink = item.LinkUrl;
        if (!string.IsNullOrEmpty(item.LocalImage) && System.IO.File.Exists(item.LocalImage))
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(item.LocalImage);
                bmp.EndInit();
                BannerImage.Source = bmp;
                BannerFallback.Visibility = Visibility.Collapsed;
                return;
            }
            catch
            {
            }
        }

        // A missing or unreadable image shows the fallback, and the banner link stays clickable.
        BannerImage.Source = null;
        BannerFallback.Visibility = Visibility.Visible;
    }
}
