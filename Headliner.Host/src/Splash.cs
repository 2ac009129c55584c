/*
 * Shows a borderless, topmost loading card on its own STA thread with its own dispatcher, so the
 * main thread can keep starting up while the card stays responsive. Begin builds the window on
 * that thread and waits up to two seconds for it to exist. Step and Done queue their changes onto
 * that dispatcher with BeginInvoke, so they can be called from any thread. The header text, bar
 * width and rotating lines are changed only inside those dispatcher callbacks. Finish fades the
 * card out and stops the dispatcher; it is reached from Done after a minimum display time or from
 * a 60-second failsafe.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Headliner.Host;

/// <summary>
/// Guided loading screen shown before the main window is up (first run and each
/// launch). Cartoony gold/blue, an optimistic progress bar, and rotating cute
/// lines. Built fully in code (no XAML, so no extra build step). It runs on its
/// own STA thread with its own dispatcher, then closes once startup work ends.
/// </summary>
internal static class Splash
{
    /// <summary>
    /// Width of the progress track. Step scales the clamped fraction by it (0.5 gives a 230-wide
    /// fill), and the shine sweep runs out to the same width.
    /// </summary>
    private const double TrackW = 460;
    /// <summary>Registration footer on the splash card; App sets it from the licence before Begin.</summary>
    public static string RegistrationLine { get; set; } = "Not registered yet (demo copy)";
    /// <summary>
    /// Set once the window is built, or when the thread fails, so Begin's wait ends early instead
    /// of always taking the full two seconds.
    /// </summary>
    private static readonly ManualResetEventSlim _ready = new();
    private static Window? _window;
    private static Dispatcher? _dispatcher;
    private static TextBlock? _head, _cute;
    private static Border? _fill;
    /// <summary>
    /// Reset just before Show; Done measures the minimum display time from this moment.
    /// </summary>
    private static DateTime _shownAt = DateTime.UtcNow;
    private static volatile bool _done;
    /// <summary>
    /// Done waits whatever is left of this, but never less than 700 ms. Done at 1000 ms after show
    /// waits 3500 ms; Done at 6000 ms computes -1500 and waits 700.
    /// </summary>
    private const int MinShowMs = 4500;
    private static string[] _lines = Array.Empty<string>();
    private static int _line;
    private static readonly object _logLock = new();

    /// <summary>Traces a startup step to <c>startup.log</c> in the data folder.</summary>
    public static void Trace(string what)
    {
        try
        {
            // The main thread and the splash thread both log, so appends and the size check are
            // serialised.
            lock (_logLock)
            {
                string path = System.IO.Path.Combine(HostSettings.DataFolder, "startup.log");
                // Once the log passes 200,000 bytes it is deleted, and the append below starts a
                // fresh file.
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 200_000)
                    System.IO.File.Delete(path);
                System.IO.File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff}  {what}\n");
            }
        }
        catch { /* diagnostic only */ }
    }

    /// <summary>Shows the splash and returns; call from the main thread at startup.</summary>
    public static void Begin()
    {
        var th = new System.Threading.Thread(() =>
        {
            try
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
                _window = Build();
                // Signalled before Show, so Begin returns once the window exists, not once it is
                // visible.
                _ready.Set();
                _shownAt = DateTime.UtcNow;
                _window.Show();
                // Rotates the italic line every 1.9 s through the list set by the latest Step that
                // passed lines.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1900) };
                timer.Tick += (_, _) => NextLine();
                timer.Start();
                // Safety net: never leave an invisible modal-ish thread behind.
                var failsafe = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                failsafe.Tick += (_, _) => { failsafe.Stop(); Finish(); };
                failsafe.Start();
                // Blocks this thread, pumping messages until Finish calls InvokeShutdown.
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                Trace("loading screen thread ended: " + ex.Message);
                _ready.Set();
            }
        })
        {
            // A background thread does not keep the process alive if the splash never finishes.
            IsBackground = true,
            Name = "Loading screen"
        };
        // WPF windows and dispatchers need an STA thread.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        // Returns after 2000 ms even if the window isn't ready. While _dispatcher is still null,
        // Step's UI update is skipped, but its trace is still written.
        _ready.Wait(2000);
    }

    /// <summary>Advances the progress bar (0..1) and sets the status text. Safe to call off-thread.</summary>
    public static void Step(string what, double fraction, params string[] lines)
    {
        Trace(what);
        _dispatcher?.BeginInvoke(() =>
        {
            // Fields are null if Build threw, so queued updates become no-ops.
            if (_head == null || _fill == null) return;
            _head.Text = what;
            // A new list restarts the rotation at its first entry. Passing no lines leaves the
            // current rotation running.
            if (lines.Length > 0) { _lines = lines; _line = 0; _cute!.Text = lines[0]; }
            var w = Math.Clamp(fraction, 0, 1) * TrackW;
            // Starting a new animation replaces the previous one and begins from the current
            // animated width, so the fill glides rather than jumps.
            _fill.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(w, TimeSpan.FromMilliseconds(450))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        });
    }

    public static void Done(string message)
    {
        // No lines are passed, so the current rotating line stays.
        Step(message, 1);
        _done = true;
        _dispatcher?.BeginInvoke(async () =>
        {
            // Can be negative when the card has already been shown longer than MinShowMs; Math.Max
            // then applies the 700 ms floor.
            int left = MinShowMs - (int)(DateTime.UtcNow - _shownAt).TotalMilliseconds;
            await System.Threading.Tasks.Task.Delay(Math.Max(700, left));
            Finish();
        });
    }

    private static void NextLine()
    {
        // With fewer than two lines there is nothing to rotate.
        if (_cute == null || _lines.Length < 2) return;
        // Wraps around: with three lines, index 2 advances to 0.
        _line = (_line + 1) % _lines.Length;
        _cute.Text = _lines[_line];
    }

    private static void Finish()
    {
        // _window is cleared straight after this check, so a second call from the failsafe or from Done
        // returns here and closes only once.
        if (_window is not { } w || _dispatcher is not { } d) return;
        _window = null;
        Trace("loading screen closing");
        // A hidden window can't show a fade, so the dispatcher is shut down directly.
        if (!w.IsVisible) { d.InvokeShutdown(); return; }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(380));
        // Errors from Close are ignored so InvokeShutdown still runs and Dispatcher.Run returns.
        fade.Completed += (_, _) => { try { w.Close(); } catch { } d.InvokeShutdown(); };
        w.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    // ------------------------------------------------------------------ UI

    private static SolidColorBrush Hex(string c)
    {
        // Frozen brushes are immutable and can be shared without per-thread ties.
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(c)!;
        b.Freeze();
        return b;
    }

    private static Window Build()
    {
        var gold = Color.FromRgb(0xFF, 0xC2, 0x1A);
        var blue = Color.FromRgb(0x2F, 0x9B, 0xFF);
        var gradBorder = new LinearGradientBrush(gold, blue, 20);
        var card = new LinearGradientBrush(Color.FromRgb(0x1E, 0x2F, 0xA0),
            Color.FromRgb(0x08, 0x0E, 0x40), 90);

        // Brand logo (the main-window star) above the wordmark, with a safe fallback.
        var logo = new Image { Height = 96, Margin = new Thickness(0, 0, 0, 6) };
        try
        {
            var bi = new BitmapImage(new Uri("pack://application:,,,/Assets/HeadlinerStar.png"));
            bi.Freeze();
            logo.Source = bi;
        }
        catch { /* falls back to wordmark only */ }

        _head = new TextBlock
        {
            Text = "Starting up", Foreground = Brushes.White, FontSize = 17, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 10)
        };
        _fill = new Border
        {
            Width = 0, Height = 10, CornerRadius = new CornerRadius(5),
            Background = new LinearGradientBrush(gold, blue, 0), HorizontalAlignment = HorizontalAlignment.Left
        };
        var shine = new Border
        {
            Width = 70, Height = 10, CornerRadius = new CornerRadius(5),
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb(0, 255, 255, 255), 0),
                new(Color.FromArgb(120, 255, 255, 255), 0.5),
                new(Color.FromArgb(0, 255, 255, 255), 1)
            }, 0), IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left
        };
        // The shine starts exactly its own width left of the track and sweeps to TrackW every 1.5
        // s. The track's ClipToBounds hides it outside the bar.
        var shineT = new TranslateTransform(-70, 0);
        shine.RenderTransform = shineT;
        shineT.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-70, TrackW, TimeSpan.FromMilliseconds(1500))
            { RepeatBehavior = RepeatBehavior.Forever });

        // The three children share one Grid cell and draw in the order added: background, then
        // fill, then shine on top.
        var track = new Grid { Width = TrackW, Height = 10, ClipToBounds = true };
        track.Children.Add(new Border { Background = Hex("#16227A"), CornerRadius = new CornerRadius(5) });
        track.Children.Add(_fill);
        track.Children.Add(shine);

        _cute = new TextBlock
        {
            Text = "Warming up...", Foreground = Hex("#AFC0FF"), FontSize = 14.5, FontStyle = FontStyles.Italic,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), MinHeight = 22
        };

        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(logo);
        panel.Children.Add(new TextBlock
        {
            Text = "Headliner Karaoke™", Foreground = new SolidColorBrush(gold),
            FontSize = 32, FontWeight = FontWeights.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(_head);
        panel.Children.Add(track);
        panel.Children.Add(_cute);
        panel.Children.Add(new TextBlock
        {
            Text = RegistrationLine,
            Foreground = Hex("#AFC0FF"), FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "BRAVADEX Software Designs", Foreground = Hex("#6F82D8"),
            FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0)
        });

        var cardBorder = new Border
        {
            Background = card, BorderBrush = gradBorder, BorderThickness = new Thickness(2.5),
            CornerRadius = new CornerRadius(22), Margin = new Thickness(14),
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.7, Color = Colors.Black }
        };

        // AllowsTransparency needs WindowStyle None. ShowActivated and Focusable false keep the
        // card from taking focus away from other windows.
        return new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
            Width = 560, Height = 400, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = cardBorder, Focusable = false, ShowActivated = false
        };
    }
}
