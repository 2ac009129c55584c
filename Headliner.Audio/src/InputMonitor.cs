/*
 * Captures the chosen input at 44.1 kHz 16-bit stereo and keeps only the loudest absolute sample
 * seen, as a 0–1 level, for a caller to poll. Start resolves the device name through
 * PerformanceRecorder.FindDevice and restarts capture. Each buffer can raise the shared peak, and
 * each Peak read hands it back and lowers it.
 */
using NAudio.Wave;

namespace Headliner.Audio;

/// <summary>Tiny mic-level monitor for the setup checklist (no recording, no SFX — just a level number).</summary>
public sealed class InputMonitor : IDisposable
{
    private WaveInEvent? _in;
    private volatile float _peak;
    /// <summary>
    /// Each read returns the stored peak and keeps 60% of it, so with no new sound a level of 0.5
    /// reads back as 0.5, then 0.3, then 0.18.
    /// </summary>
    public float Peak { get { var p = _peak; _peak = p * 0.6f; return p; } }
    public string? Error { get; private set; }

    public bool Start(string? device)
    {
        Stop();
        try
        {
            _in = new WaveInEvent { DeviceNumber = PerformanceRecorder.FindDevice(device), WaveFormat = new WaveFormat(44100, 16, 2), BufferMilliseconds = 50 };
            _in.DataAvailable += (_, e) =>
            {
                int p = 0;
                // Samples are little-endian 16-bit; the short cast restores the sign, and both
                // channels feed one peak.
                for (int i = 0; i + 1 < e.BytesRecorded; i += 2) { int v = Math.Abs((int)(short)(e.Buffer[i] | (e.Buffer[i + 1] << 8))); if (v > p) p = v; }
                float lvl = p / 32768f; if (lvl > _peak) _peak = lvl;
            };
            _in.StartRecording();
            Error = null;
            return true;
        }
        catch (Exception ex) { Error = ex.Message; Stop(); return false; }
    }

    public void Stop() { try { _in?.StopRecording(); } catch { } try { _in?.Dispose(); } catch { } _in = null; }
    public void Dispose() => Stop();
}
