using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundTouch;

namespace Headliner.Audio;

/// <summary>An MP3 held fully in memory, played out as 44.1 kHz stereo float.
/// Pitch (−12..+12 semitones, default 0) and tempo run in real time via SoundTouch; an optional plan
/// sets the start point, the end point and a gain.</summary>
public sealed class SongStream : ISampleProvider, IDisposable
{
    public const int SampleRate = 44100;

    private readonly Mp3FileReader _reader;
    private readonly ISampleProvider _source;
    private readonly SoundTouchProcessor _st = new() { SampleRate = SampleRate, Channels = 2 };
    // Plan gain, applied to the stretched output and clamped to ±1.
    private readonly float _gain;
    /// <summary>
    /// Source frames at 44.1 kHz; a plan End of 3:00 gives 7,938,000.
    /// </summary>
    private readonly long _endFrames;                 // source frames to stop at — the outro trim (0 = play to the end)
    private readonly float[] _in = new float[8192];
    private readonly float[] _tmp = new float[8192];
    private readonly object _lk = new();            // mix thread vs Seek, pitch and tempo
    private bool _sourceDone;
    private bool _flushed;
    /// <summary>
    /// Counts frames fed into SoundTouch, which run ahead of what is heard; SourcePosition
    /// therefore takes the smaller of this and _songFrames.
    /// </summary>
    private long _sourceFrames;                     // total source frames read (for the position)
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);
    private int _tempo = 100;                      // 100 = normal speed
    private double _songFrames;
    private int _pitch;
    private volatile int _channel;                  // mono broadcast: 0 mix · 1 left · 2 right
    private float _lvL, _lvR;

    public TimeSpan Duration => _reader.TotalTime;
    public bool Finished { get; private set; }
    public TimeSpan SourcePosition => Finished
        ? Duration
        : TimeSpan.FromSeconds(Math.Min(_songFrames, _sourceFrames) / SampleRate);

    public SongStream(byte[] mp3, AudioPlan? plan = null)
    {
        _reader = new Mp3FileReader(new MemoryStream(mp3));
        if (plan is not null)
        {
            _gain = plan.Gain;
            // Position counters start at the plan start, so reported time stays song time, not
            // time since playback began.
            if (plan.Start > TimeSpan.Zero) { _reader.CurrentTime = plan.Start; _sourceFrames = (long)(plan.Start.TotalSeconds * SampleRate); _songFrames = _sourceFrames; }
            if (plan.End is { } en) _endFrames = (long)(en.TotalSeconds * SampleRate);
        }
        // A plan gain of 0 counts as unset and plays at unity, not silence.
        if (_gain == 0) _gain = 1f;
        ISampleProvider src = _reader.ToSampleProvider();
        if (src.WaveFormat.Channels == 1) src = new MonoToStereoSampleProvider(src);
        if (src.WaveFormat.SampleRate != SampleRate) src = new WdlResamplingSampleProvider(src, SampleRate);
        _source = src;
    }

    /// <summary>Shift pitch at playback (−12..+12 semitones); tempo is untouched.</summary>
    public int PitchSemitones
    {
        get => _pitch;
        set { lock (_lk) { _pitch = Math.Clamp(value, -12, 12); _st.PitchSemiTones = _pitch; } }
    }

    /// <summary>Playback speed %, 50–150 (100 = normal).</summary>
    public int TempoPercent
    {
        get => _tempo;
        set { lock (_lk) { _tempo = Math.Clamp(value, 50, 150); _st.Tempo = _tempo / 100.0; } }
    }

    /// <summary>Mono-broadcast channel: 0 mix (untouched), 1 left, 2 right. Applied in Shape after ReadLocked,
    /// so the meters follow the broadcast channel.</summary>
    public int Channel
    {
        get => _channel;
        set => _channel = Math.Clamp(value, 0, 2);
    }
    public (float l, float r) Levels => (_lvL, _lvR);

    /// <summary>Seek to <paramref name="t"/>, clamped to 0 … Duration − 300 ms; clears the stretch buffers
    /// and resets the end-of-stream state.</summary>
    public void Seek(TimeSpan t)
    {
        lock (_lk)
        {
            // Seeks are kept 300 ms before the end, so a seek never lands exactly at the end of
            // the stream.
            var max = Duration - TimeSpan.FromMilliseconds(300);
            if (max < TimeSpan.Zero) max = TimeSpan.Zero;
            if (t > max) t = max;
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;

            _reader.CurrentTime = t;
            // Drops stretched audio from the old position, which would otherwise play after the
            // seek.
            _st.Clear();
            _sourceFrames = (long)(t.TotalSeconds * SampleRate);
            _songFrames = _sourceFrames;
            _sourceDone = false;
            _flushed = false;
            Finished = false;
        }
    }

    /// <summary>Reads under the lock, then applies channel routing and metering.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lk) { var n = ReadLocked(buffer, offset, count); Shape(buffer, offset, n); return n; }
    }

    /// <summary>Channel routing + per-channel peaks for the meters (so they follow the broadcast channel).</summary>
    private void Shape(float[] b, int offset, int samples)
    {
        int ch = _channel; float peakL = 0, peakR = 0;
        for (int i = offset; i + 1 < offset + samples; i += 2)
        {
            // Copying one side over the other makes both outputs carry that channel for a mono
            // feed.
            if (ch == 1) b[i + 1] = b[i];
            else if (ch == 2) b[i] = b[i + 1];
            float left = Math.Abs(b[i]), right = Math.Abs(b[i + 1]);
            if (left > peakL) peakL = left;
            if (right > peakR) peakR = right;
        }
        // Meters hold their peak and fall by 15% per read.
        _lvL = Math.Max(peakL, _lvL * 0.85f);
        _lvR = Math.Max(peakR, _lvR * 0.85f);
    }

    private int ReadLocked(float[] buffer, int offset, int count)
    {
        int want = count / 2, written = 0;
        while (written < want)
        {
            int got = _st.ReceiveSamples(_tmp, Math.Min(want - written, _tmp.Length / 2));
            if (got > 0)
            {
                int dst = offset + written * 2;
                if (_gain == 1f) for (int i = 0; i < got * 2; i++) buffer[dst + i] = _tmp[i];
                else for (int i = 0; i < got * 2; i++) buffer[dst + i] = Math.Clamp(_tmp[i] * _gain, -1f, 1f);
                written += got;
            }
            else if (_sourceDone)
            {
                // Flush is called once, after the source ends, so SoundTouch's held-back tail is
                // played and not cut off.
                if (_flushed) break;                 // stretch filter drained after the source — truly finished
                _st.Flush(); _flushed = true;
            }
            else if (_endFrames > 0 && _sourceFrames >= _endFrames)
            {
                // The end point is checked only between source reads of up to 4096 frames, so play
                // can run up to one read past it.
                _sourceDone = true;                  // reached the planned end of the audible song region
            }
            else
            {
                int read = _source.Read(_in, 0, _in.Length);
                if (read == 0) _sourceDone = true;
                else { _sourceFrames += read / 2; _st.PutSamples(_in, read / 2); }
            }
        }
        // Example: 4410 output frames at 80% tempo move song time by 3528 frames (0.08 s).
        _songFrames += written * (_tempo / 100.0);          // song time advances by output frames × tempo
        // A read of zero only happens once the flushed tail is used up, so Finished marks the real
        // end.
        if (written == 0) Finished = true;
        return written * 2;
    }

    public void Dispose() => _reader.Dispose();
}
