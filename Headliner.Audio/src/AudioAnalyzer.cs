using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Headliner.Audio;

/// <summary>
/// Scans the first and last 30 seconds of a track for the real start and end of audible
/// content, and measures overall loudness. Silence trimming works the way songs feel: the
/// note starts when it sounds, with a configurable amount of breathing room retained so the
/// transition is never abrupt.
/// </summary>
public static class AudioAnalyzer
{
    /// <summary>Below this RMS a block counts as silence (~-48 dBFS).</summary>
    private const double SilenceRms = 0.004;

    /// <summary>Normalization target loudness (RMS), roughly -18 dBFS.</summary>
    private const double TargetRms = 0.126;

    /// <summary>
    /// Analysis resolution: block index times 0.05 s gives a time, e.g. block 120 starts at 6 s.
    /// </summary>
    private const double BlockSeconds = 0.05;

    public static AudioPlan Analyze(byte[] mp3, bool trimSilence, bool normalize,
        TimeSpan retainOpen, TimeSpan retainClose)
    {
        // With both options off the MP3 is never decoded.
        if (!trimSilence && !normalize) return AudioPlan.None;
        try
        {
            using var reader = new Mp3FileReader(new MemoryStream(mp3));
            var total = reader.TotalTime;
            // Tracks under 20 seconds keep the neutral plan even when trimming or normalization is
            // requested.
            if (total < TimeSpan.FromSeconds(20)) return AudioPlan.None; // too short to bother

            TimeSpan start = TimeSpan.Zero;
            TimeSpan? end = null;
            float gain = 1;

            if (trimSilence)
            {
                // Index of the first block louder than the silence threshold within the first 30
                // seconds; -1 when all of it is silent, which leaves the start untouched.
                int first = Blocks(reader, TimeSpan.Zero, TimeSpan.FromSeconds(30))
                    .FindIndex(b => b > SilenceRms);
                if (first >= 0)
                {
                    // The trim needs at least half a second beyond the retained lead-in, e.g. with
                    // 4 s retained, sound at 6 s starts playback at 2 s, but sound at 4.3 s starts
                    // at zero.
                    var detected = TimeSpan.FromSeconds(first * BlockSeconds);
                    // Only trim when there is meaningful silence to remove.
                    if (detected > retainOpen + TimeSpan.FromSeconds(0.5))
                        start = detected - retainOpen;
                }

                // For tracks shorter than 30 seconds the tail window starts at zero and overlaps
                // the head scan.
                var tailFrom = total - TimeSpan.FromSeconds(30);
                if (tailFrom < TimeSpan.Zero) tailFrom = TimeSpan.Zero;
                int last = Blocks(reader, tailFrom, TimeSpan.FromSeconds(30))
                    .FindLastIndex(b => b > SilenceRms);
                if (last >= 0)
                {
                    // Adding one block makes the end fall after the last loud block, e.g. a tail
                    // from 170 s with last index 99 ends detection at 175 s.
                    var detected = tailFrom + TimeSpan.FromSeconds((last + 1) * BlockSeconds);
                    if (total - detected > retainClose + TimeSpan.FromSeconds(0.5))
                        end = detected + retainClose;
                }
            }

            // Runs after the silence scans; LoudnessGain moves the reader position itself, so
            // order doesn't matter to it.
            if (normalize) gain = LoudnessGain(reader, total);
            return new AudioPlan(start, end, gain);
        }
        catch
        {
            return AudioPlan.None; // analysis is best-effort; playback always proceeds
        }
    }

    /// <summary>RMS of consecutive blocks starting at <paramref name="from"/>.</summary>
    private static List<double> Blocks(Mp3FileReader r, TimeSpan from, TimeSpan length)
    {
        var result = new List<double>();
        // Seeking here positions the shared reader; each scan starts from its own offset rather
        // than where the last one stopped.
        r.CurrentTime = from < TimeSpan.Zero ? TimeSpan.Zero : from;
        var sp = r.ToSampleProvider();
        // Counts interleaved samples, e.g. 44100 Hz stereo gives 4410 floats per 50 ms block.
        int samplesPerBlock = (int)(sp.WaveFormat.SampleRate * sp.WaveFormat.Channels * BlockSeconds);
        var buffer = new float[samplesPerBlock];
        int blocks = (int)(length.TotalSeconds / BlockSeconds);
        for (int i = 0; i < blocks; i++)
        {
            int read = sp.Read(buffer, 0, samplesPerBlock);
            // The reader running out ends the scan early, so the list can be shorter than the
            // requested length.
            if (read <= 0) break;
            double sum = 0;
            for (int k = 0; k < read; k++) sum += buffer[k] * buffer[k];
            result.Add(Math.Sqrt(sum / read));
        }
        return result;
    }

    /// <summary>
    /// Integrated loudness approximated from sampled windows spread across the track, skipping
    /// silence. Clamped to avoid blasting quiet sources or pumping loud ones.
    /// </summary>
    private static float LoudnessGain(Mp3FileReader r, TimeSpan total)
    {
        double sum = 0;
        long count = 0;
        double peak = 0;
        const int windows = 8;
        const double seconds = 3;
        for (int w = 0; w < windows; w++)
        {
            // Windows spread evenly from 10% to 90% of the track, e.g. 8 windows at 10%, 21.4%,
            // ... 90%, avoiding intros and outros.
            var at = TimeSpan.FromSeconds(total.TotalSeconds * (0.1 + 0.8 * w / (windows - 1)));
            r.CurrentTime = at;
            var sp = r.ToSampleProvider();
            var buffer = new float[(int)(sp.WaveFormat.SampleRate * sp.WaveFormat.Channels * seconds)];
            int read = sp.Read(buffer, 0, buffer.Length);
            if (read <= 0) continue;
            double wsum = 0, wpeak = 0;
            for (int k = 0; k < read; k++)
            {
                wsum += buffer[k] * buffer[k];
                wpeak = Math.Max(wpeak, Math.Abs(buffer[k]));
            }
            double wrms = Math.Sqrt(wsum / read);
            // Windows below 0.01 RMS are excluded from both the loudness average and the peak.
            if (wrms < 0.01) continue; // silence window
            sum += wsum;
            count += read;
            peak = Math.Max(peak, wpeak);
        }
        if (count == 0) return 1;
        double rms = Math.Sqrt(sum / count);
        // Gain stays within 0.5..2.0, e.g. an RMS of 0.063 would ask for 2.0 and be held there.
        double gain = Math.Clamp(TargetRms / rms, 0.5, 2.0);
        // Never exceed a safe headroom after applying the scale.
        if (peak > 0 && peak * gain > 0.98) gain = 0.98 / peak;
        // Changes under 3% are dropped to unity gain.
        return Math.Abs(gain - 1) < 0.03 ? 1 : (float)gain;
    }
}
