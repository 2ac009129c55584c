namespace Headliner.Core.Dj;

// The engine-agnostic contract behind the two-deck DJ/audition mixer. Each deck
// exposes its media state, its playback position and length, play/stop, its own volume and the
// opacity of its video, so the host can mix and fade the two decks against each other.
public interface IDjDeck
{
    // Has something (video or image) been opened on this deck?
    bool HasMedia { get; }
    // Does it carry video (as opposed to CDG-audio or a still image)?
    bool IsVideo { get; }
    // Is the loaded file actually playing (unpaused, advancing)?
    bool IsPlaying { get; }
    // Current playback position on this deck.
    TimeSpan Position { get; }
    /// <summary>Length of the loaded file — zero while the file hasn't published one yet.</summary>
    TimeSpan Duration { get; }
    void Play();
    void Stop();
    // Scalar 0..1: this deck's own volume.
    double Volume { get; set; }
    // Scalar 0..1 alpha for this deck's video. Decks that don't support a video tint/mask
    // (a still-image deck) can no-op this setter.
    double VideoOpacity { get; set; }
}

/// <summary>How the singer video visibly replaces the previous one — see DjSettings.Transition.</summary>
public enum VideoTransition
{
    /// <summary>The new video replaces the old one at once.</summary>
    Cut,
    /// <summary>Crossfade to the new video via <see cref="IDjDeck.VideoOpacity"/>.</summary>
    Dissolve,
    /// <summary>The old picture drops to black, then the new one rises.</summary>
    FadeThroughBlack,
    /// <summary>The new picture slides in from the right edge, wiping the old one away.</summary>
    WipeLeft,
    /// <summary>The new picture slides in from the left edge, wiping the old one away.</summary>
    WipeRight,
    /// <summary>Both pictures slide one way together.</summary>
    PushLeft,
    /// <summary>The new picture zooms up from the screen center while the old one fades out.</summary>
    ZoomIn,
    /// <summary>A different one of the above for each change.</summary>
    Random,
}
