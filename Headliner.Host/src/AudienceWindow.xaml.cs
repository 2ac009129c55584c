using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinPt = System.Windows.Point;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;
using Microsoft.Win32;

namespace Headliner.Host
{
    /// <summary>The audience projection window: full-screen on a secondary display, else a floating window.</summary>
    public partial class AudienceWindow : Window
    {
        public static readonly string[] LineKeys = { "title", "sub", "line3", "line4", "next", "line5" };
        static readonly Dictionary<string, (string ch, string color, string text)> Builtins = new()
        {
            ["birthday"] = ("🎂", "#FF7AC8", "HAPPY BIRTHDAY!"), ["bomb"] = ("💣", "#FFB020", "BOOM!"),
            ["thumbsup"] = ("👍", "#FFD21F", "GREAT JOB!"), ["love"] = ("❤", "#FF4060", "WE LOVE IT!"),
            ["star"] = ("★", "#FFD21F", "SUPERSTAR!"),
        };
        static readonly Random Rng = new();
        readonly FrameBitmap _frame = new();
        readonly DispatcherTimer _demoTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
        string _demoWhy = "";

        [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hwnd, uint flags);
        [DllImport("user32.dll")] static extern nint MonitorFromPoint(Pt pt, uint flags);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
        [StructLayout(LayoutKind.Sequential)] struct Pt { public int X, Y; }
        string[]? _lastLines, _lastFonts;
        internal static readonly string[] CodeColors = { "", "#FFFFFF", "#FFE600", "#FF4040", "#6CC8FF", "#C8FF3C", "#FF9A1F", "#FF3C9B", "#DA70D6", "#FFD21F" };
        static readonly string[] ScrollerBorders = { "#2F6BFF", "#FFC400", "#19C46B", "#C8D0E0" };
        bool _floating, _reallyClose, _forceFloating;
        int _clockState;
        double[]? _savedBounds;

        public AudienceWindow()
        {
            InitializeComponent();
            MinWidth = 320; MinHeight = 240;
            Picture.Source = _frame.Bitmap;
            SizeChanged += delegate { ApplyScale(); ApplyOffsets(); };
            Loaded += delegate { ApplyScale(); };
            SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
            // keep the splash check alive independent of playback ticks
            _demoTimer.Tick += delegate { UpdateDemo(); };
            _demoTimer.Start();
            MouseLeftButtonDown += (_, e) =>
            {
                // DragMove throws unless the left button is down. The state check plus the empty
                // catch keep a late event from surfacing.
                if (_floating && WindowState == WindowState.Normal && e.ButtonState == MouseButtonState.Pressed)
                    try { DragMove(); } catch { }
            };
        }

        /// <summary>The floating window's bounds, or null when it is full-screen.</summary>
        public Rect? FloatingNow => _floating && WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : null;

        public void ForceClose() { _reallyClose = true; Close(); }

