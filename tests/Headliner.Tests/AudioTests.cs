using Headliner.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Headliner.Tests;

/// <summary>The audio library's jobs that run without Windows: key change, EQ, start fade-in,
/// output device matching, and recording normalization and saving. Made on synthetic 44.1 kHz signals.</summary>
public class AudioTests
{
    private const int Rate = 44100;

    private static ISampleProvider Tone(double hz, SignalGeneratorType type = SignalGeneratorType.Sin, double gain = 0.5)
        => new SignalGenerator(Rate, 2) { Frequency = hz, Gain = gain, Type = type };

    private static float[] ReadAll(ISampleProvider p, double seconds)
    {
        var all = new float[(int)(seconds * Rate) * 2];
        var chunk = new float[8192];
        for (int n = 0; n < all.Length;)
        {
            int k = p.Read(chunk, 0, Math.Min(chunk.Length, all.Length - n));
            if (k == 0) break;
            Array.Copy(chunk, 0, all, n, k); n += k;
        }
        return all;
    }

    /// <summary>Left-channel frequency by rising zero crossings between two times.</summary>
    private static double Frequency(float[] s, double from, double to)
    {
        int a = (int)(from * Rate), b = (int)(to * Rate), rises = 0;
        for (int i = a + 1; i < b; i++) if (s[2 * i - 2] < 0 && s[2 * i] >= 0) rises++;
        return rises / (to - from);
    }

    private static double Rms(float[] s) => Math.Sqrt(s.Skip(s.Length / 2).Average(v => (double)v * v));

    [Fact]
    public void PitchShift_MovesKeyByInterval_KeepsLength()
    {
        // One second of A4, then silence: a fifth up is E5 and the tone still lasts about a second.
        var src = new OffsetSampleProvider(Tone(440)) { Take = TimeSpan.FromSeconds(1), LeadOut = TimeSpan.FromSeconds(1) };
        var shifted = new PitchShiftProvider(src) { Semitones = 7 };
        var o = ReadAll(shifted, 1.5);

        Assert.InRange(Frequency(o, 0.3, 0.8), 440 * Math.Pow(2, 7 / 12.0) * 0.98, 440 * Math.Pow(2, 7 / 12.0) * 1.02);
        int last = 0;
        for (int i = 0; i < o.Length / 2; i++) if (Math.Abs(o[2 * i]) > 0.05f) last = i;
        Assert.InRange(last / (double)Rate, 0.95, 1.15);
    }

    [Fact]
    public void GraphicEq_BandGainChangesThatBandOnly()
    {
        double Level() => Rms(ReadAll(new GraphicEq(Tone(1000, gain: 0.1)), 0.2));
        try
        {
            double flat = Level();
            EqState.Set(5, 12);                       // the 1 kHz band
            Assert.InRange(Level() / flat, 3.5, 4.5); // +12 dB ≈ ×4
            EqState.Set(5, 0);
            EqState.Set(0, 12);                       // the 31 Hz band leaves 1 kHz alone
            Assert.InRange(Level() / flat, 0.95, 1.1);
            EqState.Enabled = false; EqState.Set(5, 12);
            Assert.InRange(Level() / flat, 0.99, 1.01);
        }
        finally { EqState.Enabled = true; EqState.Set(0, 0); EqState.Set(5, 0); }
    }

    [Fact]
    public void StartFadeIn_SilentUntilFirstSound_ThenSquareRamp()
    {
        // A square wave has a constant magnitude, so each output sample shows the fade's gain.
        var held = new StartFadeIn(Tone(440, SignalGeneratorType.Square), heldSilentUntilArmed: true);
        Assert.All(ReadAll(held, 0.1), v => Assert.Equal(0f, v));

        var fade = new StartFadeIn(new OffsetSampleProvider(Tone(440, SignalGeneratorType.Square)) { DelayBy = TimeSpan.FromSeconds(0.2) }, false);
        fade.Arm(100);
        var o = ReadAll(fade, 0.5);
        int onset = (int)(0.2 * Rate);
        Assert.Equal(0f, Math.Abs(o[2 * onset - 2]));
        Assert.Equal(0.5f * 0.25f, Math.Abs(o[2 * (onset + Rate / 20)]), 0.005f);   // halfway: (½)²
        Assert.Equal(0.5f, Math.Abs(o[2 * (onset + Rate / 10 + 10)]), 0.0001f);     // after 100 ms: full level
    }

    [Fact]
    public void AudioDevices_Match_Rules()
    {
        string[] names = ["Speakers (Realtek High Definition Audio)", "Speakers (Realtek High", "Headphones (USB Audio Dev", "HDMI"];
        Assert.Equal(1, AudioDevices.Match(names, "speakers (realtek high", out var missing));   // exact beats the earlier prefix
        Assert.False(missing);
        Assert.Equal(2, AudioDevices.Match(names, "Headphones (USB Audio Device)", out missing)); // truncated name
        Assert.False(missing);
        Assert.Equal(-1, AudioDevices.Match(names, "  ", out missing));                           // blank is the default
        Assert.False(missing);
        Assert.Equal(-1, AudioDevices.Match(names, "HDMI 2", out missing));                       // short names match exactly only
        Assert.True(missing);
    }

    [Theory]
    [InlineData(10000, 29500)]  // to ~90% of full scale
    [InlineData(2000, 12000)]   // boost capped at 6×
    [InlineData(500, 500)]      // near-silence left alone
    public void NormalizeWav_ScalesPeak(int peak, int expected)
    {
        using var dir = new TempDir();
        var wav = Path.Combine(dir.Path, "take.wav");
        using (var w = new WaveFileWriter(wav, new WaveFormat(Rate, 16, 1)))
            for (int i = 0; i < Rate / 10; i++) w.WriteSample((float)(peak / 32768.0 * Math.Sin(2 * Math.PI * 440 * i / Rate)));

        PerformanceRecorder.NormalizeWav(wav);

        float max = 0;
        using (var r = new WaveFileReader(wav)) { float[]? f; while ((f = r.ReadNextSampleFrame()) is not null) max = Math.Max(max, Math.Abs(f[0])); }
        Assert.InRange(max * 32768, expected * 0.98, expected * 1.02);
    }

    [Fact]
    public async Task RecordedTake_AsWav_IsMovedToItsName()
    {
        using var dir = new TempDir();
        var wav = Path.Combine(dir.Path, "~take.wav");
        // A take that cannot start leaves the previous one on disk.
        using (var rec = new PerformanceRecorder())
        {
            Assert.True(rec.BeginFile(wav));
            Assert.False(rec.BeginFile(Path.Combine(dir.Path, "gone", "~take.wav")));
            rec.Close();
        }
        Assert.True(File.Exists(wav));
        using (var w = new WaveFileWriter(wav, new WaveFormat(Rate, 16, 2))) w.Write(new byte[4000], 0, 4000);
        var done = new TaskCompletionSource<(string?, string?)>();

        PerformanceRecorder.Finish(wav, Path.Combine(dir.Path, "Ann - Lola"), "WAV", false, (f, e) => done.SetResult((f, e)));

        var (file, err) = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((Path.Combine(dir.Path, "Ann - Lola.wav"), null), (file, err));
        Assert.True(File.Exists(file));
        Assert.False(File.Exists(wav));
    }
}
