using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Headliner.Audio;
using LibVLCSharp.Shared;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using Media = LibVLCSharp.Shared.Media;

namespace Headliner.Host;

/// <summary>
/// Video playback at full frame rate: libVLC decodes the file and hands us frames
/// straight into a bitmap (no per-frame PNG round-trip), frame-locked to the
/// monitor, with its audio routed through the same NAudio chain the stems use —
/// so pitch, tempo (via libVLC's rate), the volume ride, and latency all hold.
/// </summary>
public sealed class VlcKaraoke : Headliner.Core.Playback.IVideoSongPlayer, IDisposable
{
    // Cap the decoded width (keeping the aspect) to keep frame buffers small.
    private const int MaxWidth = 1280;
    public int LatencyMs { get; set; } = 250;
    public int FadeOutMs { get; set; } = 1000;
    private float _volume = 1f;

    private readonly Dispatcher _ui = Application.Current.Dispatcher;
    private readonly object _bufLock = new();
    private readonly object _qLock = new();
    private Task _queue = Task.CompletedTask;

    /// <summary>
    /// Which output to use ("" = the Windows default).
    /// </summary>
    public string OutputDevice { get; set; } = "";

    private nint _buf = IntPtr.Zero;
    private int _w, _h, _pitchBytes;
    private WriteableBitmap? _bmp;
    private volatile int _pending;

    private MediaPlayer? _mp;
    private Media? _media;
    private BufferedWaveProvider? _pcm;
    private PitchShiftProvider? _pitch;
    private FadeInOutSampleProvider? _fade;
    private StartFadeIn? _startFade;
    private WaveOutEvent? _out;
    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")] private static extern void CopyMemory(nint dest, nint src, nuint count);
    private int _tempo = 100;
    private volatile bool _started;
    private volatile bool _ended;
    private volatile bool _playRequested;
    private DateTime _endedAt;
    private DateTime _playAt;
    private string? _error;
    private string? _path;
    private int _key;
    private int _gen;            // invalidates a deferred teardown on a new load
    private bool _hooked;

    // Pin the delegates — GC must not collect a callback libVLC still holds.
    private MediaPlayer.LibVLCVideoFormatCb? _fmtCb;
    private MediaPlayer.LibVLCVideoCleanupCb? _cleanCb;
    private MediaPlayer.LibVLCVideoLockCb? _lockCb;
    private MediaPlayer.LibVLCVideoUnlockCb? _unlockCb;
    private MediaPlayer.LibVLCVideoDisplayCb? _dispCb;
    private MediaPlayer.LibVLCAudioPlayCb? _aPlay;
    private MediaPlayer.LibVLCAudioPauseCb? _aPause;
    private MediaPlayer.LibVLCAudioResumeCb? _aResume;
    private MediaPlayer.LibVLCAudioFlushCb? _aFlush;
    private MediaPlayer.LibVLCAudioDrainCb? _aDrain;

    /// <summary>The frame to render — bind once; it updates as playback runs.</summary>
    public ImageSource? Frame => _bmp;

