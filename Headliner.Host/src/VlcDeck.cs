using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Headliner.Audio;
using Headliner.Core.Dj;
using LibVLCSharp.Shared;
using NAudio.Wave;

namespace Headliner.Host;

// ===========================================================================
//  VlcDeck
//  -------
//  An audio/video deck built on LibVLC.
//
//  Video goes through callbacks, not LibVLC's own embedded mode, which draws into its own HWND
//  and cannot join WPF's z-order. Each decoded frame arrives as RV32 and is blitted straight
//  into a WriteableBitmap on the UI thread.
//
//  Sound goes LibVLC -> PCM callback -> BufferedWaveProvider -> ramp gain -> NAudio -> the
//  deck's own output device, so device selection stays per-deck.
//
//  WRITTEN TO RUN ON THE UI THREAD ONLY.
// ===========================================================================
internal sealed class VlcDeck : IDjDeck
{
    // One shared LibVLC instance, created and initialised exactly once.
    private static readonly object _libLock = new();
    private static LibVLCSharp.Shared.LibVLC? _lib;
    internal static LibVLCSharp.Shared.LibVLC Lib
    {
        get
        {
            lock (_libLock)
            {
                if (_lib == null)
                {
                    LibVLCSharp.Shared.Core.Initialize();
                    _lib = new LibVLCSharp.Shared.LibVLC("--no-video-title-show", "--no-osd", "--quiet");
                }
                return _lib;
            }
        }
    }

    // Creates the LibVLC runtime in the background so its start-up cost happens while the UI is
    // coming up, not later in the middle of opening a track.
    internal static void WarmUp()
    {
        Task.Run(() => { try { System.Diagnostics.Stopwatch s = System.Diagnostics.Stopwatch.StartNew(); _ = Lib;
                Splash.Trace($"video engine ready in {s.ElapsedMilliseconds} ms"); }
            catch (Exception ex) { Splash.Trace($"video engine warm-up failed: {ex.Message}"); } });
    }

    internal static string OutputName = "";      // the deck's own output device (named in the prefs)
    internal static bool OutputMissing;          // set when the NAMED device isn't there
    static string _idFor = "", _idCache = "";

    // The device's MMDevice id, as reported by VLC. An empty name means "follow the default".
    static string DeviceId(string? name)
    {
        OutputMissing = false;
        if (string.IsNullOrWhiteSpace(name)) return "";
        // The result is cached by name, so the reflective enumeration runs only once per device
        // name. A cached empty id still means the named device was not found.
        if (name == _idFor) { OutputMissing = _idCache.Length == 0; return _idCache; }
        string id = "";
        try
        {
            // AudioOutputDevices(string aout) -> AudioOutputDeviceDescription[], fetched via
            // reflection and asked for the mmdevice output.
            var mi = typeof(LibVLCSharp.Shared.LibVLC).GetMethod("AudioOutputDevices",
                new[] { typeof(string) });
            // The device list is fetched by reflection and its members are read by several
            // candidate names, so the lookup depends only on names that exist at run time.
            if (mi?.Invoke(Lib, new object?[] { "mmdevice" }) is System.Collections.IEnumerable devs)
                foreach (object d in devs)
                {
                    var tdesc = d.GetType();
                    string? Str(params string[] names)
                    {
                        foreach (string n in names)
                        {
                            object? v = tdesc.GetProperty(n)?.GetValue(d) ?? tdesc.GetField(n)?.GetValue(d);
                            if (v is string s) return s;
                        }
                        return null;
                    }
                    string? desc = Str("Description"), devId = Str("DeviceIdentifier", "Id", "Device");
                    if (desc != null && !string.IsNullOrEmpty(devId) && AudioDevices.SameDevice(desc, name)) { id = devId; break; }
                }
        }
        catch { /* enumeration failed -> follow the default for this session */ }
        _idFor = name;
        _idCache = id;
        OutputMissing = id.Length == 0;
        return id;
    }

