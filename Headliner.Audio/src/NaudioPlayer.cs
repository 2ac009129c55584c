using Headliner.Core.Playback;
using NAudio.Wave;

namespace Headliner.Audio;

/// <summary>
/// Song playback: decodes an MP3 cue, applies the analysis plan, pitch/tempo, channel mode
/// and EQ, and plays it on a WaveOutEvent with start fade-in, fade-out, seek and transport.
/// </summary>
public sealed class NaudioPlayer : IAudioPlayer, IDisposable
{
    private WaveOutEvent? _out;
    private SongStream? _stream;
    private NAudio.Wave.SampleProviders.FadeInOutSampleProvider? _fade;
    private StartFadeIn? _startFade;
    private int _key;

    /// <summary>Pitch shift, -12..+12 semitones.</summary>
    public int KeyShift
    {
        get => _key;
        set
        {
            // Applies live to a loaded stream and is kept for the next Load.
            _key = Math.Clamp(value, -12, 12);
            if (_stream != null) _stream.PitchSemitones = _key;
        }
    }

    private int _tempo = 100;

    /// <summary>Tempo percent, 50..150 (100 = original speed; independent of pitch).</summary>
    public int TempoPercent
    {
        get => _tempo;
        set
        {
            _tempo = Math.Clamp(value, 50, 150);
            if (_stream != null) _stream.TempoPercent = _tempo;
        }
    }
    private volatile bool _ended;
    private volatile bool _stoppedByHost;
    private int _channel;      // 0 stereo, 1 left, 2 right - toggled at runtime via SetChannel