        void Borderless(bool resizable)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;
            // Read by ApplyFrame, so the field must be set before ApplyFrame runs.
            _frameFloating = resizable;
            ApplyFrame();
            // Only the floating window gets an 8-DIP resize border. Full screen removes the chrome
            // entirely.
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, resizable
                ? new System.Windows.Shell.WindowChrome
                {
                    CaptionHeight = 0, ResizeBorderThickness = new Thickness(8), GlassFrameThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false
                }
                : null);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyFrame();
        }

        /// <summary>The floating window's outline: DWM rounded corners and border colour on Windows 11, the FrameBorder before.</summary>
        void ApplyFrame()
        {
            // Windows 11 is detected as build 22000 or later. Older builds get the XAML
            // FrameBorder instead of DWM attributes.
            bool win11 = Environment.OSVersion.Version.Build >= 22000;
            try { FrameBorder.Visibility = _frameFloating && !win11 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; } catch { }
            if (!win11) return;
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // There is no handle before the source is created. OnSourceInitialized calls this
            // method again once there is one.
            if (h == IntPtr.Zero) return;
            int corner = _frameFloating ? 3 : 1;               // round small : do not round
            // COLORREF is laid out as 0x00BBGGRR, so #2F6BFF becomes 0x00FF6B2F.
            int border = _frameFloating ? 0x00FF6B2F : -2;     // #2F6BFF as COLORREF : no border colour
            try
            {
                DwmSetWindowAttribute(h, 33, ref corner, 4);   // window corner preference
                DwmSetWindowAttribute(h, 34, ref border, 4);   // border colour
            }
            catch { }
        }

        const double MinWatermarkScale = 0.3;
        public void SetWatermarkScale(double v)
        {
            // Keeps the watermark between 0.3× and 3× its design size.
            _wmScale = Math.Clamp(v, MinWatermarkScale, 3);
            ApplyWatermarkSize();
        }
        void ApplyWatermarkSize()
        {
            // Guards against the -1 sentinel that SetHeadings stores in _scale.
            var s = _scale > 0 ? _scale : 1;
            Watermark.MaxHeight = 56 * _wmScale * s;
            Watermark.MaxWidth = 140 * _wmScale * s;
            Watermark.Margin = new Thickness(20 * s);
        }

        /// <summary>Song-end countdown cue on the scroller's star: amber under a minute, red under 30 s, flashing under 15 s.</summary>
        public void SetCountdown(double? secondsLeft)
        {
            // Mapping examples: 45 s gives state 1 (amber), 20 s gives 2 (red), 10 s gives 3
            // (flashing), and null or over 60 s gives 0. The state is the only thing compared, so
            // repeated calls inside one band do nothing.
            int state = secondsLeft is double s ? (s <= 15 ? 3 : s <= 30 ? 2 : s <= 60 ? 1 : 0) : 0;
            if (state == _clockState) return;
            _clockState = state;
            StarCell.Background = null;
            var red = Color.FromRgb(208, 22, 30);
            if (state == 1) { StarCell.Background = new SolidColorBrush(Color.FromRgb(255, 194, 26)); return; }
            if (state >= 2)
            {
                var brush = new SolidColorBrush(red);
                StarCell.Background = brush;
                // Each flash cycle is 220 ms out and back, about 440 ms. Four cycles last about
                // 1.76 s. The flash restarts only when the state changes again.
                if (state == 3)
                    brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(red, Color.FromRgb(255, 255, 255), TimeSpan.FromMilliseconds(220))
                    { AutoReverse = true, RepeatBehavior = new RepeatBehavior(4) });
            }
        }

        public Rect? LastFloatingBounds { get; private set; }

        /// <summary>Full-screen on the secondary display when there is one (and floating isn't forced), else a floating window.</summary>
        public void Place(bool forceFloating, double[]? savedBounds)
        {
            _forceFloating = forceFloating;
            _savedBounds = savedBounds;
            var display = forceFloating ? null : Displays.Secondary();
            if (display != null) { GoFullScreenOn(display); return; }
            GoFloating();
        }
        void GoFullScreenOn(DisplayInfo d)
        {
            // Display coordinates are in device pixels. For example, a display at X = 1920 with a
            // 150% scale lands at 1280 DIPs, plus the 40-DIP inset.
            double px = 1 / VisualTreeHelper.GetDpi(this).DpiScaleX;     // device pixels → DIPs
            _floating = false;
            WindowState = WindowState.Normal;
            Borderless(false);
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = 800; Height = 600;
            Left = d.X * px + 40; Top = d.Y * px + 40;       // land on the display first, then maximize there
            WindowStyle = WindowStyle.None;
            // Maximizing happens after the window is positioned, so it maximizes on the display it
            // was moved onto.
            WindowState = WindowState.Maximized;
            Hint.Visibility = System.Windows.Visibility.Collapsed;
        }
        void GoFloating()
        {
            _floating = true;
            WindowState = WindowState.Normal;
            Borderless(true);
            WindowStartupLocation = WindowStartupLocation.Manual;
            var b = _savedBounds;
            // Saved bounds are used only when they are at least 240×180 and overlap the virtual
            // screen by more than 50 DIPs on each axis. Any other saved bounds fall back to the
            // default corner.
            bool usable = b != null && b.Length == 4 && b[2] >= 240 && b[3] >= 180
                && b[0] + b[2] > SystemParameters.VirtualScreenLeft + 50
                && b[0] < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
                && b[1] + b[3] > SystemParameters.VirtualScreenTop + 50
                && b[1] < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50;
            if (usable) { Left = b![0]; Top = b[1]; Width = b[2]; Height = b[3]; }
            else
            {
                var wa = SystemParameters.WorkArea;
                Width = 640; Height = 480;
                // Places the window 40 DIPs in from the bottom-right of the primary work area.
                Left = wa.Right - Width - 40; Top = wa.Bottom - Height - 40;
            }
            Hint.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>True when the floating window is too small or has wandered off every screen.</summary>
        public bool NeedsRescue()
        {
            if (!_floating || WindowState != WindowState.Normal) return false;
            // Smaller limits than GoFloating's 240×180, so a window that was only slightly shrunk
            // is left alone.
            if (ActualWidth < 200 || ActualHeight < 150) return true;
            return Left + ActualWidth < SystemParameters.VirtualScreenLeft + 50
                || Left > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
                || Top + ActualHeight < SystemParameters.VirtualScreenTop + 50
                || Top > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50;
        }
        public void Rescue()
        {
            var wa = SystemParameters.WorkArea;
            Width = 640; Height = 480;
            Left = wa.Right - Width - 40; Top = wa.Bottom - Height - 40;
            Show(); Activate();
        }
        void OnDisplaysChanged(object? sender, EventArgs e)
        {
            // Place runs on the dispatcher, after the event returns. The window is rebuilt only
            // when it is loaded and floating isn't forced; a floating window keeps where it is now.
            Dispatcher.BeginInvoke(new Action(() => { if (!_forceFloating && IsLoaded) Place(false, FloatingNow is Rect r ? new[] { r.X, r.Y, r.Width, r.Height } : _savedBounds); }));
        }
        protected override void OnClosed(EventArgs e)
        {
            // The event is static, and a running timer is held by the dispatcher, so without these
            // two lines they would keep a closed window reachable.
            SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
            _demoTimer.Stop();
            base.OnClosed(e);
        }
        /// <summary>Closing only hides the window (ForceClose really closes it); the floating size is kept for next time.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Recorded before the cancel check, so a hide also keeps the latest floating size.
            if (FloatingNow is Rect fb) LastFloatingBounds = fb;
            // Only ForceClose lets the close go through. Every other close hides the window and
            // keeps it reusable.
            if (!_reallyClose) { e.Cancel = true; Hide(); return; }
            base.OnClosing(e);
        }

        public void Raise()
        {
            if (!IsVisible || WindowState == WindowState.Minimized) return;
            // Setting and clearing Topmost brings the window forward without leaving it always on
            // top.
            Topmost = true; Topmost = false;
        }
        public bool BitShowing => BitHost.Visibility == System.Windows.Visibility.Visible;
        DispatcherTimer? _bitTimer, _gifTimer;
        Action? _bitEnded;
        MediaElement? _bitVideo;
        public bool ShowBit(BitSlot slot, Action ended, out string error)
        {
            error = null;
            // Hiding the previous clip first runs that clip's ended callback before the new one is
            // stored.
            HideBit();
            try
            {
                UIElement content;
                // "builtin:" is 8 characters; the rest is the clip name. A Bits/<name>.gif next to
                // the app takes precedence over the drawn card.
                var gifPath = slot.Path.StartsWith("builtin:") ? System.IO.Path.Combine(AppContext.BaseDirectory, "Bits", slot.Path.Substring(8) + ".gif") : null;
                if (gifPath is not null && File.Exists(gifPath)) content = GifView(gifPath);
                else if (slot.Path.StartsWith("builtin:") && Builtins.TryGetValue(slot.Path.Substring(8), out var b)) content = BuiltinCard(b.ch, b.color, b.text);
                else
                {
                    var p = slot.Path;
                    // A missing file reports an error and returns false without touching BitHost.
                    if (!File.Exists(p)) { error = "the file is missing: " + p; return false; }
                    if (slot.Kind == "video")
                    {
                        // Clips play muted, so they never compete with the song's audio.
                        var v = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, IsMuted = true, Volume = 0, Stretch = Stretch.Uniform, Margin = new Thickness(24) };
                        v.MediaFailed += (_, __) => HideBit();
                        v.Source = new Uri(p); v.Play(); _bitVideo = v; content = v;
                    }
                    else if (p.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                        content = GifView(p);
                    else
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.UriSource = new Uri(p); bi.EndInit(); bi.Freeze();
                        var img = new System.Windows.Controls.Image { Source = bi, Stretch = Stretch.Uniform, Margin = new Thickness(24) };
                        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                        content = img;
                    }
                }
                BitHost.Children.Clear(); BitHost.Children.Add(content); BitHost.Visibility = System.Windows.Visibility.Visible;
                _bitEnded = ended;
                // Any requested duration is held to 1–15 s. A video clip is cut when this timer
                // fires, even if it hasn't finished.
                _bitTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Clamp(slot.Seconds, 1, 15)) };
                _bitTimer.Tick += (_, _) => HideBit();
                _bitTimer.Start();
                return true;
            }
            catch (Exception e) { error = e.Message; HideBit(); return false; }
        }
        public void HideBit()
        {
            _bitTimer?.Stop(); _bitTimer = null;
            _gifTimer?.Stop(); _gifTimer = null;
            try { _bitVideo?.Stop(); _bitVideo?.Close(); } catch { }
            _bitVideo = null; BitHost.Children.Clear(); BitHost.Visibility = System.Windows.Visibility.Collapsed;
            // The callback is cleared before it is invoked, so it runs at most once even if
            // HideBit is re-entered from inside it.
            var e = _bitEnded; _bitEnded = null; e?.Invoke();
        }
        UIElement BuiltinCard(string glyph, string color, string caption)
        {
            var brush = (Brush)new BrushConverter().ConvertFromString(color)!;
            var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol"), FontSize = 260, Foreground = brush, HorizontalAlignment = HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock
            {
                Text = caption, FontSize = 90, FontWeight = FontWeights.ExtraBold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 18, ShadowDepth = 4, Opacity = .9 }
            });
            var vb = new Viewbox { Child = sp, Margin = new Thickness(40), Stretch = Stretch.Uniform, RenderTransformOrigin = new WinPt(.5, .5) };
            var tr = new ScaleTransform(.3, .3); vb.RenderTransform = tr;       // pop-in; Bits/*.gif can replace any of these builtins
            var grow = new DoubleAnimation(.3, 1, TimeSpan.FromMilliseconds(450)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .6 } };
            tr.BeginAnimation(ScaleTransform.ScaleXProperty, grow); tr.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            return vb;
        }
        UIElement GifView(string file)
        {
            var img = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, Margin = new Thickness(24) };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            var frames = new List<(BitmapSource img, int ms)>();
            try
            {
                var dec = new GifBitmapDecoder(new Uri(file), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                int cw = 0, ch = 0;
                try { var md = dec.Metadata; cw = Convert.ToInt32(md.GetQuery("/logscrdesc/Width")); ch = Convert.ToInt32(md.GetQuery("/logscrdesc/Height")); } catch { }
                // When the screen descriptor can't be read, the frames are composited into frame
                // 0's size.
                if (cw <= 0 || ch <= 0) { cw = dec.Frames[0].PixelWidth; ch = dec.Frames[0].PixelHeight; }       // bad descriptor — draw into the frame-0 size
                BitmapSource? canvas = null;        // the animated "screen"
                foreach (var f in dec.Frames)
                {
                    int left = 0, top = 0, delay = 10, disposal = 0;        // GIF default: 100 ms, "do not dispose"
                    if (f.Metadata is BitmapMetadata frameMeta)
                    {
                        try { left = Convert.ToInt32(frameMeta.GetQuery("/imgdesc/Left")); top = Convert.ToInt32(frameMeta.GetQuery("/imgdesc/Top")); } catch { }
                        try { delay = Convert.ToInt32(frameMeta.GetQuery("/grctlext/Delay")); } catch { }
                        try { disposal = Convert.ToInt32(frameMeta.GetQuery("/grctlext/Disposal")); } catch { }   // 2 = restore to background
                    }
                    var dv = new DrawingVisual();
                    using (var dc = dv.RenderOpen())
                    {
                        // Each frame is drawn over the previous composite, because GIF frames can
                        // be partial patches at an offset.
                        if (canvas is not null) dc.DrawImage(canvas, new System.Windows.Rect(0, 0, cw, ch));
                        dc.DrawImage(f, new System.Windows.Rect(left, top, f.PixelWidth, f.PixelHeight));
                    }
                    var shot = new RenderTargetBitmap(cw, ch, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    shot.Render(dv); shot.Freeze();
                    // GIF delays are in hundredths of a second. Delays of 0 or 1 become 20 ms; a
                    // delay of 5 becomes 50 ms.
                    frames.Add((shot, Math.Max(delay, 2) * 10));
                    canvas = disposal == 2 ? null : shot;       // Restore to Background → fresh canvas; anything else keeps the screen
                }
            }
            catch { }
            // When decoding yields no frames, the file is shown as a still picture.
            if (frames.Count == 0) { img.Source = new BitmapImage(new Uri(file)); return img; }  // decoder fallback
            img.Source = frames[0].img;
            if (frames.Count > 1)
            {
                int i = 0;
                // Stored in _gifTimer so that HideBit stops the animation along with the clip.
                _gifTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(frames[0].ms) };
                // The interval is reset on every tick, so each frame is held for its own delay.
                // Frame 0's delay is set when the timer is created.
                _gifTimer.Tick += (_, _) => { i = (i + 1) % frames.Count; img.Source = frames[i].img; _gifTimer!.Interval = TimeSpan.FromMilliseconds(frames[i].ms); };
                _gifTimer.Start();
            }
            return img;
        }

        /// <summary>Heartbeat from the console: the splash shows only when demo mode is on AND a song is actually playing AND
        /// this window is shown.</summary>
        public void SetDemoPlaying(bool playing)
        {
            if (playing == _demoPlaying) return;
            _demoPlaying = playing;
            UpdateDemo();
        }
        bool _demoMode;
        bool _demoPlaying;
        public bool DemoMode { get => _demoMode; set { _demoMode = value; UpdateDemo(); } }

        /// <summary>True when this window is on a display other than the primary.</summary>
        bool OnExternalDisplay()
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return false;
            // The primary monitor is the one containing the desktop origin (0,0).
            nint me = MonitorFromWindow(h, 2 /*DEFAULTTONEAREST*/), primary = MonitorFromPoint(new Pt { X = 0, Y = 0 }, 1 /*PRIMARY*/);
            return me != IntPtr.Zero && me != primary;
        }
        void UpdateDemo()
        {
            var show = false; var why = "";
            try
            {
                bool ext = OnExternalDisplay();
                // The external-display result is logged but doesn't decide whether the overlay
                // shows.
                show = DemoMode && IsVisible && _demoPlaying;   // songLongEnough == a song is actually playing right now
                why = $"demoMode={DemoMode}, songLongEnough={_demoPlaying}, visible={IsVisible}, onExternalDisplay={ext}, " +
                      $"window at {Left:0},{Top:0} size {ActualWidth:0}x{ActualHeight:0}, state {WindowState}";
            }
            catch (Exception e) { why = "check failed: " + e.Message; }
            // Logs only when the condition text changes. The 700 ms timer would otherwise write a
            // line every tick.
            if (why != _demoWhy)
            {
                _demoWhy = why;
                Splash.Trace("demo splash: " + (show ? "SHOWN" : "hidden") + " (" + why + ")");  // logged only when a check condition changes
            }
            DemoOverlay.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        double _wmScale = 1;
        Color _barColor = Colors.Black;
        readonly double[] _lineSize = { 64, 30, 26, 30, 22, 36 };    // each heading line's font size, then the singer name's; scaled at render time
        readonly HashSet<string> _hidden = new();
        Dictionary<string, double[]> _offsets = new();    // key → [dx, dy] as fractions of the window size, applied as a transform after scaling
        int _entry, _exit, _entryMs = 600, _exitMs = 600, _animGen, _idleGen;
        public event Action? ScrollPassCompleted;
        bool _exiting; DateTime _exitAt, _scrollLast;
        bool _scrollHooked; (List<ScrollSeg> segs, bool visible, bool top, double speed, string font, string color, int theme)? _lastScroller; TimeSpan _scrollLastRt;
        string _scrollSig = ""; double _scrollW, _scrollView, _scrollX = double.NaN, _scrollSpeed = 3, _scale = 1;
        readonly TranslateTransform _scrollTx = new();      // the scroller paints itself from a bitmap cache + this shift
        double _scrollFont = -1; bool _scrollNeedMeasure = true;            // the width is measured only when its inputs change
        SlideshowSurface? _slides;
        DjVideoMirror? _video; bool _videoOn;    // live DJ-video mirror

        public void ShowVideoFrame(System.Windows.Media.ImageSource src)
        {
            // The fade runs when the picture was hidden, or when it interrupts an exit transition.
            bool fade = Picture.Visibility != System.Windows.Visibility.Visible || _exiting; _exiting = false;
            // A new frame cancels any credits fade or idle entry, so the live picture wins.
            CancelOutro(); ResetIdle();
            if (!ReferenceEquals(Picture.Source, src)) Picture.Source = src;
            Picture.Visibility = System.Windows.Visibility.Visible; IdlePanel.Visibility = System.Windows.Visibility.Collapsed; Hint.Visibility = System.Windows.Visibility.Collapsed;
            BarFill.Fill = Brushes.Black; _barColor = Colors.Black; BarFill.Visibility = System.Windows.Visibility.Visible;       // video frames carry no chroma — matte goes black
            if (fade) Transition(_entry, _entryMs, true, null);
        }

        /// <summary>The frame's most common colour on a coarse sample grid — the matte for the letterbox bars.</summary>
        static Color BackgroundOf(byte[] rgba)
        {
            var counts = new Dictionary<int, int>();
            int best = 0, bestCount = 0;
            // The sample grid is 12 rows (y = 4…202, step 18) by 15 columns (x = 4…284, step 20),
            // giving 180 samples. Alpha is ignored. When counts tie, the colour that reached the
            // count first wins.
            for (int y = 4; y < 216; y += 18)
                for (int x = 4; x < 300; x += 20)
                {
                    int p = (y * 300 + x) * 4;
                    // Packs R, G and B into one int key, 0xRRGGBB, for counting.
                    int rgb = rgba[p] << 16 | rgba[p + 1] << 8 | rgba[p + 2];
                    int n = counts.GetValueOrDefault(rgb) + 1;
                    counts[rgb] = n;
                    if (n > bestCount) { bestCount = n; best = rgb; }
                }
            return Color.FromRgb((byte)(best >> 16), (byte)(best >> 8), (byte)best);
        }

        public void ShowFrame(StageFrame f)
        {
            bool fade = Picture.Visibility != System.Windows.Visibility.Visible || _exiting; _exiting = false;
            CancelOutro(); ResetIdle();
            if (!ReferenceEquals(Picture.Source, _frame.Bitmap)) Picture.Source = _frame.Bitmap;
            // An unchanged frame skips the copy and the return also skips the entry fade. The
            // picture's visibility is left as it was.
            if (!f.Changed) return;
            _frame.Update(f);
            var bg = BackgroundOf(f.Rgba);
            // A new brush is created only when the matte colour changes, or when the bars were
            // hidden.
            if (bg != _barColor || BarFill.Visibility != System.Windows.Visibility.Visible)
            {
                _barColor = bg;
                BarFill.Fill = new SolidColorBrush(bg);
            }
            // With Fill or Stretch scaling the picture covers the window, so the bars are hidden.
            BarFill.Visibility = Picture.Stretch == Stretch.Uniform ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;   // bars only show around a fitted picture
            Picture.Visibility = System.Windows.Visibility.Visible; IdlePanel.Visibility = System.Windows.Visibility.Collapsed; Hint.Visibility = System.Windows.Visibility.Collapsed;
            if (fade) Transition(_entry, _entryMs, true, null);
        }

        public void SetBanner(string? text) { Banner.Visibility = string.IsNullOrEmpty(text) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; BannerText.Text = text ?? ""; }

        /// <summary>Loads a picture file; null when the path is empty, missing or unreadable.</summary>
        static BitmapImage? LoadPicture(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                var bi = new BitmapImage();
                bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.UriSource = new Uri(path); bi.EndInit(); bi.Freeze();
                return bi;
            }
            catch { return null; }
        }
        /// <summary>The audience backdrop and watermark. Backdrop sizing: 0 = Fill, 1 = actual size, 2 = Stretch, 3 = Fit.
        /// Watermark: 0 = the app logo, 1 = a picture of the host's choosing (the logo when it's gone), 2 = none, in a chosen corner.</summary>
        public void SetLook(bool useBackdrop, string? backdropPath, int sizing, int wmMode, string? wmPath, int corner)
        {
            // When the backdrop is off, or its file can't be loaded, the backdrop is collapsed.
            var bd = useBackdrop ? LoadPicture(backdropPath!) : null;
            Backdrop.Source = bd; Backdrop.Visibility = bd is not null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Backdrop.Stretch = sizing switch { 1 => Stretch.None, 2 => Stretch.Fill, 3 => Stretch.Uniform, _ => Stretch.UniformToFill };
            Backdrop.HorizontalAlignment = HorizontalAlignment.Center; Backdrop.VerticalAlignment = VerticalAlignment.Center;
            var wm = wmMode == 1 ? LoadPicture(wmPath!) : null;
            // In mode 2, wm stays null and the watermark is collapsed.
            if (wmMode == 0 || (wmMode == 1 && wm is null))
                wm = new BitmapImage(new Uri("pack://application:,,,/Assets/HeadlinerStar.png"));   // the app logo (or the fallback when the chosen picture is gone)
            Watermark.Source = wm; Watermark.Visibility = wm is not null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Corner values: 0 = bottom-right, 1 = bottom-left, 2 = top-right, 3 = top-left.
            Watermark.HorizontalAlignment = corner is 1 or 3 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            Watermark.VerticalAlignment = corner is 2 or 3 ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        }

        /// <summary>Heading strings + "family|size" fonts, the sixth for the singer name; an empty string or missing index puts the starting font back.</summary>
        public void SetHeadings(string[] lines, string[] fonts)
        {
            var boxes = new[] { IdleTitle, IdleSub, IdleLine3, IdleLine4, IdleLine5, IdleNext };
            var defSize = new[] { 64.0, 30, 26, 30, 22, 36 };
            for (int i = 0; i < boxes.Length; i++)
            {
                var t = i < lines.Length ? lines[i] : null;
                // Line 0 always shows, falling back to the product title. Other blank lines
                // collapse. The singer name (the last box) keeps the text ShowIdle gives it.
                if (i < 5)
                {
                    boxes[i].Text = IsRealHeading(t) ? t!.Trim() : (i == 0 ? "Headliner Karaoke" : "");   // placeholder headings count as none
                    boxes[i].Visibility = boxes[i].Text.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                var f = i < fonts.Length ? fonts[i] : null;
                // An empty font puts back the starting look: the window's face, the XAML size and weight.
                var (family, size, bold, italic) = FontPickerWindow.Parse(f, FontFamily.Source, defSize[i], i is 0 or 5);
                try { boxes[i].FontFamily = new System.Windows.Media.FontFamily(family); } catch { }
                boxes[i].FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
                boxes[i].FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
                // The unscaled size is stored; ApplyScale multiplies it by the window scale.
                _lineSize[i] = size;
            }
            _lastLines = lines; _lastFonts = fonts;
            // Without the -1 sentinel, an unchanged window size would skip applying the new font
            // sizes.
            _scale = -1;                                       // force ApplyScale to re-apply the font sizes
            ApplyScale();
            UpdateLine4(); ApplyOffsets();
        }

        /// <summary>A heading counts only when it isn't blank or one of the template placeholders.</summary>
        internal static bool IsRealHeading(string? t) =>
            !string.IsNullOrWhiteSpace(t) && !t.StartsWith("Your Heading") && !t.StartsWith("Your Sub-Heading") && !t.StartsWith("Select \"File");

        /// <summary>Up-next shows on the wait screen, so the handle row hides until there's somebody to bring up.</summary>
        void UpdateLine4()
        {
            // The handle row needs both its own text and an up-next name.
            IdleLine4.Visibility = IdleLine4.Text.Length > 0 && IdleNext.Text.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ApplyHidden();
        }
        TextBlock[] LineBoxes => new[] { IdleTitle, IdleSub, IdleLine3, IdleLine4, IdleNext, IdleLine5 };

        /// <summary>Per-stage layout: element nudges as fractions of the window size (so they hold at any display
        /// scale/resolution) plus hidden lines.</summary>
        public void SetLayout(Dictionary<string, double[]> offsets, IEnumerable<string> hidden)
        {
            _offsets = offsets ?? new Dictionary<string, double[]>();
            _hidden.Clear(); foreach (var k in hidden ?? System.Array.Empty<string>()) _hidden.Add(k);
            // Replays the last headings, so the sizes and visibility are recomputed with the new
            // hidden set.
            if (_lastLines is not null) SetHeadings(_lastLines, _lastFonts ?? System.Array.Empty<string>());   // re-scale sizes to the real window + apply offsets
            else { ApplyHidden(); ApplyOffsets(); }
        }

        /// <summary>Nudges only; the hidden lines stay as they are.</summary>
        public void SetOffsets(Dictionary<string, double[]> offsets) { _offsets = offsets ?? new Dictionary<string, double[]>(); ApplyOffsets(); }

        void ApplyHidden()
        {
            var boxes = LineBoxes;
            for (int i = 0; i < boxes.Length; i++)
                if (_hidden.Contains(LineKeys[i])) boxes[i].Visibility = System.Windows.Visibility.Collapsed;
            // Shows the up-next line whenever it isn't hidden, even when its text is empty.
            if (!_hidden.Contains("next")) IdleNext.Visibility = System.Windows.Visibility.Visible;
        }
        void ApplyOffsets()
        {
            // Offsets are fractions of the window size, so they are skipped before layout. For
            // example, 0.05 on a 1920-wide window shifts 96 DIPs.
            if (ActualWidth < 50 || ActualHeight < 50) return;
            var boxes = LineBoxes;
            for (int i = 0; i < boxes.Length; i++)
            {
                // A zero offset, or one with fewer than two values, resets the element to no
                // transform.
                if (_offsets.TryGetValue(LineKeys[i], out var o) && o.Length >= 2 && (o[0] != 0 || o[1] != 0))
                    boxes[i].RenderTransform = new TranslateTransform(o[0] * ActualWidth, o[1] * ActualHeight);
                else boxes[i].RenderTransform = Transform.Identity;
            }
            if (_offsets.TryGetValue("watermark", out var w) && w.Length >= 2 && (w[0] != 0 || w[1] != 0))
                Watermark.RenderTransform = new TranslateTransform(w[0] * ActualWidth, w[1] * ActualHeight);
            else Watermark.RenderTransform = Transform.Identity;
        }

        /// <summary>A show's project settings: picture scaling (0 = Fit, 1 = Fill, 2 = Stretch) and the entry/exit transitions.</summary>
        public void SetPlayback(int scaling, int entry, int entryMs, int exit, int exitMs)
        {
            Picture.Stretch = scaling switch { 1 => Stretch.UniformToFill, 2 => Stretch.Fill, _ => Stretch.Uniform };
            // Durations are held to 0–5000 ms. Under 30 ms, Transition shows the element as-is.
            _entry = entry; _entryMs = Math.Clamp(entryMs, 0, 5000); _exit = exit; _exitMs = Math.Clamp(exitMs, 0, 5000);
        }
        /// <summary>
        /// Kinds 7 and above pick a random kind from 1–6. Kind 5 falls to the default slide.
        /// </summary>
        static int Pick(int kind) => kind < 7 ? kind : Rng.Next(1, 7);
        void Transition(int kind, int ms, bool enter, Action? done, FrameworkElement? target = null)
        {
            // The picture and the idle panel have separate generation counters, so an idle
            // transition can't cancel a picture one.
            bool pic = target is null; var el = target ?? Picture; int gen = pic ? ++_animGen : ++_idleGen;
            void resetEl() { el.BeginAnimation(UIElement.OpacityProperty, null); el.Opacity = 1; el.RenderTransform = Transform.Identity; }
            kind = Pick(kind);
            resetEl();
            // done runs synchronously here, so callers must be ready for it before Transition
            // returns.
            if (kind <= 0 || ms < 30 || ActualWidth < 50) { done?.Invoke(); return; }   // Off, too short or too small: show as-is
            var d = TimeSpan.FromMilliseconds(ms);
            double w = ActualWidth, h = ActualHeight;
            var tr = new TranslateTransform(); var sc = new ScaleTransform(1, 1); var rot = new RotateTransform(0);
            var group = new TransformGroup(); group.Children.Add(sc); group.Children.Add(rot); group.Children.Add(tr);
            el.RenderTransformOrigin = new WinPt(.5, .5); el.RenderTransform = group;
            // on completion the element is restored to opacity 1 and no transform; the first animation of a kind carries it
            DoubleAnimation? first = null;
            DoubleAnimation anim(double from, double to)
            {
                // Exits run the same path reversed, from the resting value to the offset, with
                // ease-in instead of ease-out.
                var a = new DoubleAnimation(enter ? from : to, enter ? to : from, d)
                { EasingFunction = new QuadraticEase { EasingMode = enter ? EasingMode.EaseOut : EasingMode.EaseIn } };
                if (first is null)
                {
                    first = a;
                    // guard: a later transition on the same element bumps its gen and leaves this animation to the newer one
                    a.Completed += (_, _) => { if (gen != (pic ? _animGen : _idleGen)) return; resetEl(); done?.Invoke(); };
                }
                return a;
            }
            switch (kind)
            {
                // The slide covers kinds 5 and any negative value that wasn't caught above. It
                // enters from one window height below.
                default/*Slide*/: tr.BeginAnimation(TranslateTransform.YProperty, anim(h, 0)); break;
                case 1/*Fade*/: el.BeginAnimation(UIElement.OpacityProperty, anim(0, 1)); break;
                case 2/*Swipe Left*/: tr.BeginAnimation(TranslateTransform.XProperty, anim(-w, 0)); break;
                case 3/*Swipe Right*/: tr.BeginAnimation(TranslateTransform.XProperty, anim(w, 0)); break;
                case 4/*Zoom*/:
                    sc.BeginAnimation(ScaleTransform.ScaleXProperty, anim(.1, 1)); sc.BeginAnimation(ScaleTransform.ScaleYProperty, anim(.1, 1));
                    el.BeginAnimation(UIElement.OpacityProperty, anim(0, 1)); break;
                case 6/*Spiral*/:
                    rot.BeginAnimation(RotateTransform.AngleProperty, anim(-200, 0));
                    sc.BeginAnimation(ScaleTransform.ScaleXProperty, anim(.15, 1)); sc.BeginAnimation(ScaleTransform.ScaleYProperty, anim(.15, 1));
                    el.BeginAnimation(UIElement.OpacityProperty, anim(0, 1)); break;
            }
        }

        /// <summary>One tick of the scroller: a bitmap-cached, measure-once text run shifted on a rendering-paced timer —
        /// never a WPF animation of the vector text.</summary>
        void ScrollStep(object? sender, EventArgs e)
        {
            var now = (e as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
            // Rendering can fire more than once with the same RenderingTime. Skipping repeats
            // keeps the speed independent of how often the event is raised.
            if (now != TimeSpan.Zero && now == _scrollLastRt) return;      // already stepped for this frame
            // The step is capped at 0.1 s, so after a stall the text jumps at most one tenth of a
            // second's travel instead of leaping across the view. The first step assumes one 60 Hz
            // frame.
            double dt = _scrollLastRt == TimeSpan.Zero ? 1 / 60.0 : Math.Min(.1, Math.Max(0, (now - _scrollLastRt).TotalSeconds));
            _scrollLastRt = now;
            if (Scroller.Visibility != System.Windows.Visibility.Visible) return;
            var view = ScrollerCanvas.ActualWidth;
            // Measuring walks the layout, so it runs only when the text, the view width or the
            // font size has changed.
            if (_scrollNeedMeasure || view != _scrollView || ScrollTextBlock.FontSize != _scrollFont)   // layout walk only on real width changes
            {
                _scrollNeedMeasure = false; _scrollView = view; _scrollFont = ScrollTextBlock.FontSize;
                ScrollTextBlock.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                _scrollW = ScrollTextBlock.DesiredSize.Width;
                Canvas.SetLeft(ScrollTextBlock, 0);
                // Centres the text vertically in the canvas and never places it above the top
                // edge.
                Canvas.SetTop(ScrollTextBlock, Math.Max(0, (ScrollerCanvas.ActualHeight - ScrollTextBlock.DesiredSize.Height) / 2));
                ScrollTextBlock.RenderTransform = _scrollTx;
                // bitmap cache, capped below the texture size limit; wider text still slides, uncached
                double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
                // The cache width is in device pixels, so the DIP width is multiplied by the DPI
                // scale. For example, 4000 DIPs at 150% is 6000 pixels and is cached; 6000 DIPs at
                // 150% is 9000 pixels and is not.
                ScrollTextBlock.CacheMode = _scrollW * dpi <= 7800 ? new BitmapCache(dpi) : null;
            }
            // The pass-completed event fires only on a wrap, when the text has fully left the left
            // edge (x below minus its width), never on the first entry while _scrollX is still
            // NaN. One full pass therefore covers the view width plus the text width.
            if (double.IsNaN(_scrollX) || _scrollX < -_scrollW) { bool wrapped = !double.IsNaN(_scrollX); _scrollX = view; if (wrapped) ScrollPassCompleted?.Invoke(); }   // entering from the right edge
            // Worked example: speed 3 at scale 1 moves 3 × 45 = 135 DIPs a second. At 60 frames a
            // second that is 2.25 DIPs a frame; at scale 1.5 it is 202.5 DIPs a second.
            _scrollX -= _scrollSpeed * 45 * _scale * dt;    // design units/sec, scaled to the window
            _scrollTx.X = _scrollX;
        }

        /// <summary>Scales the fixed 960×720 design to the window.</summary>
        void ApplyScale()
        {
            // Before layout, or at a tiny size, the current scale is kept.
            if (ActualWidth < 50 || ActualHeight < 50) return;
            // The window is fitted to the 960×720 design by its tighter side. For example,
            // 1920×1080 gives min(2, 1.5) = 1.5 and 640×480 gives 0.667. The result is clamped to
            // 0.35–5.
            var s = Math.Clamp(Math.Min(ActualWidth / 960, ActualHeight / 720), .35, 5);
            // Changes under 1.5% are ignored so small resizes don't rebuild everything.
            // SetHeadings sets _scale to -1 to get past this check.
            if (Math.Abs(s - _scale) < .015) return;
            _scale = s;
            Scroller.Height = 74 * s;
            Scroller.CornerRadius = new CornerRadius(34 * s);
            // The border never gets thinner than 2 DIPs, however small the window.
            Scroller.BorderThickness = new Thickness(Math.Max(2, 5 * s));
            Scroller.Margin = new Thickness(14 * s, 8 * s, 14 * s, 12 * s);
            ScrollTextBlock.FontSize = 30 * s;
            Canvas.SetTop(ScrollTextBlock, 6 * s);
            if (Scroller.Child is Grid g && g.Children.OfType<Border>().FirstOrDefault()?.Child is System.Windows.Controls.Image star)
                star.Height = 46 * s;
            IdleTitle.FontSize = _lineSize[0] * s;
            IdleSub.FontSize = _lineSize[1] * s;
            IdleLine3.FontSize = _lineSize[2] * s;
            IdleLine4.FontSize = _lineSize[3] * s;
            IdleLine5.FontSize = _lineSize[4] * s;
            IdleNext.FontSize = _lineSize[5] * s;
            BannerText.FontSize = 26 * s;
            // The hint text never shrinks below 10 DIPs.
            Hint.FontSize = Math.Max(10, 12 * s);
            ApplyWatermarkSize();
            IdlePanel.Padding = new Thickness(52 * s, 30 * s, 52 * s, 30 * s);
            IdlePanel.CornerRadius = new CornerRadius(28 * s);
            // The scroller's inline art is sized from the font size when it is built. Clearing the
            // signature forces SetScroller to recreate the art at the new scale.
            if (_lastScroller is { } last)      // rebuild the scroller so its art follows the new size
            {
                _scrollSig = "";
                SetScroller(last.segs, last.visible, last.top, last.speed, last.font, last.color, last.theme);
            }
        }

        public void SetScroller(List<ScrollSeg> segs, bool visible, bool top, double speed, string fontName, string defaultColor, int theme = 0)
        {
            // the scroller paints itself from a cached bitmap + a shifted transform — never a per-frame WPF animation of the vector text (see ScrollStep)
            _lastScroller = (segs, visible, top, speed, fontName, defaultColor, theme);
            Scroller.Visibility = visible && segs.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Grid.SetRow(Scroller, top ? 0 : 2);
            // The theme is clamped into the table, so any int picks a valid border colour.
            Scroller.BorderBrush = (Brush)new BrushConverter().ConvertFromString(ScrollerBorders[Math.Clamp(theme, 0, ScrollerBorders.Length - 1)])!;
            // Speed is clamped to 1–10 before it is used as a multiplier in ScrollStep.
            _scrollSpeed = Math.Clamp(speed, 1, 10);
            // The signature covers only the text, styles, font and default colour. Changes to
            // visibility, position, speed or theme are applied above and never cause a rebuild or
            // a re-measure.
            var sig = string.Concat(segs.Select(s => $"{s.Color}{(s.Bold ? "b" : "")}{(s.Italic ? "i" : "")}{(s.Underline ? "u" : "")}:{s.Text}|")) + fontName + defaultColor;
            // An unchanged signature keeps the current scroll position, so the ticker doesn't
            // restart.
            if (sig == _scrollSig) return;
            _scrollSig = sig; _scrollNeedMeasure = true;
            ScrollTextBlock.FontFamily = new System.Windows.Media.FontFamily(fontName);
            ScrollTextBlock.Inlines.Clear();
            var def = (Brush)new BrushConverter().ConvertFromString(defaultColor)!;
            foreach (var seg in segs)
            {
                // A colour code of 0, a negative code or a code past the table uses the default
                // colour. Codes 1–9 index CodeColors.
                var col = seg.Color > 0 && seg.Color < CodeColors.Length ? (Brush)new BrushConverter().ConvertFromString(CodeColors[seg.Color])! : def;
                foreach (var (piece, art) in CelebrationArt.Split(seg.Text))   // tagged pieces → vector art (see CelebrationArt)
                {
                    // When Create returns no element, the tagged piece falls through and is shown
                    // as plain text.
                    if (art && CelebrationArt.Create(piece, ScrollTextBlock.FontSize * 1.2) is System.Windows.FrameworkElement glyph)
                    { ScrollTextBlock.Inlines.Add(new InlineUIContainer(glyph) { BaselineAlignment = BaselineAlignment.Center }); continue; }
                    var run = new System.Windows.Documents.Run(piece) { Foreground = col };
                    if (seg.Bold) run.FontWeight = FontWeights.Bold;
                    if (seg.Italic) run.FontStyle = FontStyles.Italic;
                    if (seg.Underline) run.TextDecorations = System.Windows.TextDecorations.Underline;
                    ScrollTextBlock.Inlines.Add(run);
                }
            }
            // The Rendering handler is attached once and detached on Closed. While the scroller is
            // hidden, ScrollStep returns early.
            if (!_scrollHooked)     // hooked for the window's lifetime; the visibility gate keeps it idle while nothing scrolls
            {
                _scrollHooked = true; _scrollLast = DateTime.UtcNow;
                CompositionTarget.Rendering += ScrollStep;
                Closed += delegate { CompositionTarget.Rendering -= ScrollStep; };
            }
        }
        bool _frameFloating;
        /// <summary>Slideshow on: the slides show behind a translucent wait panel.</summary>
        public void SetSlideshow(bool on)
        {
            if (on && _slides is null) { _slides = new SlideshowSurface(SlideshowEngine.Shared); SlideHost.Children.Add(_slides); Closed += delegate { _slides?.Detach(); }; }
            var vis = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (SlideHost.Visibility == vis) return;
            SlideHost.Visibility = vis;
            IdlePanel.Background = on ? new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)) : null;     // the slides stay visible behind the panel
        }
        public DjVideoMirror? VideoMirror => _video;
        /// <summary>DJ video on: cover the whole window behind the overlays; off restores the wait view.</summary>
        public void SetDjVideo(bool on, string? upNext)
        {
            if (on)
            {
                if (_video is null) { _video = new DjVideoMirror(); VideoHost.Children.Add(_video); }
                if (!_videoOn)       // a repeated call must NOT replay the in-fade
                {
                    _videoOn = true;
                    VideoHost.Visibility = System.Windows.Visibility.Visible; IdlePanel.Visibility = System.Windows.Visibility.Collapsed;
                    VideoHost.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.6)));
                }
                SetBanner(upNext);      // the next-singer banner stays live over the video
                return;
            }
            if (_videoOn)
            {
                _videoOn = false;
                VideoHost.Visibility = System.Windows.Visibility.Collapsed;
                _video?.Release();
                SetBanner(null);
                if (Picture.Visibility != System.Windows.Visibility.Visible) IdlePanel.Visibility = System.Windows.Visibility.Visible;
            }
        }

        public void ShowIdle(string upNext)
        {
            IdleNext.Text = upNext ?? "";
            UpdateLine4();
            // The wait screen's text is still updated underneath while the credits play.
            if (_outro) return;              // a song's credits are up — the wait screen can't cut them off
            // a song just ended: ease the held final frame out instead of snapping to the wait panel; after a grace period
            // the exit drops anyway, so the audience screen can't freeze.
            if (Picture.Visibility == System.Windows.Visibility.Visible && !_exiting && _exit > 0 && _exitMs >= 30 && !_videoOn)
            { _exiting = true; _exitAt = DateTime.UtcNow; Hint.Visibility = System.Windows.Visibility.Collapsed;
              // The exit completes into the wait screen only if nothing has cleared _exiting in
              // the meantime.
              Transition(_exit, _exitMs, false, () => { if (!_exiting) return; _exiting = false; ApplyIdle(); }); return; }
            if (_exiting)
            {
                // Worked example: a 600 ms exit waits until 2100 ms have passed before it is
                // forced.
                if ((DateTime.UtcNow - _exitAt).TotalMilliseconds <= _exitMs + 1500) return;   // still inside the graded exit
                // exit grace expired: it never completed. Release the held frame so the wait screen recovers.
                _exiting = false; _animGen++;
                Picture.BeginAnimation(UIElement.OpacityProperty, null); Picture.Opacity = 1; Picture.RenderTransform = Transform.Identity;
            }
            ApplyIdle();
        }
        /// <summary>Stop any in-flight idle entry and restore the panel's transform/opacity before it's shown.</summary>
        void ResetIdle()
        {
            // hot path: nothing to do when the panel is hidden and already at rest
            if (IdlePanel.Visibility != System.Windows.Visibility.Visible && IdlePanel.Opacity == 1 && ReferenceEquals(IdlePanel.RenderTransform, Transform.Identity)) return;
            // Makes any in-flight idle entry's completion ignore itself.
            _idleGen++;
            IdlePanel.BeginAnimation(UIElement.OpacityProperty, null);
            IdlePanel.Opacity = 1; IdlePanel.RenderTransform = Transform.Identity;
        }
        void ApplyIdle()
        {
            // Computed before visibility changes: true only when the wait screen is already up
            // with no picture.
            var graceEnter = IdlePanel.Visibility == System.Windows.Visibility.Visible && Picture.Visibility != System.Windows.Visibility.Visible;   // already on the wait screen
            Picture.Visibility = System.Windows.Visibility.Collapsed; BarFill.Visibility = System.Windows.Visibility.Collapsed; IdlePanel.Visibility = _videoOn ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Idle entries last at least 500 ms.
            if (!_videoOn && _entry > 0 && !graceEnter) Transition(_entry, Math.Max(_entryMs, 500), true, null, IdlePanel);   // repeated idle events don't restart it
            if (!_videoOn) SetBanner(null);                // next-up banner belongs to the wait screen — but keep it over a playing DJ video (SetDjVideo manages it then)
            if (WindowState != WindowState.Maximized) Hint.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>A song ended with credits: fade the held final frame out so they play over darkness, or run the
        /// configured exit transition instead when one is set.</summary>
        bool _outro; int _outroGen;
        public void FadeOutVideo(int ms)
        {
            if (Picture.Visibility != System.Windows.Visibility.Visible) return;
            var gen = ++_outroGen; _outro = true;
            Hint.Visibility = System.Windows.Visibility.Collapsed;
            // a configured exit transition replaces the fade
            if (_exit > 1 && _exitMs >= 30)
            {
                // Bumping the picture generation means an earlier entry's completion can't reset
                // the picture mid-exit.
                _animGen++;   // a picture transition may be mid flight
                Transition(_exit, Math.Max(_exitMs, 500), false, () => { if (gen != _outroGen || !_outro) return; _outro = false; ApplyIdle(); });
                return;
            }
            // The fade is held to 250–8000 ms.
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(Math.Clamp(ms, 250, 8000)))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } };
            // A newer outro or a cancel changes _outroGen, so a stale fade doesn't switch to the
            // wait screen.
            anim.Completed += (_, _) => { if (gen != _outroGen || !_outro) return; _outro = false; Picture.BeginAnimation(UIElement.OpacityProperty, null); Picture.Opacity = 1; ApplyIdle(); };
            Picture.BeginAnimation(UIElement.OpacityProperty, anim);
        }
        void CancelOutro()
        {
            if (!_outro) return;
            // Clears the hold so a new frame is visible immediately.
            _outroGen++; _outro = false;
            Picture.BeginAnimation(UIElement.OpacityProperty, null); Picture.Opacity = 1;
        }

        /// <summary>F11 toggles borderless fullscreen on this display; Esc leaves fullscreen.</summary>
        void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F11 || (e.Key == System.Windows.Input.Key.Escape && WindowState == WindowState.Maximized))
            {
                bool toFs = WindowState != WindowState.Maximized;
                // Full screen here stays on the current display and keeps the floating bounds to
                // restore on the way back.
                if (toFs) { if (FloatingNow is Rect fb) LastFloatingBounds = fb; Borderless(resizable: false); WindowState = WindowState.Maximized; }   // keep the float size for next time
                else { WindowState = WindowState.Normal; Borderless(resizable: true); _floating = true; if (LastFloatingBounds is Rect r2) { Left = r2.Left; Top = r2.Top; Width = r2.Width; Height = r2.Height; } }
                Hint.Visibility = toFs ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }
    }
}