    /// <summary>
    /// Each deck has its own player on the single shared LibVLC instance.
    /// </summary>
    readonly LibVLCSharp.Shared.MediaPlayer _mp = new(Lib);
    readonly Image _view;
    readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    const int MaxWidth = 1280;
    int _w, _h, _pitch;
    nint _buf = IntPtr.Zero;
    readonly object _bufLock = new();
    WriteableBitmap? _bmp;
    volatile int _pending;
    volatile bool _isVideo;
    bool _ready, _playing, _retried;
    int _load;                       // counts loads and releases on the UI thread
    volatile int _playingLoad;       // the load whose media the player was last started on
    DateTime _loadStart;   // a stalled open should report itself instead of hanging
    /// <summary>
    /// Each LibVLC call is chained onto this task, so calls run in the order they were issued and
    /// off the UI thread.
    /// </summary>
    Task _queue = Task.CompletedTask;  // every LibVLC call crosses the Enqueue gate, not UI thread
    readonly object _qLock = new();

    // Per-deck mix: VLC -> BufferedWaveProvider -> ramp gain (producer thread)
    //            -> this deck's own WaveOutEvent.
    private BufferedWaveProvider _pcm;
    private RampGain _ramp;
    WaveOutEvent? _out;
    string _outFor = "\u0001";
    byte[] _copy = new byte[65536];
    const int OutLatencyMs = 120;

    // Held in fields so the garbage collector keeps the native callbacks alive.
    LibVLCSharp.Shared.MediaPlayer.LibVLCAudioPlayCb _aPlay;
    LibVLCSharp.Shared.MediaPlayer.LibVLCAudioPauseCb _aPause;
    LibVLCSharp.Shared.MediaPlayer.LibVLCAudioResumeCb _aResume;
    LibVLCSharp.Shared.MediaPlayer.LibVLCAudioFlushCb _aFlush;
    LibVLCSharp.Shared.MediaPlayer.LibVLCAudioDrainCb _aDrain;

    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
    static extern void CopyMemory(nint dest, nint src, nuint count);

    public VlcDeck(Image view)
    {
        _view = view;
        CompositionTarget.Rendering += OnRender;

        _mp.SetVideoFormatCallbacks(Setup, Cleanup);
        _mp.SetVideoCallbacks(LockFrame, UnlockFrame, DisplayFrame);

        // VLC hands over 16-bit stereo PCM, which is buffered for the deck's own output.
        _pcm = new BufferedWaveProvider(new WaveFormat(44100, 16, 2))
        {
            BufferDuration = TimeSpan.FromSeconds(4),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };
        _ramp = new RampGain(_pcm.ToSampleProvider());
        _aPlay = PlayAudio;
        _aPause = (_, _) => { };
        _aResume = (_, _) => { };
        // On a flush, VLC wants queued audio thrown away, so the buffered PCM is cleared to keep
        // the old position from being heard after a seek or stop.
        _aFlush = (_, _) => { try { _pcm?.ClearBuffer(); } catch { } };
        _aDrain = _ => { };
        // This format must match the 44.1 kHz, 16-bit stereo BufferedWaveProvider above, because
        // PlayAudio copies the bytes without converting them.
        _mp.SetAudioFormat("S16N", 44100, 2);
        _mp.SetAudioCallbacks(_aPlay, _aPause, _aResume, _aFlush, _aDrain);
        // LibVLC raises these events on its own threads, so each handler is moved onto the UI
        // thread before it touches deck state.
        // A Playing event carries the load it came from, so one that lands after a stop or a newer
        // load is dropped.
        _mp.Playing += (_, _) => { int load = _playingLoad; _ui.BeginInvoke(() => { if (load == _load) OnPlaying(); }); };
        _mp.EndReached += (_, _) => _ui.BeginInvoke(() => _playing = false);
        _mp.EncounteredError += (_, _) => _ui.BeginInvoke(() =>
        {
            // The grid only ever shows "could not be played".
            Error = System.IO.Path.GetFileName(Path) + ": could not be played";
            Splash.Trace("DJ deck ERROR: " + Error);
            Release();
        });
    }

    public ImageSource? Frame => _bmp;

