/*
 * Drives the network screen: a gauge built once in code, a speed test started and stopped from one
 * button, repair rows generated from the repair service's action list, a connection check and an
 * adapter list. The gauge maps Mbps to an angle on a logarithmic scale, and SetGauge redraws the
 * progress arc, readout text and needle from that angle. The speed test measures latency, download
 * and upload in that order, and passes a progress object whose samples move the gauge. Repairs and
 * checks both write to the shared activity log box.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using QuanoNix.Services;
using Path = System.Windows.Shapes.Path;

namespace QuanoNix.Views;

public partial class NetworkView : UserControl
{
    // Speedtest-style semicircle gauge parameters (degrees, standard orientation).
    private const double StartAngle = 196;
    /// <summary>
    /// Together with StartAngle this gives a 212-degree sweep that dips 16 degrees below horizontal
    /// on each side; angles run counterclockwise from the positive x axis.
    /// </summary>
    private const double EndAngle = -16;
    private const double Radius = 188;
    private const double CenterX = 235;
    private const double CenterY = 250;
    /// <summary>
    /// Top of the scale: Fraction clamps faster readings to it, and the last scale label is
    /// hard-coded as "2.5G" to match.
    /// </summary>
    private const double MaxMbps = 2500;

    private readonly SpeedTestService _speed = new();
    /// <summary>
    /// Exists only while a test runs; Start_Click cancels it on a second press and disposes and
    /// clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Decides whether the start button begins a test or stops the current one.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Gauge parts created by BuildGauge and updated by SetGauge, which dereferences them with !
    /// and so must not run before BuildGauge.
    /// </summary>
    private Path? _progressArc;
    private RotateTransform? _needle;
    private TextBlock? _gaugeValue;
    private TextBlock? _gaugeUnit;
    private TextBlock? _gaugePhase;

    public NetworkView()
    {
        // InitializeComponent creates the named elements, and BuildGauge must fill the gauge
        // fields before SetGauge touches them, so this order matters.
        InitializeComponent();
        BuildGauge();
        BuildRepairRows();
        RefreshAdapters();
        SetGauge(0, "Ready");
    }

    // ---- gauge geometry helpers ----

    private static Point PointOn(double angle, double radius)
    {
        // Degrees become radians; y is subtracted because canvas y grows downward, so positive
        // angles point up. Example: 90 degrees at radius 188 gives (235, 62), straight above the
        // hub.
        var rad = angle * Math.PI / 180.0;
        return new Point(CenterX + radius * Math.Cos(rad), CenterY - radius * Math.Sin(rad));
    }

    private static Geometry Arc(double from, double to, double radius)
    {
        var figure = new PathFigure { StartPoint = PointOn(from, radius), IsClosed = false, IsFilled = false };
        // The large-arc flag is set when the span passes 180 degrees, as the full track from 196
        // to -16 (212 degrees) does; without it WPF would draw the short way round.
        figure.Segments.Add(new ArcSegment(PointOn(to, radius), new Size(radius, radius), 0,
            Math.Abs(from - to) > 180, SweepDirection.Clockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(figure);
        geo.Freeze();
        return geo;
    }

    private static double Fraction(double mbps)
    {
        if (mbps <= 0) return 0;
        // Logarithmic mapping gives low speeds usable room. Example: 100 Mbps gives
        // log10(101)/log10(2501) ≈ 2.004/3.398 ≈ 0.59, and 10 Mbps about 0.31; anything at or
        // above 2500 gives 1.
        return Math.Min(1.0, Math.Log10(1 + Math.Min(mbps, MaxMbps)) / Math.Log10(1 + MaxMbps));
    }

    /// <summary>
    /// Linear in the fraction: 0 gives 196, 1 gives -16, and 0.59 gives about 196 - 0.59 * 212 ≈ 71
    /// degrees.
    /// </summary>
    private static double AngleFor(double fraction) => StartAngle - Math.Clamp(fraction, 0, 1) * (StartAngle - EndAngle);

    private void BuildGauge()
    {
        // Clearing first means a second call rebuilds the gauge instead of adding another copy.
        GaugeCanvas.Children.Clear();
        Brush track = new SolidColorBrush(Color.FromRgb(0x2A, 0x2F, 0x38));
        Brush tick = new SolidColorBrush(Color.FromRgb(0x3E, 0x45, 0x51));
        Brush tickMajor = new SolidColorBrush(Color.FromRgb(0x5B, 0x65, 0x73));

        // Background track
        GaugeCanvas.Children.Add(new Path
        {
            Data = Arc(StartAngle, EndAngle, Radius),
            Stroke = track,
            StrokeThickness = 14,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        // Progress arc (gradient, 0 Mbps at the leftmost end)
        var gradient = new LinearGradientBrush(Color.FromRgb(0x22, 0xD3, 0xEE), Color.FromRgb(0x3B, 0x82, 0xF6),
            new Point(0, 1), new Point(1, 0));
        // Added after the track so it draws on top; its Data stays empty until SetGauge sets the
        // arc from the start angle to the current value.
        _progressArc = new Path { Stroke = gradient, StrokeThickness = 14, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        GaugeCanvas.Children.Add(_progressArc);

        // Ticks
        int steps = 48;
        // 49 ticks spaced evenly by fraction, not by Mbps, so they don't line up with the
        // log-scale labels; every sixth is major, giving 9 major ticks. They sit inside the track,
        // whose 14-pixel stroke spans radius 181 to 195.
        for (int i = 0; i <= steps; i++)
        {
            var frac = (double)i / steps;
            var ang = AngleFor(frac);
            bool major = i % 6 == 0;
            var outer = 176;
            var inner = outer - (major ? 14 : 7);
            var p1 = PointOn(ang, inner);
            var p2 = PointOn(ang, outer);
            GaugeCanvas.Children.Add(new Line { X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y, Stroke = major ? tickMajor : tick, StrokeThickness = major ? 2 : 1 });
        }

        // Scale labels at nice Mbps values
        double[] labels = { 0, 1, 5, 10, 25, 50, 100, 250, 500, 1000, MaxMbps };
        // Labels use the same log mapping as the progress arc and sit at radius 150, inside the
        // ticks.
        foreach (var value in labels)
        {
            var angle = AngleFor(Fraction(value));
            var pos = PointOn(angle, Radius - 38);
            var tb = new TextBlock
            {
                Text = value >= MaxMbps ? "2.5G" : value >= 1000 ? "1G" : value.ToString("0"),
                Width = 42,
                TextAlignment = TextAlignment.Center,
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9B, 0xA3, 0xAF))
            };
            // Offsetting by half the 42-pixel width and about half a line height centres each
            // label on its point.
            Canvas.SetLeft(tb, pos.X - 21);
            Canvas.SetTop(tb, pos.Y - 8);
            GaugeCanvas.Children.Add(tb);
        }

        // Needle (rotates about the hub)
        _needle = new RotateTransform(90 - AngleFor(0), CenterX, CenterY);
        // The needle is drawn pointing straight up (90 degrees) from the hub and turned by _needle,
        // whose centre is the hub, so later updates only change the transform's angle. WPF turns
        // clockwise while the scale's angles run counterclockwise, hence 90 minus the angle.
        var needleLine = new Line
        {
            X1 = CenterX, Y1 = CenterY, X2 = CenterX, Y2 = CenterY - (Radius - 52),
            Stroke = new SolidColorBrush(Color.FromRgb(0xE8, 0xEC, 0xF2)),
            StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = _needle
        };
        GaugeCanvas.Children.Add(needleLine);
        // The hub is positioned by offsetting half its 16-pixel size.
        var hub = new Ellipse { Width = 16, Height = 16, Fill = new SolidColorBrush(Color.FromRgb(0xE8, 0xEC, 0xF2)) };
        GaugeCanvas.Children.Add(hub);
        Canvas.SetLeft(hub, CenterX - 8);
        Canvas.SetTop(hub, CenterY - 8);

        // Center readout
        var center = new StackPanel { Width = 230 };
        _gaugePhase = new TextBlock { Text = "READY", FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromRgb(0x9B, 0xA3, 0xAF)), TextAlignment = TextAlignment.Center };
        _gaugeValue = new TextBlock { Text = "0", FontSize = 48, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0xED, 0xEF, 0xF2)), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, -2, 0, -6) };
        _gaugeUnit = new TextBlock { Text = "Mbps", FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(0x9B, 0xA3, 0xAF)), TextAlignment = TextAlignment.Center };
        center.Children.Add(_gaugePhase);
        center.Children.Add(_gaugeValue);
        center.Children.Add(_gaugeUnit);
        // Half of the panel's 230-pixel width, so the readout is centred over the hub.
        Canvas.SetLeft(center, CenterX - 115);
        Canvas.SetTop(center, CenterY - 104);
        GaugeCanvas.Children.Add(center);
    }

    private void SetGauge(double mbps, string phase)
    {
        var frac = Fraction(mbps);
        // Fractions at or below 0.003 clear the arc, so zero or near-zero speeds show only the
        // track.
        _progressArc!.Data = frac <= 0.003 ? null : Arc(StartAngle, AngleFor(frac), Radius);
        _gaugePhase!.Text = phase.ToUpperInvariant();
        // Example: 7.34 shows "7.3" and 123.6 shows "124".
        _gaugeValue!.Text = mbps <= 0 ? "0" : mbps < 10 ? mbps.ToString("0.0") : Math.Round(mbps).ToString("0");
        _gaugeUnit!.Text = "Mbps";

        var target = 90 - AngleFor(frac);
        // Only a target is given, so each animation starts from the needle's current angle and a
        // new reading arriving mid-animation carries on from there.
        var animation = new DoubleAnimation(target, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        _needle!.BeginAnimation(RotateTransform.AngleProperty, animation);
    }

    // ---- speed test ----

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // A second press while running requests cancellation and disables the button until the
        // running call's finally block re-enables it.
        if (_running)
        {
            _cts?.Cancel();
            StartBtn.IsEnabled = false;
            StatusText.Text = "Stopping...";
            return;
        }

        _running = true;
        _cts = new CancellationTokenSource();
        StartBtn.Content = "Stop";
        DownloadText.Text = "--";
        UploadText.Text = "--";
        PingText.Text = "--";
        DownloadRating.Text = "";
        UploadRating.Text = "";
        StatusText.Text = "Starting...";

        // Each reported sample moves the gauge and echoes its phase into the status line.
        var progress = new UiProgress<SpeedSample>(Dispatcher, sample =>
        {
            SetGauge(sample.Mbps, sample.Phase);
            StatusText.Text = sample.Phase;
        });

        var token = _cts.Token;
        try
        {
            // Latency, download and upload run one after another with the same token, so a stop
            // during any phase skips the rest.
            var ping = await _speed.MeasureLatencyAsync(progress, token);
            PingText.Text = ping.ToString("0");

            SetGauge(0, "Testing download");
            var down = await _speed.MeasureDownloadAsync(progress, token);
            DownloadText.Text = down.ToString("0.0");
            DownloadRating.Text = SpeedTestService.Rating(down);
            SetGauge(down, "Download");

            var up = await _speed.MeasureUploadAsync(progress, token);
            UploadText.Text = up.ToString("0.0");
            UploadRating.Text = SpeedTestService.Rating(up);
            // The final gauge position shows the download figure; upload appears only in the text.
            SetGauge(down, "Result");

            StatusText.Text = $"Download {down:0.0} Mbps, upload {up:0.0} Mbps, ping {ping:0} ms. " +
                              $"{SpeedTestService.Rating(down)}." +
                              (string.IsNullOrEmpty(_speed.DownloadSource) ? "" : $"\nDownloaded from {_speed.DownloadSource}.");
        }
        catch (OperationCanceledException)
        {
            // Caught before the general handler so a user stop is not reported as a failure.
            StatusText.Text = "Speed test stopped.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Speed test failed: " + ex.Message;
        }
        finally
        {
            // Runs on every outcome and returns the flag and button to the idle state.
            _cts?.Dispose();
            _cts = null;
            _running = false;
            StartBtn.Content = "Start test";
            StartBtn.IsEnabled = true;
        }
    }

    // ---- network repair ----

    private void BuildRepairRows()
    {
        // Styles are looked up once and shared by every generated row.
        var card = (Style)FindResource("Card");
        var h2 = (Style)FindResource("H2");
        var muted = (Style)FindResource("Muted");
        var ghost = (Style)FindResource("GhostBtn");

        foreach (var a in NetworkRepairService.Actions)
        {
            var row = new Border { Style = card, Margin = new Thickness(0, 0, 0, 8) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = a.Title, Style = h2 });
            text.Children.Add(new TextBlock { Text = a.Description, Style = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 14, 0) });
            // Example: with both flags set it reads "Needs a restart  |  Administrator"; with
            // neither it is empty and no extra line is added.
            var needs = (a.NeedsRestart ? "Needs a restart" : "") + (a.NeedsRestart && a.NeedsAdmin ? "  |  " : "") + (a.NeedsAdmin ? "Administrator" : "");
            if (needs.Length > 0)
            {
                text.Children.Add(new TextBlock { Text = needs, Style = muted, Margin = new Thickness(0, 6, 0, 0), FontSize = 10.5 });
            }
            // The action Id stored in Tag is how Repair_Click finds the action again.
            var button = new Button { Content = "Run", Style = ghost, VerticalAlignment = VerticalAlignment.Center, Tag = a.Id, MinWidth = 62 };
            button.Click += Repair_Click;
            Grid.SetColumn(button, 1);

            grid.Children.Add(text);
            grid.Children.Add(button);
            row.Child = grid;
            RepairPanel.Children.Add(row);
        }
    }

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks from anything but a button carrying a string Id, and Ids not found in the
        // action list.
        if (sender is not Button { Tag: string id }) return;
        var action = NetworkRepairService.Actions.FirstOrDefault(a => a.Id == id);
        if (action is null) return;

        // The admin check comes before the restart prompt, so the user is never asked to confirm a
        // repair that cannot run.
        if (action.NeedsAdmin && !Elevation.IsElevated)
        {
            Dialog.Show("This repair needs administrator rights.\n\nTurn on \"Run QuanoNix as administrator\" in Settings, or start the app as administrator, then try again.",
                "Network repair", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (action.NeedsRestart)
        {
            var answer = Dialog.Show(action.Title + " usually needs a restart to take effect.\n\nRun it now?", "Network repair", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK) return;
        }

        ((Button)sender).IsEnabled = false;
        AppendLog("");
        AppendLog("=== " + action.Title + " ===");
        var progress = new UiProgress<string>(Dispatcher, AppendLog);
        try
        {
            // Only the overall success flag is used; progress lines reach the log through
            // AppendLog. Adapters are refreshed only when RunAsync returns, not after an
            // exception.
            var (allOk, _) = await NetworkRepairService.RunAsync(id, progress, CancellationToken.None);
            AppendLog(allOk ? "Finished." : "Finished with errors.");
            RefreshAdapters();
        }
        catch (Exception ex)
        {
            AppendLog("Failed: " + ex.Message);
        }
        finally
        {
            ((Button)sender).IsEnabled = true;
        }
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        CheckBtn.IsEnabled = false;
        CheckSummary.Text = "Checking...";
        AppendLog("");
        AppendLog("=== Connection check ===");
        try
        {
            var results = await NetworkRepairService.CheckAsync(CancellationToken.None);
            foreach (var r in results)
            {
                // "OK" is padded to the width of "FAIL " so the names line up in the Consolas log.
                AppendLog((r.Ok ? "OK   " : "FAIL ") + r.Name + ": " + r.Detail);
            }
            // Example: 3 passing results out of 4 give "3 of 4 checks passed."
            var ok = results.Count(r => r.Ok);
            CheckSummary.Text = $"{ok} of {results.Count} checks passed. Details are in the activity log.";
        }
        catch (Exception ex)
        {
            CheckSummary.Text = "Check failed: " + ex.Message;
        }
        finally
        {
            CheckBtn.IsEnabled = true;
        }
    }

    private void AppendLog(string line)
    {
        LogBox.AppendText(line + Environment.NewLine);
        // Keeps the newest line in view.
        LogBox.ScrollToEnd();
    }

    private void RefreshAdapters()
    {
        // Each call replaces the whole item source with a fresh list.
        AdapterList.ItemsSource = NetworkRepairService.GetAdapters();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAdapters();
}
