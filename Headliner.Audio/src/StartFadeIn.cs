using NAudio.Wave;

namespace Headliner.Audio;

/// <summary>Start Fade-In: once armed, the output is held at silence until the first audible sample,
/// then fades in over the armed length on a square curve. Constructed with heldSilentUntilArmed,
/// the output stays silent until Arm is called.</summary>
public sealed class StartFadeIn : ISampleProvider
{
    private readonly ISampleProvider _src;
    /// <summary>
    /// Only Arm moves out of state 3; states 1 and 2 fall back to 0 once the fade is done.
    /// </summary>
    private int _state;                  // 0 open · 1 armed (waiting for the first loud sample) · 2 fading in · 3 held silent until armed
    private long _pos, _len;
    private readonly int _ch;
    public WaveFormat WaveFormat => _src.WaveFormat;
    public Action<string>? Log { get; set; }

    // heldSilentUntilArmed: the output stays silent until Arm is called.
    public StartFadeIn(ISampleProvider src, bool heldSilentUntilArmed) { _src = src; _ch = Math.Max(1, src.WaveFormat.Channels); _state = heldSilentUntilArmed ? 3 : 0; }

    /// <summary>
    /// Length is in frames: at 44.1 kHz, Arm(500) gives 22050. Any value of 1 ms or less still
    /// gives a fade of at least one frame.
    /// </summary>
    public void Arm(int ms) { _len = Math.Max(1L, (long)(WaveFormat.SampleRate * (Math.Max(ms, 1) / 1000.0))); _pos = 0; _state = 1; Log?.Invoke($"start fade armed: {ms} ms"); }

    public int Read(float[] buffer, int offset, int count)
    {
        int r = _src.Read(buffer, offset, count);
        if (_state == 0) return r;
        if (_state == 3) { Array.Clear(buffer, offset, r); return r; }
        int s = 0;
        // Armed: silence everything before the first audible sample.
        if (_state == 1)
        {
            int first = -1;
            // 0.0005 (about -66 dBFS) is the level that counts as the first sound.
            for (int i = 0; i < r; i++) if (Math.Abs(buffer[offset + i]) > 0.0005f) { first = i; break; }
            if (first < 0) { Array.Clear(buffer, offset, r); return r; }
            // Rounds down to the start of the frame, so every channel fades from the same point.
            s = first - first % _ch;
            _state = 2; _pos = 0;
            Log?.Invoke($"start fade: first sound heard, fading in over {_len * 1000 / WaveFormat.SampleRate} ms");
            if (s > 0) Array.Clear(buffer, offset, s);
        }
        while (s + _ch <= r)
        {
            // Gain runs in frames, not single samples, so all channels in a frame get the same
            // gain.
            double t = (double)_pos / _len; if (t > 1) t = 1;
            float g = (float)(t * t);           // square: barely audible at first, settles into the normal level
            for (int ch = 0; ch < _ch; ch++) buffer[offset + s + ch] *= g;
            // Samples after the last faded frame in this buffer pass through at full level.
            if (++_pos >= _len) { _state = 0; s += _ch; break; }
            s += _ch;
        }
        return r;
    }
}
