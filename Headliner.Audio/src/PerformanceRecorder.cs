using NAudio.Wave;

namespace Headliner.Audio;

/// <summary>Mic capture: meters the input and records one song performance to WAV.</summary>
public sealed class PerformanceRecorder : IDisposable
{
    /// <summary>
    /// Guards the writer and its path, since OnData runs on the capture thread while BeginFile,
    /// EndFile and Close run on the caller's.
    /// </summary>
    private readonly object _lk = new();
    private float _gain = 1f;
    public string? LastError { get; private set; }

    private WaveInEvent? _in;
    private WaveFileWriter? _writer;
    private string? _wav;
    private WaveFormat _fmt = new(44100, 16, 2);
    /// <summary>
    /// Running peaks in 0..1: OnData only raises them, reading Levels decays them.
    /// </summary>
    private float _l, _r;
    private volatile bool _clipped;

    public bool IsOpen => _in is not null;
    public bool Recording { get { lock (_lk) return _writer is not null; } }
    /// <summary>True if the mic signal hit the top of its range since the last ResetPeak, i.e. it was too loud and clipped.</summary>
    public bool Clipped => _clipped;
    public void ResetPeak() => _clipped = false;

    public (float l, float r) Levels
    {
        get
        {
            var l = _l; var r = _r;
            // Each read keeps 75% of the peak, so a meter polled every 50 ms falls to about a
            // tenth within eight polls once the input goes quiet.
            _l *= 0.75f; _r *= 0.75f;            // peak decay
            return (l, r);
        }
    }

    /// <summary>Mic volume: 0–100, 50 = unity gain, 100 = double.</summary>
    public void SetLevel(int levelPercent) => _gain = Math.Clamp(levelPercent, 0, 100) / 50f;

    public static List<string> Devices()
    {
        var list = new List<string>();
        try { for (int i = 0; i < WaveInEvent.DeviceCount; i++) list.Add(WaveInEvent.GetCapabilities(i).ProductName); }
        catch { }
        return list;
    }

