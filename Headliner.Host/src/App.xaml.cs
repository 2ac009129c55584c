/*
 * Starts the host as a single instance, installs process-wide exception handlers, and shows the
 * splash and theme. It then registers class-level handlers that every window and list box picks up
 * with no per-window code: caption-button clicks, dialog padding and placement, wheel stepping in
 * lists, and bringing the main window back when a secondary window closes. All handlers are
 * registered before the main window is created, so the first window already gets them. The mutex
 * in _single is held until OnExit disposes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Headliner;
using Headliner.Core.Licensing;

namespace Headliner.Host;

/// <summary>The Headliner Karaoke host application.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held for the whole run so a second launch sees the name as taken.
    /// </summary>
    private Mutex? _single;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    protected override void OnStartup(StartupEventArgs e)
    {
        // The out flag is false when another process already created this named mutex, which is
        // how a second launch is detected.
        _single = new Mutex(true, @"HeadlinerKaraoke.SingleInstance", out bool first);
        if (!first)
        {
            BrandBox.Show("Headliner Karaoke is already running.", "Headliner Karaoke");
            Shutdown();
            return;
        }

        DataBackup.ApplyPending();
        // UI-thread exceptions are logged, shown and marked handled so the dispatcher keeps
        // running; a failed log write is swallowed so the handler itself cannot throw.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                File.AppendAllText(Path.Combine(HostSettings.DataFolder, "crash.log"),
                    DateTime.Now + "\n" + args.Exception + "\n\n");
            }
            catch { }
            BrandBox.Show("Something went wrong, but the program is still running:\n\n" + args.Exception.Message,
                "Headliner Karaoke");
            args.Handled = true;
        };
        // Exceptions off the UI thread cannot be cancelled here, so this only traces and logs them
        // before the process ends.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Splash.Trace("FATAL: " + args.ExceptionObject);
            try
            {
                File.AppendAllText(Path.Combine(HostSettings.DataFolder, "crash.log"),
                    DateTime.Now + "\nFATAL (ends the program)\n" + args.ExceptionObject + "\n\n");
            }
            catch { }
        };
        // An exception on background work is traced and observed — never a process kill
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Splash.Trace("task error: " + args.Exception.GetBaseException().Message);
            args.SetObserved();
        };

        Splash.Trace("---- start ----");
        // The splash card's licence line comes from the same licence HostServices reads.
        var licence = new LicenseState(LicenseProduct.HeadlinerKaraoke, HostServices.LicenceFolder(LicenseProduct.HeadlinerKaraoke));
        // The registration line is set only for a licensed state.
        if (licence.IsLicensed) Splash.RegistrationLine = "Registered to " + licence.Status().Name;
        Splash.Begin();
        Splash.Step("Starting up", 0.04,
            "Tuning the microphones...", "Plugging in the disco ball...", "Finding the good chair...");

        // Colors must exist before the first window — XAML resolves them at parse time
        ThemeManager.ApplyDefault();

        // windows treat the wheel as scrolling the page unless a list steals it —
        // every list scrolls one item per detent instead
        EventManager.RegisterClassHandler(typeof(ListBox), UIElement.PreviewMouseWheelEvent, new System.Windows.Input.MouseWheelEventHandler(OnListWheel));
        // one handler for every window's caption buttons — no per-window wiring
        EventManager.RegisterClassHandler(typeof(Window), System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
            new RoutedEventHandler((sender, ev) =>
            {
                // Class handlers fire for windows on any dispatcher, so only windows on this
                // application's thread are handled. Buttons are matched by their string Tag; a
                // template opts in by tagging its caption buttons, and any other click passes
                // through unhandled.
                if (sender is not Window w || w.Dispatcher != Dispatcher) return;
                if (ev.OriginalSource is not Button b || b.Tag is not string tag) return;
                if (tag == "CapClose") { ev.Handled = true; w.Close(); }
                else if (tag == "CapMin") { ev.Handled = true; w.WindowState = WindowState.Minimized; }
                else if (tag == "CapMax") { ev.Handled = true; w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
            }));
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, ev) =>
        {
            // centered windows (dialogs) grow their resize border only while
            // maximized — Padding lands then and comes off when restored
            if (sender is not Window w || w.Dispatcher != Dispatcher || w.Style == null
                || w.Style != TryFindResource("DialogWindow")) return;
            // Reruns on every state change, so the padding and the maximize glyph follow each
            // maximize and restore.
            void apply()
            {
                bool max = w.WindowState == WindowState.Maximized;
                w.Padding = max ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
                if (w.Template?.FindName("MaxGlyph", w) is TextBlock g) g.Text = max ? "\uE923" : "\uE922";
            }
            w.StateChanged += (_, _) => apply();
            apply();
            // A restored window is shrunk to the work area, then shifted left or up but never past
            // its left or top edge; e.g. with a 0–1920 work area, a 1000-wide window at Left 1200
            // moves to Left 920.
            if (w.WindowState == WindowState.Normal)
            {
                var area = SystemParameters.WorkArea;
                if (w.Width > area.Width) w.Width = area.Width;
                if (w.Height > area.Height) w.Height = area.Height;
                if (w.Left + w.Width > area.Right) w.Left = Math.Max(area.Left, area.Right - w.Width);
                if (w.Top + w.Height > area.Bottom) w.Top = Math.Max(area.Top, area.Bottom - w.Height);
            }
            // Build 22000 is the first Windows 11 build; older builds skip the DWM corner and
            // border calls, and a failed call is ignored.
            if (Environment.OSVersion.Version.Build >= 22000)
            {
                var h = new WindowInteropHelper(w).Handle;
                // The handle is zero while the window has no native window yet, and styling is
                // then skipped.
                if (h != IntPtr.Zero)
                {
                    int round = 3, color = 0x00FF6B2F; // DWMWCP_ROUNDSMALL; #2F6BFF in DWM's BGR layout
                    try
                    {
                        DwmSetWindowAttribute(h, 33, ref round, 4);
                        DwmSetWindowAttribute(h, 34, ref color, 4);
                    }
                    catch { }
                }
            }
        }));

        // When a secondary window closes, the main window comes back to the front
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, ev) =>
        {
            if (sender is not Window w || w.Dispatcher != Dispatcher) return;
            // _netted remembers windows already wired, so a repeated Loaded does not attach a
            // second pair of Closing and Closed handlers.
            if (w is Headliner.Host.MainWindow || w is AudienceWindow || _netted.TryGetValue(w, out _)) return;
            _netted.Add(w, new object());
            WindowState prior = WindowState.Normal;
            bool wasMin = false;
            // Closing records the main window's state. If it was minimized, nothing is restored or
            // activated later; otherwise the main window is activated at once.
            w.Closing += (_, _) =>
            {
                var main = System.Windows.Application.Current.MainWindow;
                if (main == null || !main.IsLoaded) return;
                wasMin = main.WindowState == WindowState.Minimized;
                prior = wasMin ? WindowState.Normal : main.WindowState;
                if (wasMin) return;
                try { main.Activate(); } catch { }
            };
            w.Closed += (_, _) =>
            {
                // Restore runs twice: once at Background priority after pending dispatcher work,
                // and again after 250 ms, so a minimize or focus change that lands after the first
                // pass is corrected by the second. The timer stops itself after one tick.
                Dispatcher.BeginInvoke(new Action(Restore), System.Windows.Threading.DispatcherPriority.Background);
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                t.Tick += (_, _) => { t.Stop(); Restore(); };
                t.Start();
            };
            void Restore()
            {
                if (wasMin) return;
                var main = System.Windows.Application.Current.MainWindow;
                if (main == null || !main.IsLoaded) return;
                // The main window returns to its recorded state only if it got minimized after the
                // close began; minimized audience windows are brought back to Normal as well.
                if (main.WindowState == WindowState.Minimized) main.WindowState = prior;
                foreach (var a in System.Windows.Application.Current.Windows.OfType<AudienceWindow>())
                    if (a.WindowState == WindowState.Minimized) a.WindowState = WindowState.Normal;
                try { main.Activate(); } catch { }
            }
        }));

        // The main window is created only after all class handlers are registered.
        base.OnStartup(e);
        var w = new MainWindow();
        MainWindow = w;
        Splash.Trace("main window created");
        w.Show();
        Splash.Trace("main window shown");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Closing the mutex handle frees the name for a later launch.
        _single?.Dispose();
        base.OnExit(e);
    }

    // Scroll lists one item per detent, not in page jumps
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, object> _netted = new();
    /// <summary>
    /// _wheelAcc sums wheel deltas until they reach a whole detent of 120; _wheelStamp is the
    /// timestamp of the last event.
    /// </summary>
    private static double _wheelAcc;
    private static int _wheelStamp;
    private static void OnListWheel(object sender, MouseWheelEventArgs e)
    {
        // Handled events and non-lists are ignored; the list's ScrollViewer must scroll by item
        // and have room to move, otherwise default scrolling runs.
        if (e.Handled || sender is not ListBox list) return;
        var sv = FindScroller(list);
        if (sv == null || !sv.CanContentScroll || sv.ScrollableHeight <= 0) return;
        // The sum resets after a 400 ms pause or a change of direction. Example: a touchpad
        // sending +40 three times reaches 120 for one detent, and the first two events are still
        // marked handled so the list does not scroll by default.
        if (e.Timestamp - _wheelStamp > 400 || Math.Sign(e.Delta) != Math.Sign(_wheelAcc)) _wheelAcc = 0;
        _wheelStamp = e.Timestamp;
        _wheelAcc += e.Delta;
        e.Handled = true;
        if (Math.Abs(_wheelAcc) < 120) return;
        // Wheel-up deltas are positive, so detents are subtracted from the offset: +240 gives 2,
        // moving up two items, and the remainder carries to the next event. The result is clamped
        // to 0..ScrollableHeight.
        int detents = (int)(_wheelAcc / 120);
        _wheelAcc -= detents * 120;
        sv.ScrollToVerticalOffset(Math.Clamp(sv.VerticalOffset - detents, 0, sv.ScrollableHeight));
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer in the visual tree, including d
    /// itself, or null when there is none.
    /// </summary>
    private static ScrollViewer? FindScroller(DependencyObject d)
    {
        if (d is ScrollViewer sv) return sv;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var r = FindScroller(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
            if (r != null) return r;
        }
        return null;
    }
}