    /// <summary>Trim leading/trailing silence on load.</summary>
    public bool SilenceDetect { get; set; }
    /// <summary>Loudness normalization on load.</summary>
    public bool VolumeNorm { get; set; }
    /// <summary>Silence kept before the first / after the last note when trimming.</summary>
    public TimeSpan OpeningSilenceRetained { get; set; } = TimeSpan.FromMilliseconds(4000);
    public TimeSpan ClosingSilenceRetained { get; set; } = TimeSpan.FromMilliseconds(4000);
    private float _volume = 1f;
    /// <summary>Uniform playback gain 0..1.</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            try { if (_out != null) _out.Volume = _volume; } catch { } // not-yet-initialized is fine; Load re-applies it
        }
    }

    /// <summary>Output device NAME, resolved at Load. Empty follows the Windows default. A missing
    /// device falls back to the default rather than throwing; the host can check <see cref="OutputMissing"/>.</summary>
    public string OutputDevice { get; set; } = "";

    /// <summary>True if playback fell back to the default because the saved device is gone.</summary>
    public bool OutputMissing { get; private set; }

    /// <summary>Fade from silence when playback starts (0 = off; song only, never SFX/bit).</summary>
    public int StartFadeMs { get; set; }

    /// <summary>Fade-out duration in ms for a faded stop.</summary>
    public int FadeOutMs { get; set; } = 1000;

    /// <summary>Hard-stop fade in ms (back/reset/load); below 50 the output stops at once.</summary>
    public int ShortFadeMs { get; set; }

    public AudioPlan LastPlan { get; private set; } = AudioPlan.None;

    /// <summary>Optional diagnostics sink, handed to the start fade-in.</summary>
    public Action<string>? LogHook { get; set; }

    public string? LastError { get; private set; }

    public void Load(byte[] audio, string extension)
    {
        // Only MP3 is decoded so far.
        if (!extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Audio type {extension} is not supported yet (only .mp3).");
        // The previous output and stream are released before the new ones are built.
        Release();
        _ended = false;
        _stoppedByHost = false;
        // Analysis runs on every Load with the options current at that moment.
        LastPlan = AudioAnalyzer.Analyze(audio, SilenceDetect, VolumeNorm, OpeningSilenceRetained, ClosingSilenceRetained);
        _stream = new SongStream(audio, LastPlan) { PitchSemitones = _key, TempoPercent = _tempo, Channel = _channel };
        // EQ sits between the boundary trim/gain and the natural fade-in/out so the fade-in ramp
        // still goes from silence (not from an EQ-shaped level) during the start delay.
        _startFade = new StartFadeIn(new GraphicEq(_stream), StartFadeMs > 0);
        _startFade.Log = LogHook;
        _fade = new NAudio.Wave.SampleProviders.FadeInOutSampleProvider(_startFade);
        _out = AudioDevices.Open(OutputDevice, _fade.ToWaveProvider(), 100, out bool missing);
        OutputMissing = missing;
        // The output only exists after Open, so a volume set earlier is applied here.
        try { _out.Volume = _volume; } catch { }
        _out.PlaybackStopped += (s, e) =>
        {
            if (e.Exception != null) LastError = e.Exception.ToString();
            // Only a stop the host didn't request counts as the song ending, and only from the
            // current output: a late stop of an output released by a newer Load is not this song's.
            if (!_stoppedByHost && ReferenceEquals(s, _out)) _ended = true;
        };
    }

    public void Seek(TimeSpan position) => _stream?.Seek(position);

    /// <summary>Audio-channel mode: 0 stereo, 1 left only, 2 right only.</summary>
    public void SetChannel(int mode)
    {
        _channel = Math.Clamp(mode, 0, 2);
        if (_stream != null) _stream.Channel = _channel;
    }

    /// <summary>Live output meter: the song stream's peak levels, 0 when nothing is loaded.</summary>
    public (float Left, float Right) Levels => _stream?.Levels ?? (0, 0);

    public void Play()
    {
        _out?.Play();
        // Armed after Play; the fade length is held to 50..10000 ms.
        if (StartFadeMs > 0) _startFade?.Arm(Math.Clamp(StartFadeMs, 50, 10_000));
    }
    public void Pause() => _out?.Pause();
    public void Resume() => _out?.Play();
    public void Stop(bool fade)
    {
        var output = _out;
        var f = _fade;
        // Set before the null check, so a stop with nothing loaded still marks the player as
        // stopped by the host.
        _stoppedByHost = true; // a host-initiated stop is reported as stopped, never as song-ended
        if (output == null) return;
        int ms = Math.Clamp(fade ? FadeOutMs : ShortFadeMs, 0, 10_000);
        // Below 50 ms, or before any Load, the output stops at once.
        if (ms >= 50 && f != null)
        {
            f.BeginFadeOut(ms);
            // Stops 100 ms after the fade ends so the stop doesn't cut the ramp short.
            Task.Delay(ms + 100).ContinueWith(_ => { try { output.Stop(); } catch { } });
        }
        else
        {
            output.Stop();
        }
    }

    public TimeSpan Position
    {
        get
        {
            if (_stream == null) return TimeSpan.Zero;
            // Source position minus output latency, held at zero, e.g. 0.1 s read with 180 ms
            // latency reports zero.
            var position = _stream.SourcePosition - LatencyCompensation;
            return position < TimeSpan.Zero ? TimeSpan.Zero : position;
        }
    }

    /// <summary>
    /// Output delay subtracted from the source position, so <see cref="Position"/> reports the
    /// audio being heard now rather than what the reader has already sent into the output buffer.
    /// </summary>
    public TimeSpan LatencyCompensation { get; set; } = TimeSpan.FromMilliseconds(180);
    public TimeSpan Duration => _stream?.Duration ?? TimeSpan.Zero;
    public bool HasEnded => _ended;
    /// <summary>One-line device/playback state for diagnostics.</summary>
    public string State => _out != null ? $"{_out.PlaybackState}, ended={_ended}, volume={_out.Volume}, error={LastError ?? "none"}" : "no output";

    /// <summary>Releases the device/stream for the next cue.</summary>
    private void Release()
    {
        var output = _out;
        _out = null;
        // Preserve a Dispose failure as LastError so the host's cue path reports it instead of
        // a silent player.
        if (output is not null)
        {
            try { output.Dispose(); }
            catch (Exception ex) { LastError ??= ex.ToString(); }
        }
        _stream?.Dispose();
        _stream = null;
        _fade = null;
        _startFade = null;
    }

    public void Dispose() => Release();
}
