namespace Headliner.Core.Playback;

/// <summary>Video karaoke playback. Separate from the MP3+G path because video
/// needs its own engine.</summary>
public interface IVideoSongPlayer
{
    /// <summary>Load a video file path to play.</summary>
    void Load(string path);
    /// <summary>
    /// Called after Load and after channel, key and tempo are set.
    /// </summary>
    void Play();
    void Pause();
    void Resume();
    void Stop(bool fade);
    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    /// <summary>
    /// Checked after Error on each tick, so a failure wins over an ending.
    /// </summary>
    bool HasEnded { get; }
    /// <summary>A description if playback failed, or null.</summary>
    string? Error { get; }
    /// <summary>
    /// Semitones; StagePlayer keeps it within -12 to 12.
    /// </summary>
    int KeyShift { get; set; }
    /// <summary>
    /// Percent; StagePlayer keeps it within 50 to 150.
    /// </summary>
    int TempoPercent { get; set; }
    /// <summary>Jump to a position. No-op by default.</summary>
    void Seek(TimeSpan position) { }

    /// <summary>Which channel is played: 0 = original track with vocals,
    /// 1 = karaoke mix (backing only), 2 = vocal-only mix.</summary>
    void SetChannel(int mode) { }

    /// <summary>Live output levels 0 to 1 (left, right).</summary>
    (float Left, float Right) Levels => (0f, 0f);
}