    /// <summary>
    /// The video's volume ride, applied to the audio output.
    /// </summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            // Also stored before the chain exists, so Load picks it up.
            try { if (_out != null) _out.Volume = _volume; } catch { }
        }
    }

    /// <summary>The cue's start fade: ride up over the first X ms of playback.</summary>
    public int StartFadeMs { get; set; }

    /// <summary>The current track's chosen output had to be replaced at the last load.</summary>
    public bool OutputMissing { get; private set; }
    public int ShortFadeMs { get; set; }

    private void EnsureInit()
    {
        if (_mp != null) return;
        _mp = new MediaPlayer(VlcDeck.Lib);
        _fmtCb = Setup; _cleanCb = Cleanup; _lockCb = LockFrame;
        _unlockCb = UnlockFrame; _dispCb = DisplayFrame;
        _mp.SetVideoFormatCallbacks(_fmtCb, _cleanCb);
        _mp.SetVideoCallbacks(_lockCb, _unlockCb, _dispCb);

        // Audio = ONLY the decoded video, delivered as S16N PCM frames pushed
        // straight into our buffer. We do NOT use libVLC's own audio output.
        _aPlay = PlayAudio;
        _aPause = (_, _) => { };
        _aResume = (_, _) => { };
        _aFlush = (_, _) => { try { _pcm?.ClearBuffer(); } catch { } };
        _aDrain = _ => { };
        _mp.SetAudioFormat("S16N", 44100, 2);
        _mp.SetAudioCallbacks(_aPlay, _aPause, _aResume, _aFlush, _aDrain);

        _mp.Playing += (_, _) => { _started = true; };
        _mp.EndReached += (_, _) => { _endedAt = DateTime.UtcNow; _ended = true; };
        _mp.EncounteredError += (_, _) => _error = (_path == null ? "The video" : Path.GetFileName(_path)) + " could not be played.";

        if (!_hooked) { _hooked = true; CompositionTarget.Rendering += OnRender; }
    }

    /// <summary>
    /// libVLC format callback: runs on libVLC's decode thread whenever the stream's size is known
    /// or changes. Returning 1 accepts the format; the values written to width, height, pitches and
    /// lines become the frame layout libVLC decodes into.
    /// </summary>
    private uint Setup(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        // Tell libVLC the frame is "RV32" — 32-bit pixels matching
        // WriteableBitmap's Bgr32 layout, so no conversion.
        Marshal.WriteInt32(chroma, 0x32335652);
        // Cap the decoded size, keeping the aspect — see MaxWidth above.
        if (width > MaxWidth)
        {
            // Width and height are scaled by the same factor, with long math so the product can't
            // overflow. A 1920x1080 source gives 1080*1280/1920 = 720, so 1280x720.
            height = (uint)((long)height * MaxWidth / width);
            width = MaxWidth;
        }
        // Keep both dimensions even.
        width &= ~1u; height &= ~1u;
        // Clearing the low bit can leave a 1-pixel dimension at 0; 2 is the floor so the buffer is
        // never empty.
        if (width < 2) width = 2;
        if (height < 2) height = 2;
        pitches = width * 4; lines = height;
        // libVLC calls this on every resize without calling Cleanup, so the
        // buffer is reallocated here, under the lock Lock/Display share.
        lock (_bufLock)
        {
            if (_buf != IntPtr.Zero) Marshal.FreeHGlobal(_buf);
            _w = (int)width; _h = (int)height;
            _pitchBytes = _w * 4;
            _buf = Marshal.AllocHGlobal(_pitchBytes * _h);
        }
        return 1;
    }
    private void Cleanup(ref nint opaque) { }                       // freed on resize instead
    /// <summary>
    /// Every frame is decoded into the single shared buffer, so OnRender can copy a half-written
    /// frame; the result is a tear, not a crash.
    /// </summary>
    private nint LockFrame(nint opaque, nint planes) { Marshal.WriteIntPtr(planes, _buf); return IntPtr.Zero; }
    private void UnlockFrame(nint opaque, nint picture, nint planes) { }
    /// <summary>
    /// Runs on libVLC's thread and only raises a flag; the copy into the bitmap happens on the UI
    /// thread in OnRender.
    /// </summary>
    private void DisplayFrame(nint opaque, nint picture) => _pending = 1;

    private void OnRender(object? s, EventArgs e)
    {
        // This thread's only job is to present freshly-decoded frames.
        if (_pending == 0) return;
        // Cleared before the copy so a frame that arrives during the copy raises the flag again
        // and gets presented on the next render tick.
        _pending = 0;
        lock (_bufLock)
        {
            if (_buf == IntPtr.Zero || _w == 0) return;
            // The bitmap is recreated when Setup changes the size; Frame then returns a new
            // object, so bindings must re-read it.
            if (_bmp == null || _bmp.PixelWidth != _w || _bmp.PixelHeight != _h)
                _bmp = new WriteableBitmap(_w, _h, 96, 96, PixelFormats.Bgr32, null);
            _bmp.Lock();
            try
            {
                // The smaller of the two row lengths caps the copy so it never writes past the
                // bitmap's back buffer.
                int bytes = Math.Min(_pitchBytes * _h, _bmp.BackBufferStride * _h);
                CopyMemory(_bmp.BackBuffer, _buf, (uint)bytes);
                _bmp.AddDirtyRect(new System.Windows.Int32Rect(0, 0, _w, _h));
            }
            finally { _bmp.Unlock(); }
        }
    }

    // Decoded PCM from libVLC: 16-bit stereo, 4 bytes per frame.
    private void PlayAudio(nint data, nint samples, uint count, long pts)
    {
        // count is in sample frames; S16N stereo is 2 bytes x 2 channels = 4 bytes per frame.
        int bytes = (int)count * 4;
        // The scratch buffer only grows, so steady playback allocates nothing per callback.
        if (_copy.Length < bytes) _copy = new byte[bytes];
        Marshal.Copy(samples, _copy, 0, bytes);
        ShapeAudio(bytes);
        // The buffer is set to discard on overflow, and any failure is swallowed so it never
        // reaches libVLC's audio thread.
        try { _pcm?.AddSamples(_copy, 0, bytes); } catch { }
    }

    // Channel mode: 0 = stereo as is, 1 = left on both sides, 2 = right on both sides.
    public void SetChannel(int mode) => _chan = Math.Clamp(mode, 0, 2);

    // Peak hold (0..1, L/R), for the deck's output meter.
    public (float Left, float Right) Levels => (_lvL, _lvR);
    private volatile int _chan;
    private float _lvL, _lvR;

    private void ShapeAudio(int bytes)
    {
        int chan = _chan;
        int pL = 0, pR = 0;
        // Little-endian 16-bit pairs: bytes 0-1 are left and bytes 2-3 are right. A trailing
        // partial frame is skipped.
        for (int i = 0; i + 3 < bytes; i += 4)
        {
            short l = (short)(_copy[i] | (_copy[i + 1] << 8));
            short r = (short)(_copy[i + 2] | (_copy[i + 3] << 8));
            // The copy is overwritten in place, so the channel choice is applied to the audio that
            // reaches the buffer, not only to the meters.
            if (chan == 1) { r = l; _copy[i + 2] = _copy[i]; _copy[i + 3] = _copy[i + 1]; }
            else if (chan == 2) { l = r; _copy[i] = _copy[i + 2]; _copy[i + 1] = _copy[i + 3]; }
            int al = Math.Abs(l), ar = Math.Abs(r);
            if (al > pL) pL = al;
            if (ar > pR) pR = ar;
        }
        // The peak decays to 85% per callback unless a louder block arrives, so the meter falls
        // smoothly instead of flickering.
        _lvL = Math.Max(pL / 32768f, _lvL * 0.85f);
        _lvR = Math.Max(pR / 32768f, _lvR * 0.85f);
    }
    private byte[] _copy = new byte[1 << 16];

    // libVLC wants every (re)load of a media — and its rate — applied in ITS own
    // order, or a start can come up muted; it gets them serialized, one after another.
    private void Enqueue(Action a)
    {
        // Each action is chained onto the previous task, so libVLC calls run one at a time and in
        // the order they were queued, off the calling thread. Exceptions are swallowed so one
        // failure can't break the chain.
        lock (_qLock) _queue = _queue.ContinueWith(_ => { try { a(); } catch { } }, TaskScheduler.Default);
    }

    public void Load(string path)
    {
        EnsureInit();
        // The previous chain is torn down before _gen moves on, so a pending fade-out teardown
        // from the last track sees a stale generation and does nothing.
        ReleaseNow();
        _gen++;
        _path = path; _error = null; _started = false; _ended = false; _playRequested = false;
        _pcm = new BufferedWaveProvider(new WaveFormat(44100, 16, 2))
        { BufferDuration = TimeSpan.FromSeconds(4), DiscardOnBufferOverflow = true, ReadFully = true };
        // The current key is carried into the new chain so a key change set between songs still
        // applies.
        _pitch = new PitchShiftProvider(_pcm.ToSampleProvider()) { Semitones = _key };
        GraphicEq eq = new(_pitch);
        _startFade = new StartFadeIn(eq, StartFadeMs > 0) { Log = m => Splash.Trace(m) };
        _fade = new FadeInOutSampleProvider(_startFade);
        _out = AudioDevices.Open(OutputDevice, _fade.ToWaveProvider(), latencyMs: 100,
            out var missing);
        // After Init: an output that doesn't take initial volume would keep
        // its 0% stream volume and the song would play as silence.
        try { _out.Volume = _volume; } catch { }
        OutputMissing = missing;
        // The last song's media is let go behind the queued calls that may still play it.
        var old = _media; if (old != null) Enqueue(old.Dispose);
        _media = new Media(VlcDeck.Lib, path);
        // Delays libVLC's video render by the same latency as the audio path.
        _media.AddOption($":audio-desync={-LatencyMs}");
    }

    /// <summary>Starts playback of the current video. Returns immediately — the
    /// libVLC play call itself is queued off the calling thread.</summary>
    public void Play()
    {
        if (_mp == null || _media == null) return;
        _playRequested = true; _playAt = DateTime.UtcNow;
        // The media and rate are captured now, so the queued call plays what was loaded at this
        // moment even if fields change before it runs.
        Media? m = _media;
        float rate = _tempo / 100f;
        _out?.Play();    // open the PCM pull; audio flows the instant libVLC's buffer is primed
        // The fade length is clamped to 50-10000 ms.
        if (StartFadeMs > 0) _startFade?.Arm(Math.Clamp(StartFadeMs, 50, 10000));
        Enqueue(() =>
        {
            _mp.Media = m;
            _mp.Play();
            _mp.SetRate(rate);
        });
    }

    public void Seek(TimeSpan position)
    {
        // Seeking before the first Playing event is ignored. Buffered PCM is dropped right away so
        // old audio doesn't play after the jump.
        if (_mp == null || !_started) return;
        long ms = (long)Math.Max(0, position.TotalMilliseconds);
        try { _pcm?.ClearBuffer(); } catch { }
        Enqueue(() => _mp.Time = ms);
    }

    public void Pause()
    {
        // Close the PCM pull so the transport mutes right away; resume reopens it.
        _out?.Pause();
        Enqueue(() => _mp?.SetPause(true));
    }
    public void Resume()
    {
        _out?.Play();
        Enqueue(() => _mp?.SetPause(false));
    }

    public void Stop(bool fade)
    {
        if (_mp == null) { return; }
        _playRequested = false;
        int ms = Math.Clamp(fade ? FadeOutMs : ShortFadeMs, 0, 10000);
        // Fades shorter than 50 ms skip the fade and tear down at once.
        if (ms >= 50 && _fade != null)
        {
            // Fade this track out and tear it down once the fade ends.
            int gen = _gen;
            _fade.BeginFadeOut(ms);
            // The extra 100 ms lets the fade finish before teardown, and the teardown is
            // marshalled to the UI thread, where Load also runs.
            Task.Delay(ms + 100).ContinueWith(_ => _ui.BeginInvoke(() =>
            {
                // Only THIS track's tail — skip if a newer Load already owns the player.
                if (gen == _gen) ReleaseNow();
            }));
            return;
        }
        ReleaseNow();
    }

    /// <summary>Stop libVLC and release the audio chain and media (the last step of a stop).</summary>
    private void ReleaseNow()
    {
        // _out is detached before it is disposed, so the Volume setter and other callers see null
        // rather than a disposed output.
        WaveOutEvent? o = _out; _out = null;
        try { o?.Stop(); o?.Dispose(); } catch { }
        _pcm = null; _pitch = null; _fade = null; _startFade = null;
        // Stopping libVLC is queued behind any pending Play or Seek so the calls can't run out of
        // order.
        if (_mp != null) Enqueue(() => _mp.Stop());
    }

    public TimeSpan Position => _mp != null && _started ? TimeSpan.FromMilliseconds(Math.Max(0, _mp.Time)) : TimeSpan.Zero;
    // libVLC's Length reads 0 until the decoder reports it — not while the player
    // is still buffering the start. Zero means "not yet".
    public TimeSpan Duration => _mp != null && _started && _mp.Length > 0 ? TimeSpan.FromMilliseconds(_mp.Length) : TimeSpan.Zero;
    /// <summary>True once the clip has played out and its final audio has
    /// left the buffer (600 ms after EndReached).</summary>
    public bool HasEnded => _ended && (DateTime.UtcNow - _endedAt).TotalMilliseconds > 600;

    public string? Error
    {
        get
        {
            if (_error != null) return _error;
            // A play request that never reaches Playing within 12 s is reported as a timeout
            // error.
            if (_playRequested && !_started && (DateTime.UtcNow - _playAt).TotalSeconds > 12)
                return (_path == null ? "The video" : Path.GetFileName(_path)) + " could not be opened (timed out).";
            return null;
        }
    }

    // Audio chain: PCM → key → EQ. The same chain the stems use.
    public int KeyShift { get => _key; set { _key = Math.Clamp(value, -12, 12); if (_pitch != null) _pitch.Semitones = _key; } }

    public int TempoPercent
    {
        get => _tempo;
        set
        {
            _tempo = Math.Clamp(value, 50, 150);
            float rate = _tempo / 100f;
            // The rate is only pushed to a running player; before start, Play applies the stored
            // tempo.
            if (_mp != null && _started) Enqueue(() => _mp.SetRate(rate));
        }
    }

    public void Dispose()
    {
        try
        {
            ReleaseNow();
            if (_hooked) CompositionTarget.Rendering -= OnRender;
            // Queued behind the player calls still pending, so none of them runs on a released
            // player.
            Enqueue(() =>
            {
                _media?.Dispose();
                _mp?.Dispose();
                // Freed last, after the player is disposed, so libVLC can no longer be writing into it.
                if (_buf != IntPtr.Zero) { Marshal.FreeHGlobal(_buf); _buf = IntPtr.Zero; }
            });
        }
        catch { }
    }
}
