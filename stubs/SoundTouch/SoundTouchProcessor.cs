// Stand-in for the SoundTouch library (SoundTouch.Net), which NuGet here does not serve: real-time
// tempo (a small WSOLA time-stretch) and pitch (NAudio's SmbPitchShiftingSampleProvider) on
// interleaved float samples. Only the members Headliner.Audio calls.
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SoundTouch;

/// <summary>Samples go in with PutSamples, are time-stretched by Tempo, then pitch-shifted by
/// PitchSemiTones, and come out with ReceiveSamples. Counts are in frames (one sample per channel).</summary>
public sealed class SoundTouchProcessor
{
    // Stretch frames are 2 × Hop long with Hann windows at 50% overlap; each frame's start is
    // sought within ±Seek frames of its nominal place for the best match with the last frame.
    private const int Hop = 1024, Seek = 512;
    private static readonly float[] Window = Enumerable.Range(0, 2 * Hop)
        .Select(i => (float)(0.5 - 0.5 * Math.Cos(Math.PI * i / Hop))).ToArray();

    private int _rate = 44100, _ch = 2;
    private double _tempo = 1.0;
    private float _pitch = 1f;
    private Fifo _in = new(), _out = new();
    private float[] _ola = [];
    private bool _started;
    private int _nat;           // input frame where the last frame naturally carries on
    private double _nominal;    // input frame where the next frame should start, by tempo
    private SmbPitchShiftingSampleProvider _shift = null!;

    public SoundTouchProcessor() => Clear();

    public int SampleRate { set { _rate = value; Clear(); } }
    public int Channels { set { _ch = value; Clear(); } }
    /// <summary>Speed factor: 0.5 plays at half speed, 1.5 at one and a half; the key stays.</summary>
    public double Tempo { set => _tempo = value; }
    /// <summary>Key change in semitones; the speed stays.</summary>
    public double PitchSemiTones { set { _pitch = (float)Math.Pow(2, value / 12.0); _shift.PitchFactor = _pitch; } }

    public void PutSamples(float[] samples, int frames)
    {
        _in.Put(samples, frames * _ch);
        Stretch();
    }

    /// <summary>Frames written to <paramref name="buffer"/>; 0 when more input is needed.</summary>
    public int ReceiveSamples(float[] buffer, int maxFrames) => _shift.Read(buffer, 0, maxFrames * _ch) / _ch;

    /// <summary>Pads the input with silence so everything put in comes out.</summary>
    public void Flush()
    {
        _in.Put(new float[(4 * Hop + 2 * Seek) * _ch], (4 * Hop + 2 * Seek) * _ch);
        Stretch();
        // The pitch shifter holds back its frame size less one step (4096 − 1024).
        if (_pitch != 1f) _out.Put(new float[3072 * _ch], 3072 * _ch);
    }

    /// <summary>Drops everything buffered (used on seek).</summary>
    public void Clear()
    {
        _in = new(); _out = new();
        _ola = new float[Hop * _ch];
        _started = false; _nat = 0; _nominal = 0;
        _shift = new SmbPitchShiftingSampleProvider(new FifoReader(_out, WaveFormat.CreateIeeeFloatWaveFormat(_rate, _ch)), 4096, 4, _pitch);
    }

    private void Stretch()
    {
        int ch = _ch;
        if (!_started)
        {
            if (_in.Frames(ch) < Hop) return;
            // Starts as if a frame ended here, so the first output is the input unchanged.
            for (int i = 0; i < Hop * ch; i++) _ola[i] = _in[i] * Window[Hop + i / ch];
            _started = true;
        }
        while (_in.Frames(ch) >= Math.Max((int)_nominal + Seek, _nat) + 2 * Hop)
        {
            // At tempo 1 the nominal start is the natural one, so there is nothing to seek.
            int p = (int)_nominal == _nat ? _nat : BestStart(Math.Max(0, (int)_nominal - Seek), (int)_nominal + Seek);
            var block = new float[Hop * ch];
            for (int i = 0; i < Hop * ch; i++)
            {
                block[i] = _ola[i] + _in[p * ch + i] * Window[i / ch];
                _ola[i] = _in[(p + Hop) * ch + i] * Window[Hop + i / ch];
            }
            _out.Put(block, block.Length);
            _nat = p + Hop;
            _nominal += Hop * _tempo;
            int drop = Math.Max(0, Math.Min(_nat, (int)_nominal - Seek));
            _in.Drop(drop * ch); _nat -= drop; _nominal -= drop;
        }
    }

    /// <summary>The start in [from, to] whose first half best matches the input after the last frame
    /// (normalised cross-correlation of the channel sum).</summary>
    private int BestStart(int from, int to)
    {
        float[] ana = Mono(from, to - from + Hop), syn = Mono(_nat, Hop);
        int best = from;
        double bestScore = double.MinValue;
        for (int p = 0; p <= to - from; p++)
        {
            double dot = 0, energy = 1e-9;
            for (int i = 0; i < Hop; i += 2) { dot += ana[p + i] * syn[i]; energy += ana[p + i] * ana[p + i]; }
            double score = dot / Math.Sqrt(energy);
            if (score > bestScore) { bestScore = score; best = from + p; }
        }
        return best;
    }

    private float[] Mono(int start, int frames)
    {
        var m = new float[frames];
        for (int i = 0; i < frames; i++) for (int c = 0; c < _ch; c++) m[i] += _in[(start + i) * _ch + c];
        return m;
    }

    /// <summary>A growable first-in first-out float queue.</summary>
    private sealed class Fifo
    {
        private float[] _data = new float[16384];
        private int _start, _count;
        public int Frames(int ch) => _count / ch;
        public float this[int i] => _data[_start + i];

        public void Put(float[] src, int n)
        {
            if (_start + _count + n > _data.Length)
            {
                var d = _data.Length >= 2 * (_count + n) ? _data : new float[2 * (_count + n)];
                Array.Copy(_data, _start, d, 0, _count);
                _data = d; _start = 0;
            }
            Array.Copy(src, 0, _data, _start + _count, n);
            _count += n;
        }

        public int Take(float[] dst, int offset, int n)
        {
            n = Math.Min(n, _count);
            Array.Copy(_data, _start, dst, offset, n);
            Drop(n);
            return n;
        }

        public void Drop(int n) { _start += n; _count -= n; }
    }

    /// <summary>Feeds the stretched samples to NAudio's pitch shifter.</summary>
    private sealed class FifoReader(Fifo fifo, WaveFormat format) : ISampleProvider
    {
        public WaveFormat WaveFormat => format;
        public int Read(float[] buffer, int offset, int count) => fifo.Take(buffer, offset, count);
    }
}
