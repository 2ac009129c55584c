/*
 * Pulls 44.1 kHz stereo float audio from a source, runs it through a SoundTouch processor with
 * tempo held at 1.0, and returns pitch-shifted audio of the requested length. Semitones may be set
 * from another thread, and Read applies a change only at the start of a call. When the source runs
 * dry, the rest of the request is zero-filled, so Read reports every whole frame asked for.
 */
using NAudio.Wave;
using SoundTouch;

namespace Headliner.Audio;

/// <summary>Shifts the pitch of a 44.1 kHz stereo stream by −12..+12 semitones (SoundTouch, speed unchanged).
/// Reads the source in 8192-sample chunks.</summary>
public sealed class PitchShiftProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly SoundTouchProcessor _st = new() { SampleRate = 44100, Channels = 2 };
    private readonly float[] _in = new float[8192];
    private readonly float[] _tmp = new float[8192];
    private volatile int _semitones;
    private int _applied;

    public PitchShiftProvider(ISampleProvider source)
    {
        if (source.WaveFormat.SampleRate != 44100 || source.WaveFormat.Channels != 2) throw new ArgumentException("Expected 44.1 kHz stereo.");
        _source = source;
        _st.Tempo = 1.0;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;
    public int Semitones { get => _semitones; set => _semitones = Math.Clamp(value, -12, 12); }

    public int Read(float[] buffer, int offset, int count)
    {
        // _applied tracks the processor's current setting, so it is reconfigured only when the
        // value changes.
        if (_applied != _semitones) { _applied = _semitones; _st.PitchSemiTones = _applied; }
        // Work is in stereo frames: a count of 1001 gives want 500 and a return of 1000.
        int want = count / 2, written = 0;
        while (written < want)
        {
            // Asks for at most 4096 frames, the number that fits in _tmp.
            int got = _st.ReceiveSamples(_tmp, Math.Min(want - written, _tmp.Length / 2));
            if (got > 0)
            {
                int dst = offset + written * 2;
                for (int i = 0; i < got * 2; i++) buffer[dst + i] = _tmp[i];
                written += got;
            }
            else
            {
                int read = _source.Read(_in, 0, _in.Length);
                if (read == 0) { for (int i = offset + written * 2; i < offset + want * 2; i++) buffer[i] = 0f; written = want; break; }
                // The source count is in floats, so halving it gives stereo frames.
                _st.PutSamples(_in, read / 2);
            }
        }
        return want * 2;
    }
}
