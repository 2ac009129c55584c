// Process-wide graphic-EQ model: 10 peaking bands shared by every player; the UI edits
// these and each player's EQ stage rebuilds its coefficients whenever the Version it last
// saw differs.
namespace Headliner.Audio;

/// <summary>
/// Gains are written here and read on audio threads without locking; Version signals the change.
/// </summary>
public static class EqState
{
    public static readonly int[] Freqs = [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];
    public static readonly float[] Gains = new float[10];
    private static int _version;
    public static int Version => _version;
    public static volatile bool Enabled = true;

    public static void Set(int band, float db)
    {
        // Gains are held to -12..+12 dB; an out-of-range band index throws.
        Gains[band] = Math.Clamp(db, -12f, 12f);
        Interlocked.Increment(ref _version);
    }

    /// <summary>Forces every player's EQ stage to rebuild on next read (e.g. when the enable toggle flips).</summary>
    public static void Touch() => Interlocked.Increment(ref _version);

    /// <summary>Compact band label for the strip ("31", "1k", "16k") and the spoken name ("31 Hz", "1 kHz", "16 kHz").</summary>
    public static string Label(int i) => Freqs[i] < 1000 ? Freqs[i].ToString() : (Freqs[i] / 1000) + "k";
    /// <summary>
    /// kHz labels use integer division, which is exact for these frequencies.
    /// </summary>
    public static string Name(int i) => Freqs[i] < 1000 ? Freqs[i] + " Hz" : (Freqs[i] / 1000) + " kHz";
}

/// <summary>
/// 10-band peaking EQ stage of a player's chain. NAudio's BiQuadFilter holds per-sample
/// state, so each player owns its own instance; a band's Peaking coefficients are rebuilt
/// only when the global model's version changes and that band's gain differs.
/// </summary>
public sealed class GraphicEq : NAudio.Wave.ISampleProvider
{
    public GraphicEq(NAudio.Wave.ISampleProvider source)
    {
        _src = source;
        _ch = Math.Max(1, source.WaveFormat.Channels);
        // One filter per channel per band, since each filter carries its own sample history.
        _filters = new NAudio.Dsp.BiQuadFilter[_ch, 10];
    }

    private readonly NAudio.Wave.ISampleProvider _src;
    private readonly NAudio.Dsp.BiQuadFilter[,] _filters;
    private readonly int _ch;
    private bool _active;
    private readonly float[] _cur = new float[10];
    /// <summary>
    /// -1 never equals a real version, so the first Read always builds the filters.
    /// </summary>
    private int _ver = -1;

    public NAudio.Wave.WaveFormat WaveFormat => _src.WaveFormat;

    private void Rebuild()
    {
        _ver = EqState.Version;
        bool bypass = true;
        for (int b = 0; b < 10; b++)
        {
            float db = EqState.Gains[b];
            // A band is rebuilt only when its gain changed, so untouched bands keep their filter
            // state.
            if (_filters[0, b] is null || db != _cur[b])
            {
                _cur[b] = db;
                for (int c = 0; c < _ch; c++)
                    _filters[c, b] = NAudio.Dsp.BiQuadFilter.PeakingEQ(_src.WaveFormat.SampleRate, EqState.Freqs[b], 1.41f, db);
            }
            if (db != 0f) bypass = false;
        }
        // The EQ is skipped when every band is 0 dB or it is disabled.
        _active = !bypass && EqState.Enabled;
    }

    /// <summary>Samples are interleaved by channel in this pipeline (order: EQ before FadeInOut).</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        int n = _src.Read(buffer, offset, count);
        // Checked after the read, so a change takes effect on this buffer.
        if (_ver != EqState.Version) Rebuild();
        if (!_active) return n;
        for (int i = 0; i < n; i++)
        {
            // Interleaved layout: sample i belongs to channel i modulo the channel count.
            int ch = i % _ch;
            float s = buffer[offset + i];
            for (int b = 0; b < 10; b++)
                if (_cur[b] != 0f) s = _filters[ch, b].Transform(s);
            // Clamped because boosted bands can push samples past full scale.
            buffer[offset + i] = Math.Clamp(s, -1f, 1f);
        }
        return n;
    }
}