    /// <summary>
    /// Matches by prefix either way, so a name cut short by the device list still finds its device.
    /// Null, empty or no match gives -1, the default input device.
    /// </summary>
    internal static int FindDevice(string? device)
    {
        if (string.IsNullOrEmpty(device)) return -1;
        var list = Devices();
        for (int i = 0; i < list.Count; i++)
            if (device.StartsWith(list[i], StringComparison.OrdinalIgnoreCase) || list[i].StartsWith(device, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    public bool Open(string? device, int levelPercent, bool stereo)
    {
        // Close discards any half-written take before the capture format can change.
        Close();
        try
        {
            SetLevel(levelPercent);
            // Written files use this same format, so mono or stereo is fixed per Open.
            _fmt = new WaveFormat(44100, 16, stereo ? 2 : 1);
            _clipped = false;
            _in = new WaveInEvent { DeviceNumber = FindDevice(device), WaveFormat = _fmt, BufferMilliseconds = 50 };
            _in.DataAvailable += OnData;
            _in.StartRecording();
            LastError = null;
            return true;
        }
        catch (Exception ex) { LastError = ex.Message; Close(); return false; }
    }

    private void OnData(object? s, WaveInEventArgs e)
    {
        try
        {
            float l = 0, r = 0;                  // this buffer's per-channel peaks for the meter and the clip flag
            int ch = _fmt.Channels;
            float g = _gain;
            // Samples are 16-bit little-endian. An odd trailing byte is skipped.
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                int v = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8));
                if (g != 1f)
                {
                    // Gain above 1 clips here: at level 100 (gain 2), a sample of 20000 becomes
                    // 32767.
                    v = (int)Math.Clamp(v * g, short.MinValue, short.MaxValue);
                    e.Buffer[i] = (byte)(v & 0xFF);
                    e.Buffer[i + 1] = (byte)((v >> 8) & 0xFF);
                }
                // 32768 scales -32768 to exactly 1.0.
                float a = Math.Abs(v) / 32768f;
                // Interleaved stereo: odd sample indexes are the right channel. In mono both
                // meters show the one channel.
                if (ch == 2 && ((i / 2) & 1) == 1) { if (a > r) r = a; } else { if (a > l) l = a; if (ch == 1 && a > r) r = a; }
            }
            if (l > _l) _l = l;
            if (r > _r) _r = r;
            // 0.985 × 32768 ≈ 32276, so any sample within about 490 of full scale counts as
            // clipped.
            if (l >= 0.985f || r >= 0.985f) _clipped = true;   // hit (within ~0.15 dB of) full scale — that's clipping
            lock (_lk) _writer?.Write(e.Buffer, 0, e.BytesRecorded);   // the gain-adjusted buffer goes to the open file
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>Start a fresh WAV for one song; the previous file (if any) is closed but kept.</summary>
    public bool BeginFile(string wavPath)
    {
        // Disposing the old writer finalizes its header, so the earlier file stays playable; it is
        // let go before the new one is made, so a failed start cannot later discard it.
        try { lock (_lk) { _writer?.Dispose(); _writer = null; _wav = null; _writer = new WaveFileWriter(wavPath, _fmt); _wav = wavPath; } return true; }
        catch (Exception ex) { LastError = ex.Message; return false; }
    }

    /// <summary>Stop writing to the current file and return its path.</summary>
    public string? EndFile()
    {
        lock (_lk)
        {
            var p = _wav;
            try { _writer?.Dispose(); } catch { }
            _writer = null; _wav = null;
            return p;
        }
    }

    /// <summary>
    /// Delete failures are ignored; the take is simply dropped.
    /// </summary>
    public void DiscardFile() { var p = EndFile(); if (p is not null) try { File.Delete(p); } catch { } }

    public void Close()
    {
        // Any take still being written is deleted, not kept.
        DiscardFile();
        try { _in?.StopRecording(); } catch { }
        try { _in?.Dispose(); } catch { }
        _in = null; _l = _r = 0;
    }

    /// <summary>Peak-normalize a WAV so the vocal lands at a consistent level (~90% of full scale),
    /// capping the boost so a near-silent recording doesn't become pure hiss. Rewrites the file in place.</summary>
    public static void NormalizeWav(string wav)
    {
        byte[] data; WaveFormat fmt;
        using (var r = new WaveFileReader(wav))
        {
            fmt = r.WaveFormat;
            // Reader length is the data chunk in bytes, so the whole take is held in memory.
            data = new byte[r.Length];
            int n = 0;
            while (n < data.Length) { int k = r.Read(data, n, data.Length - n); if (k <= 0) break; n += k; }
        }
        int peak = 0;
        for (int i = 0; i + 1 < data.Length; i += 2) { int a = Math.Abs((short)(data[i] | (data[i + 1] << 8))); if (a > peak) peak = a; }
        // A peak under 800 (about 2.4% of full scale) is left alone.
        if (peak < 800) return;                                    // effectively silence — leave it
        // Example: peak 10000 gives 2.95x; peak 2000 would give 14.75x but is capped at 6x.
        float gain = Math.Min(6f, 29500f / peak);                  // ~90% of full scale, at most 6x
        if (gain > 0.97f && gain < 1.03f) return;                  // already right
        for (int i = 0; i + 1 < data.Length; i += 2)
        {
            int v = (int)Math.Clamp((short)(data[i] | (data[i + 1] << 8)) * gain, short.MinValue, short.MaxValue);
            data[i] = (byte)(v & 0xFF); data[i + 1] = (byte)((v >> 8) & 0xFF);
        }
        string tmp = wav + ".n";
        // Writes to a side file and then replaces, so a failed write leaves the original WAV
        // whole.
        using (var w = new WaveFileWriter(tmp, fmt)) w.Write(data, 0, data.Length);
        File.Move(tmp, wav, true);
    }

    /// <summary>Normalize (if asked), then encode the WAV to MP3 (async) or just move it to the chosen path.
    /// An MP3 the OS encoder can't make (no MediaFoundation on this box) falls back to saving a WAV, so the take is never lost.</summary>
    public static void Finish(string wav, string finalPathNoExt, string format, bool normalize, Action<string?, string?> done)
    {
        _ = Task.Run(() =>
        {
            try
            {
                if (normalize) { try { NormalizeWav(wav); } catch { /* keep the original on failure */ } }
                // Parse the bitrate out of the option string.
                if (format.StartsWith("MP3", StringComparison.OrdinalIgnoreCase))
                {
                    // "MP3" with neither 320 nor 128 in the option string encodes at 192 kbps.
                    int kbps = format.Contains("320") ? 320 : format.Contains("128") ? 128 : 192;
                    var mp3 = finalPathNoExt + ".mp3";
                    try
                    {
                        NAudio.MediaFoundation.MediaFoundationApi.Startup();
                        using (var r = new WaveFileReader(wav)) MediaFoundationEncoder.EncodeToMp3(r, mp3, kbps * 1000);
                        try { File.Delete(wav); } catch { }
                        done(mp3, null);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Fall back to saving the WAV so the take isn't lost, and say why.
                        var wavFallback = finalPathNoExt + ".wav";
                        // Moved, not copied, so only one copy of the take remains.
                        File.Move(wav, wavFallback, true);
                        done(wavFallback, "MP3 could not be made on this computer (" + ex.Message + "), so it was saved as a WAV.");
                        return;
                    }
                }
                {
                    // Any format not starting with "MP3" is saved as WAV.
                    var dest = finalPathNoExt + ".wav";
                    File.Move(wav, dest, true);
                    done(dest, null);
                }
            }
            catch (Exception ex) { done(null, ex.Message); }
        });
    }

    public void Dispose() => Close();
}