    uint Setup(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        Marshal.WriteInt32(chroma, ('2' << 24) | ('3' << 16) | ('V' << 8) | 'R');   // RV32
        // Wide video is scaled down to 1280 pixels with the aspect ratio kept. Example: 1920x1080
        // becomes 1280x720.
        if (width > MaxWidth) { height = (uint)((long)height * MaxWidth / width); width = MaxWidth; }
        // Both sides are forced even and at least 2, so a 1281x721 frame becomes 1280x720.
        width &= ~1u; height &= ~1u;
        if (width < 2) width = 2;
        if (height < 2) height = 2;
        // RV32 uses four bytes per pixel, so a 1280-pixel row takes a pitch of 5120 bytes.
        pitches = width * 4;
        lines = height;

        // Blit reads this buffer under the same lock, so a format change cannot free the buffer
        // while a copy from it is running.
        lock (_bufLock)
        {
            if (_buf != IntPtr.Zero) Marshal.FreeHGlobal(_buf);
            _w = (int)width; _h = (int)height; _pitch = _w * 4;
            _buf = Marshal.AllocHGlobal(_pitch * _h);
        }
        _isVideo = true;
        return 1;
    }

    void Cleanup(ref nint opaque) { }
    /// <summary>
    /// Every frame decodes into the single shared buffer. Blit copies whatever frame is current
    /// when it runs, so frames that arrive between renders are dropped.
    /// </summary>
    nint LockFrame(nint opaque, nint planes) { Marshal.WriteIntPtr(planes, _buf); return IntPtr.Zero; }
    void UnlockFrame(nint opaque, nint picture, nint planes) { }
    /// <summary>
    /// Only a flag is set on the decoder thread. The copy waits for the next render pass on the UI
    /// thread, where the WriteableBitmap may be touched.
    /// </summary>
    void DisplayFrame(nint opaque, nint picture) => _pending = 1;

    void OnRender(object? s, EventArgs e)
    {
        // A released deck has no video until the next media sets one up, so late frames of the
        // old one are not drawn.
        if (_pending == 0 || !_isVideo) return;
        Blit();
    }

    void Blit()
    {
        // The flag is cleared before the copy, so a frame that lands during the copy raises it
        // again and is picked up on the next render.
        _pending = 0;
        lock (_bufLock)
        {
            if (_buf == IntPtr.Zero || _w == 0) return;
            if (_bmp == null || _bmp.PixelWidth != _w || _bmp.PixelHeight != _h)
            {
                _bmp = new WriteableBitmap(_w, _h, 96, 96, PixelFormats.Bgr32, null);
                _view.Source = _bmp;
            }
            _bmp.Lock();
            // The copy is capped at the smaller of the two buffers in case the bitmap's stride
            // differs from the decoder's pitch.
            try { CopyMemory(_bmp.BackBuffer, _buf, (uint)Math.Min(_pitch * _h, _bmp.BackBufferStride * _h)); _bmp.AddDirtyRect(new Int32Rect(0, 0, _w, _h)); }
            finally { _bmp.Unlock(); }
        }
    }

    void PlayAudio(nint data, nint samples, uint count, long pts)
    {
        // Each sample frame is two 16-bit channels, so 1024 frames come to 4096 bytes.
        int bytes = (int)count * 4;   // 16-bit stereo
        // The scratch array only grows, so steady playback allocates nothing per callback.
        if (_copy.Length < bytes) _copy = new byte[bytes];
        Marshal.Copy(samples, _copy, 0, bytes);
        try { _pcm.AddSamples(_copy, 0, bytes); } catch { }
    }

    // Opens the deck's output device; only reopens it when the named device changed.
    void EnsureOutput()
    {
        string want = OutputName ?? "";
        // A running output on the same device keeps playing, so a new load does not restart the
        // output.
        if (_out != null && _outFor == want) return;
        try { _out?.Stop(); _out?.Dispose(); } catch { }
        _out = null;
        _outFor = want;
        try
        {
            _out = AudioDevices.Open(want, _ramp.ToWaveProvider(), OutLatencyMs, out bool missing);
            OutputMissing = missing;
            _out.Play();
        }
        catch (Exception ex) { Splash.Trace("DJ deck sound output failed: " + ex.Message); }
    }

