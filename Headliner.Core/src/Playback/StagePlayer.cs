using Headliner.Core.Cdg;
using Headliner.Core.Media;
using Headliner.Core.Rotation;

namespace Headliner.Core.Playback;

/// <summary>Runs the song the <see cref="RotationEngine"/> says is on stage. Tick
/// drives the display from the audio position; a song that ends on its own is
/// reported back to the engine.</summary>
public sealed class StagePlayer
{
    private readonly RotationEngine _engine;
    private readonly IAudioPlayer _audio;
    /// <summary>
    /// Null when video is not supported; video songs then fail to begin.
    /// </summary>
    private readonly IVideoSongPlayer? _video;
    private bool _isVideo;
    private readonly Func<string, string> _resolvePath;
    private CdgTrack? _track;
    /// <summary>
    /// -1 means no packets seen yet, so the first frame counts as changed.
    /// </summary>
    private int _lastPacket = -1;

    public StageState State { get; private set; }
    public SongPackage? Package { get; private set; }

    /// <summary>The engine's result for the last song that ended.</summary>
    public FinishResult? LastFinish { get; private set; }

    /// <summary>resolvePath maps a stored song path to a real file on this machine.
    /// Identity when not given.</summary>
    public StagePlayer(RotationEngine engine, IAudioPlayer audio, Func<string, string>? resolvePath = null, IVideoSongPlayer? video = null)
    {
        _engine = engine;
        _audio = audio;
        _resolvePath = resolvePath ?? (p => p);
        _video = video;
    }

    /// <summary>True while a video karaoke song is loaded.</summary>
    public bool IsVideo => _isVideo && State != StageState.Idle;

    /// <summary>Playback position: the video engine while a video
    /// song is loaded, the MP3+G audio engine otherwise.</summary>
    public TimeSpan PlayPosition => _isVideo ? _video!.Position : _audio.Position;

    /// <summary>Duration of whatever is loaded; see <see cref="PlayPosition"/>.</summary>
    public TimeSpan PlayDuration => _isVideo ? _video!.Duration : _audio.Duration;

    /// <summary>Playback failure from the video engine, or null.</summary>
    public string? LastVideoError { get; private set; }

    /// <summary>Forget the last video failure.</summary>
    public void ClearVideoError() => LastVideoError = null;

    /// <summary>True when the last Finish was for a video song.</summary>
    public bool LastWasVideo { get; private set; }

    /// <summary>Whether the last Finish faded out.</summary>
    public bool LastFinishFaded { get; private set; }

    /// <summary>Why the last song ended.</summary>
    public FinishKind LastFinishKind { get; private set; }
    /// <summary>
    /// Rounds to the nearest second, so 2.5 becomes 2 and 3.5 becomes 4 (round half to even).
    /// </summary>
    public int SecondsPlayed => (int)Math.Round(PlayPosition.TotalSeconds);

