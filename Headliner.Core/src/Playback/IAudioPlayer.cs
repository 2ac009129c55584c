namespace Headliner.Core.Playback;

/// <summary>Audio playback for the karaoke player (the accompaniment track).</summary>
public interface IAudioPlayer
{
    /// <summary>Load a song's audio bytes. extension is like ".mp3" or ".ogg".</summary>
    void Load(byte[] audio, string extension);
    /// <summary>
    /// Called by StagePlayer after Load and after channel, key and tempo are set.
    /// </summary>
    void Play();
    void Pause();
    void Resume();
    /// <summary>
    /// fade picks a faded stop over an instant cut.
    /// </summary>
    void Stop(bool fade);
    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    /// <summary>
    /// Polled on each tick; true makes the stage report the song as completed.
    /// </summary>
    bool HasEnded { get; }
    /// <summary>
    /// Semitones; StagePlayer keeps it within -12 to 12.
    /// </summary>
    int KeyShift { get; set; }
    /// <summary>Tempo as 50-150 percent: 100 is normal.</summary>
    int TempoPercent { get; set; }

    /// <summary>Jump to a position. No-op by default.</summary>
    void Seek(TimeSpan position) { }

    /// <summary>Which channel is played: 0 = original track with vocals,
    /// 1 = karaoke mix (backing only), 2 = vocal-only mix.</summary>
    void SetChannel(int mode) { }

    /// <summary>Live output levels 0 to 1 (left, right), for the speaker meters.</summary>
    (float Left, float Right) Levels => (0f, 0f);
}
