using NAudio.Wave;

namespace Headliner.Audio;

/// <summary>
/// Output device discovery and matching. Every player resolves the wanted device name
/// when it opens its output.
/// Duplicate device names are common on Windows (one friendly name per endpoint), so the
/// resolution policy is: the first exact match wins; otherwise the first prefix match.
/// Prefix matching tolerates friendly-name truncation, and only applies once both sides
/// are long enough to identify a device unambiguously.
/// </summary>
public static class AudioDevices
{
    /// <summary>Enumerates device names in WaveOut (MME) index order.</summary>
    public static IReadOnlyList<string> Outputs()
    {
        var names = new List<string>();
        try
        {
            // A failure during enumeration keeps the names collected so far.
            for (int i = 0; i < WaveOut.DeviceCount; i++) names.Add(WaveOut.GetCapabilities(i).ProductName);
        }
        catch { }
        return names;
    }

    /// <summary>Best-match index for <paramref name="wanted"/>; -1 = default device (nothing wanted, or the saved device is absent).</summary>
    public static int Match(IReadOnlyList<string> names, string? wanted, out bool missing)
    {
        missing = false;
        // Blank or null means the default device and is not reported as missing.
        if (string.IsNullOrWhiteSpace(wanted)) return -1;
        wanted = wanted.Trim();
        // The exact pass runs over all names first, so an exact match beats an earlier prefix
        // match.
        for (int i = 0; i < names.Count; i++) if (string.Equals(names[i], wanted, StringComparison.OrdinalIgnoreCase)) return i;
        for (int i = 0; i < names.Count; i++) if (SameDevice(names[i], wanted)) return i;
        missing = true;
        return -1;
    }

    /// <summary>Exact match, or one name tolerates the other being the longer/full variant of the same device.</summary>
    public static bool SameDevice(string a, string b)
    {
        a = a.Trim();
        b = b.Trim();
        // Names under 12 characters after trimming only match exactly, ignoring case.
        if (a.Length < 12 || b.Length < 12) return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Opens an initialized WaveOutEvent. If the wanted device fails, falls back to the default instead of silence.</summary>
    public static WaveOutEvent Open(string? name, IWaveProvider source, int latencyMs, out bool missing)
    {
        int device = Match(Outputs(), name, out missing);
        var output = new WaveOutEvent { DesiredLatency = latencyMs, DeviceNumber = device };
        try
        {
            output.Init(source);
            return output;
        }
        catch when (device != -1)
        {
            try { output.Dispose(); } catch { }
            // Reported as missing even when the device exists but failed to open.
            missing = true;
            var fallback = new WaveOutEvent { DesiredLatency = latencyMs };
            fallback.Init(source);
            return fallback;
        }
    }
}