    public void Shutdown()
    {
        try { _out?.Stop(); _out?.Dispose(); } catch { }
        _out = null;
        _outFor = "\u0001";
        // The deck is done with: the render hook goes, and the player and frame buffer are freed
        // behind any LibVLC calls still queued.
        CompositionTarget.Rendering -= OnRender;
        Enqueue(() => { _mp.Dispose(); lock (_bufLock) { if (_buf != IntPtr.Zero) Marshal.FreeHGlobal(_buf); _buf = IntPtr.Zero; } });
    }

    void OnPlaying()
    {
        _ready = true;
        ApplyVol();
        Splash.Trace($"DJ deck ready: {Tag} length={_mp.Length} ms, video={_isVideo}, startRequested={_playing}");
        if (!_playing)
            // Park the decoder until Play() is called.
            Enqueue(() => { _mp.SetPause(true); _mp.Time = 0; try { _pcm.ClearBuffer(); } catch { } });
    }

    void Enqueue(Action a)
    {
        // Exceptions are swallowed inside each step, so one failed call does not fault the chain
        // for later steps.
        lock (_qLock)
            _queue = _queue.ContinueWith(_ => { try { a(); } catch { } },
                TaskScheduler.Default);
    }

    // ------------------------------------------------------------------ IDjDeck
    string Tag => Path == null ? "(none)" : System.IO.Path.GetFileName(Path);
    public string? Path { get; private set; }
    public bool HasMedia => _ready;
    public bool Loading => Path != null && !_ready;   // invariant: _ready is false whenever Path is null
    public bool IsVideo => _ready && _isVideo;
    public bool IsPlaying => _playing;
    public string? Error { get; private set; }

    public TimeSpan Position => _ready ? TimeSpan.FromMilliseconds(Math.Max(0, _mp.Time)) : TimeSpan.Zero;
    public TimeSpan Duration => _ready && _mp.Length > 0 ? TimeSpan.FromMilliseconds(_mp.Length) : TimeSpan.Zero;

    double _gain = 1.0, _mix = 1.0;   // the user fader and the mix level
    // Applies the output level in exactly one place.
    void ApplyVol() => _ramp.Target = Loading ? 0f : (float)Math.Clamp(_mix * _gain, 0, 1);
    public double Gain { get => _gain; set { _gain = value; ApplyVol(); } }
    public double Volume { get => _mix; set { _mix = value; ApplyVol(); } }
    public double VideoOpacity { get => _view.Opacity; set => _view.Opacity = Math.Clamp(value, 0, 1); }

    public void Load(string path) { _retried = false; Open(path); }   // a stall only ever gets one retry

    void Open(string path)
    {
        Release();
        Error = null;                     // clear any error from a previous track before retrying this one
        Path = path;
        _loadStart = DateTime.UtcNow;   // a stalled open should report itself instead of hanging
        Splash.Trace("DJ deck loading: " + System.IO.Path.GetFileName(path));   // so a hang in VLC is findable
        // This only reopens the output when the device changed.
        EnsureOutput();
        ApplyVol();
        int load = _load;
        Enqueue(() =>
        {
            _playingLoad = load;
            using var media = new LibVLCSharp.Shared.Media(Lib, path, FromType.FromPath);
            // Start the audio early by the output latency.
            media.AddOption($":audio-desync={-OutLatencyMs}");
            // Discard any PCM buffered from the previous track: the output keeps rolling
            // across the load, and a stale tail would be heard.
            try { _pcm.ClearBuffer(); } catch { }
            _mp.Media = media;
            _mp.Play();
        });
    }