    public BeginResult Begin()
    {
        var performance = _engine.Current ?? throw new InvalidOperationException("Nothing is on stage. Call Go first.");
        if (State != StageState.Idle)
        {
            throw new InvalidOperationException("A song is already playing.");
        }

        // Cleared so a failed Begin never leaves the previous song's result, or a video flag from a
        // video that failed to start, behind.
        LastFinish = null;
        _isVideo = false;
        try
        {
            var filePath = performance.Song.FilePath ?? throw new SongPackageException("This song has no file path.");
            var package = SongPackageLoader.Open(_resolvePath(filePath));

            if (package.Kind == PackageKind.Video)
            {
                if (_video is null)
                {
                    // Checked first so a missing engine gets a clearer message than a missing
                    // file.
                    throw new SongPackageException("This is a video karaoke file (" + Path.GetExtension(package.VideoPath) +
                        "). The karaoke player cannot play video files yet; MP3+G songs play fine.");
                }
                if (!File.Exists(package.VideoPath))
                    throw new FileNotFoundException("The video file is not there: " + package.VideoPath);
                LastVideoError = null;
                _video.Load(package.VideoPath);
                // The channel is set again on every load because a new load may not keep the
                // earlier setting.
                _video.SetChannel(_channel);
                _video.KeyShift = performance.KeyShift;
                _video.TempoPercent = performance.TempoPercent;
                // Must be set before Play, since PlayPosition and Tick branch on it.
                _isVideo = true;
                Package = package;
                _video.Play();
                // State changes only after Play, so a throw before this leaves the stage Idle.
                State = StageState.Playing;
                return new BeginResult(true, null);
            }
            // Only the exception types listed below are caught; any other load failure passes to
            // the caller without ending the performance.
            _audio.Load(package.Audio, package.AudioExtension);
            _audio.SetChannel(_channel);
            _audio.KeyShift = performance.KeyShift;
            _audio.TempoPercent = performance.TempoPercent;
            // A new track per song starts the display from packet zero.
            _track = new CdgTrack(package.Cdg);
            _lastPacket = -1;
            Package = package;
            _audio.Play();
            State = StageState.Playing;
            return new BeginResult(true, null);
        }
        catch (Exception ex) when (ex is SongPackageException or IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        {
            // A song that cannot be loaded is ended with the engine so the stage
            // does not stay stuck with a performance that never started.
            _engine.Finish(FinishKind.Cancelled, 0);
            Reset();
            return new BeginResult(false, ex.Message);
        }
    }

    /// <summary>Jump the song to a position during playback.
    /// Clamped to just before the end.</summary>
    public void Seek(TimeSpan position)
    {
        if (State == StageState.Idle) return;
        var dur = PlayDuration;
        // Keeps the position 300 ms before the end, e.g. 3:00 becomes 2:59.7; with zero duration
        // only the lower clamp applies.
        if (dur > TimeSpan.Zero && position > dur - TimeSpan.FromMilliseconds(300))
            position = dur - TimeSpan.FromMilliseconds(300);
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        if (_isVideo) _video!.Seek(position);
        else _audio.Seek(position);
    }

    /// <summary>The audio mode sent to the players and re-applied on every Load.
    /// 0 = Original (vocals), 1 = Karaoke (backing only), 2 = Vocal only.</summary>
    private int _channel;

    public void SetChannel(int mode)
    {
        // Out-of-range modes are clamped, so 5 becomes 2 and -1 becomes 0.
        _channel = Math.Clamp(mode, 0, 2);
        _audio.SetChannel(_channel);
        _video?.SetChannel(_channel);
    }

    public int Channel => _channel;

    /// <summary>Live output levels 0 to 1 (left, right). Silence when nothing is playing.</summary>
    public (float Left, float Right) Levels
        => State != StageState.Idle ? (_isVideo ? _video!.Levels : _audio.Levels) : (0f, 0f);

    public void Pause()
    {
        if (State != StageState.Playing) return;
        if (_isVideo) _video!.Pause(); else _audio.Pause();
        State = StageState.Paused;
    }

    public void Resume()
    {
        if (State != StageState.Paused) return;
        if (_isVideo) _video!.Resume(); else _audio.Resume();
        State = StageState.Playing;
    }

    /// <summary>Change the key while the song plays.</summary>
    public void SetKey(int semitones)
    {
        // Clamped to one octave either way before it reaches the engine and both players.
        semitones = Math.Clamp(semitones, -12, 12);
        // The engine is updated first so the stored performance matches what is played.
        _engine.SetKey(semitones);
        _audio.KeyShift = semitones;
        if (_isVideo && _video is not null) _video.KeyShift = semitones;
    }

    /// <summary>Change the tempo (50-150 percent: 100 is normal) while the song plays.</summary>
    public void SetTempo(int percent)
    {
        percent = Math.Clamp(percent, 50, 150);
        _engine.SetTempo(percent);
        _audio.TempoPercent = percent;
        if (_isVideo && _video is not null) _video.TempoPercent = percent;
    }

    /// <summary>Drive the display to the current audio position. Returns null for
    /// video songs and when nothing is playing.</summary>
    public StageFrame? Tick()
    {
        if (State == StageState.Idle)
        {
            return null;
        }

        if (_isVideo)
        {
            // The video player shows its own picture; here only a failure or the
            // end of the song is noticed.
            var failure = _video!.Error;
            if (failure is not null)
            {
                LastVideoError = failure;
                Finish(FinishKind.Cancelled, fade: false);
            }
            else if (_video.HasEnded)
            {
                Finish(FinishKind.Completed, fade: false);
            }
            return null;
        }

        if (_track is null) return null;
        // The display follows the audio position, including after seeks and tempo changes.
        _track.SeekTo(_audio.Position);
        // A changed packet count means new graphics were drawn since the last tick.
        bool changedNow = _track.PacketsDecoded != _lastPacket;
        _lastPacket = _track.PacketsDecoded;
        // The frame is taken before the end check, so the last picture is still returned.
        var frame = new StageFrame(_track.Decoder.ToRgba(), CdgDecoder.Width, CdgDecoder.Height, changedNow);
        // Finish resets the state, so later ticks return null.
        if (_audio.HasEnded)
        {
            Finish(FinishKind.Completed, fade: false);
        }
        return frame;
    }

    /// <summary>Stop playing the song.</summary>
    public FinishResult? Stop(bool fade = true)
        => State != StageState.Idle ? Finish(FinishKind.Stopped, fade) : null;

    /// <summary>Cancel the song without fading.</summary>
    public FinishResult? Cancel()
        => State != StageState.Idle ? Finish(FinishKind.Cancelled, false) : null;

    private FinishResult Finish(FinishKind kind, bool fade)
    {
        // Read before stopping and before Reset clears _isVideo, which picks the engine whose
        // position counts.
        var played = SecondsPlayed;
        LastWasVideo = _isVideo;
        LastFinishFaded = fade;
        LastFinishKind = kind;
        // Only the engine that was playing is stopped.
        if (_isVideo) _video!.Stop(fade);
        else _audio.Stop(fade);
        var result = _engine.Finish(kind, played);
        LastFinish = result;
        // Runs after the engine call, so a throw there leaves the stage not Idle.
        Reset();
        return result;
    }

    private void Reset()
    {
        State = StageState.Idle;
        _track = null;
        Package = null;
        _lastPacket = -1;
        _isVideo = false;
    }
}