    // Watchdog: a track that never reaches Playing would leave the deck stuck on Loading (and
    // mute its mix) forever. Retries a stalled Open() once, then gives up and releases so the
    // deck stops claiming to be mid-load.
    public void CheckStalled()
    {
        // An audio track that is playing but still reports no length is damaged.
        if (_ready && Path != null
            && (DateTime.UtcNow - _loadStart).TotalSeconds >= 5
            && !_isVideo && _mp.Length <= 0)
        {
            string f = System.IO.Path.GetFileName(Path!);
            Error = f + ": the file looks damaged or incomplete, so it was skipped";
            Splash.Trace("DJ deck skipped damaged file: " + f);
            Release();
            return;
        }
        // A track that is still loading after 8 seconds gets one retry. If it stalls a second
        // time, the deck gives up and is released.
        if (!Loading || (DateTime.UtcNow - _loadStart).TotalSeconds < 8) return;
        string lost = Path!;
        Splash.Trace("DJ deck stalled while loading: " + System.IO.Path.GetFileName(lost) + (_retried ? " (second time, giving up)" : " (retrying)"));
        // Open resets the load clock, so the retry gets its own full 8 seconds.
        if (!_retried) { _retried = true; Open(lost); return; }
        Error = System.IO.Path.GetFileName(lost) + ": could not be opened (timed out)";
        Release();
    }

    public void Play()
    {
        // If the media has not become ready yet the deck has no LibVLC object to start.
        // Remembering the request here makes async loading match the UI's state.
        if (!_ready && !Loading) return;
        _playing = true;
        if (!_ready) return;               // OnPlaying() picks this up when the media lands
        // A player that reached the end cannot be unpaused; it is stopped and started again.
        Enqueue(() => { if (_mp.State == VLCState.Ended) { _mp.Stop(); _mp.Play(); } else _mp.SetPause(false); });   // decks unpause here
        ApplyVol();
    }

    public void KickVolume() { }

    public void PauseHold()
    {
        if (_playing) Enqueue(() => _mp.SetPause(true));
    }

    public void ResumeHold()
    {
        if (_playing) Enqueue(() => _mp.SetPause(false));
    }

    // Stops the track and drops every reference to it, rather than keeping the decoded
    // WriteableBitmap resident against a deck that nothing is playing through.
    public void Stop() => Release();
    void Release()
    {
        if (Path != null) Splash.Trace("DJ deck released: " + System.IO.Path.GetFileName(Path));
        // These flags clear at once on the UI thread, while the native stop runs later through the
        // queue. Because of that, Loading reads false right after a release.
        _ready = false; _playing = false;
        _load++;
        Path = null;
        _isVideo = false;
        Enqueue(() => { _mp.Stop(); try { _pcm.ClearBuffer(); } catch { } });
        _view.Source = null;
        _bmp = null;
    }
}

// Gain that fades over whole buffers on the sample-provider thread, so a level change
// never clicks.
internal sealed class RampGain : ISampleProvider
{
    readonly ISampleProvider _src;
    float _cur;
    public volatile float Target;   // read on the output thread, set on the UI thread
    public RampGain(ISampleProvider src) { _src = src; WaveFormat = src.WaveFormat; }
    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _src.Read(buffer, offset, count);
        // Target is read once, so a change on the UI thread partway through a buffer cannot split
        // one ramp between two targets.
        float tgt = Target, cur = _cur;
        int ch = Math.Max(1, WaveFormat.Channels), frames = n / ch;
        // With fewer samples than one frame there is nothing to scale, and the ramp state stays
        // where it was.
        if (frames <= 0) return n;
        // At rest the level needs no ramp; a gain of exactly 1 leaves the samples untouched and
        // skips the multiply.
        if (cur == tgt) { if (cur != 1) for (int i = 0; i < n; i++) buffer[offset + i] *= cur; }
        else
        {
            // Spreads the change evenly over this buffer's frames, so the level reaches the target
            // on the last frame. Example: moving from 0 to 1 across 441 frames adds about 0.00227
            // per frame, and every channel of a frame gets the same factor.
            float step = (tgt - cur) / frames;
            int p = offset;
            for (int f = 0; f < frames; f++) { cur += step; for (int c = 0; c < ch; c++) buffer[p++] *= cur; }
            // Set outright rather than left to the running sum, so float rounding in the loop
            // cannot leave the level just short of the target and cause a ramp on every later
            // buffer.
            _cur = tgt;   // the ramp comes to rest here
        }
        return n;
    }
}
