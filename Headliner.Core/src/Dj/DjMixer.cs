namespace Headliner.Core.Dj;

/// <summary>DJ behavior persisted with the session.</summary>
public sealed class DjSettings
{
    /// <summary>Crossfader automation length in seconds.</summary>
    public double CrossfadeSeconds { get; set; } = 8;
    /// <summary>Auto-fade to the next deck when the playing one nears its end.</summary>
    public bool AutoCrossfade { get; set; } = true;
    /// <summary>Video transition kind for the crossfader.</summary>
    public VideoTransition Transition { get; set; } = VideoTransition.Random;
    /// <summary>Fade in/out video over this many seconds at the edges of a track.</summary>
    public double VideoFadeInSeconds { get; set; } = 1.5;
    public double VideoFadeOutSeconds { get; set; } = 1.5;
    /// <summary>Equal-power (constant loudness) audio curve instead of linear.</summary>
    public bool EqualPowerAudio { get; set; } = true;
}

/// <summary>Instantaneous A/B video opacities for a crossfader position.</summary>
public readonly record struct VideoMix(double OpacityA, double OpacityB, double WipeProgress, VideoTransition Kind);

/// <summary>
/// Two-deck DJ mixer with a crossfader. Decks are opaque (<see cref="IDjDeck"/>).
///
/// Crossfader position: 0 = full A, 1 = full B. When auto-crossfading is enabled the mixer drives
/// the slider toward the target deck over the configured time; the user can override at any time.
/// </summary>
public sealed class DjMixer
{
    readonly IDjDeck _a;
    readonly IDjDeck _b;
    readonly Random _rng;
    VideoTransition _kind;

    public DjSettings Settings { get; }
    public DjMixer(IDjDeck a, IDjDeck b, DjSettings? settings = null, Random? rng = null)
    {
        _a = a; _b = b;
        Settings = settings ?? new DjSettings();
        _rng = rng ?? new Random();
        _kind = Settings.Transition;
    }

    /// <summary>0..1. Moves the audible+visible balance.</summary>
    public double Slider { get; private set; }
    public DeckSide Live { get; private set; }

    /// <summary>True while <see cref="Tick"/> is driving <see cref="Slider"/> toward the target.</summary>
    public bool AutoFading { get; private set; }

    IDjDeck Deck(DeckSide s) => s == DeckSide.A ? _a : _b;
    static DeckSide Other(DeckSide s) => s == DeckSide.A ? DeckSide.B : DeckSide.A;
    IDjDeck LiveDeck => Deck(Live);
    IDjDeck NextDeck => Deck(Other(Live));

    double LiveEnd => Live == DeckSide.A ? 0 : 1;

    /// <summary>User drag of the crossfader to <paramref name="value"/> (0..1). Cancels AutoFading.</summary>
    public void SetSlider(double value)
    {
        value = Math.Clamp(value, 0, 1);
        // Only a fade that starts from rest at the live end picks a new transition; further drags
        // mid-fade keep the current one so the picture does not jump between kinds.
        var wasAtEnd = Math.Abs(Slider - LiveEnd) <= 0.02 && !AutoFading;
        AutoFading = false;
        Slider = value;
        // With Random, a fresh kind is drawn each time the slider leaves the live end, not on
        // every drag.
        if (wasAtEnd && Math.Abs(value - LiveEnd) > 0.02) PickKind();
        // Start the other deck the first time the user lifts it off the live end.
        if (Math.Abs(value - LiveEnd) > 0.02 && NextDeck.HasMedia && !NextDeck.IsPlaying)
            NextDeck.Play();
        Apply();
    }

    /// <summary>Begin an automatic fade toward the other deck. Drains <see cref="Slider"/> over
    /// <see cref="DjSettings.CrossfadeSeconds"/>. No-op when already auto-fading.
    /// Returns false if there is no next deck loaded.</summary>
    public bool FadeNow()
    {
        if (!NextDeck.HasMedia || AutoFading) return false;
        BeginAuto();
        return true;
    }

    void BeginAuto()
    {
        PickKind();
        AutoFading = true;
        if (!NextDeck.IsPlaying) NextDeck.Play();
    }

    void PickKind()
    {
        _kind = Settings.Transition;
        if (_kind == VideoTransition.Random)
            _kind = (VideoTransition)_rng.Next((int)VideoTransition.Random);
    }

    /// <summary>Advance automation: drains/raises <see cref="Slider"/> and detects the end of a fade.
    /// Safe to call when no media is loaded.</summary>
    public void Tick(double dtSeconds)
    {
        var live = LiveDeck;
        if (Settings.AutoCrossfade && !AutoFading && Math.Abs(Slider - LiveEnd) < 0.02
            && live.HasMedia && live.IsPlaying && NextDeck.HasMedia)
        {
            // Auto-fade starts once the remaining time is no more than the fade length, with a
            // floor of 0.5 s; e.g. with 8 s fades it starts at 8 s left.
            if ((live.Duration - live.Position).TotalSeconds <= Math.Max(0.5, Settings.CrossfadeSeconds))
                BeginAuto();
        }

        if (AutoFading)
        {
            // Step is the fraction of the full travel per tick; e.g. a 0.02 s tick with 8 s fades
            // moves the slider 0.0025. The 0.1 s floor keeps a zero setting from dividing by zero.
            var step = dtSeconds / Math.Max(0.1, Settings.CrossfadeSeconds);
            double target = Other(Live) == DeckSide.B ? 1 : 0;
            Slider = target == 1 ? Math.Min(1, Slider + step) : Math.Max(0, Slider - step);
        }

        // The end that drains the live deck is the opposite of LiveEnd: A drains at 1, B at 0.
        double end = Live == DeckSide.A ? 1 : 0;
        // The swap needs the other deck loaded, so dragging fully across onto an empty deck leaves
        // Live unchanged.
        if (Math.Abs(Slider - end) < 0.0005 && NextDeck.HasMedia)
        {
            // Swap: stop the drained deck, hand its role to the other one.
            var drained = Live;
            Deck(drained).Stop();
            Live = Other(drained);
            AutoFading = false;
            // Snapping to the exact end removes the small leftover within the 0.0005 tolerance, so
            // the new live deck starts its next fade from a clean 0 or 1.
            Slider = end;
        }

        // End of track on the live deck: stop it so the user sees a clean STOP state.
        if (!AutoFading && LiveDeck.HasMedia && !LiveDeck.IsPlaying
            && LiveDeck.Position >= LiveDeck.Duration - TimeSpan.FromMilliseconds(50)
            && LiveDeck.Duration > TimeSpan.Zero)
            LiveDeck.Stop();

        Apply();
    }

    /// <summary>Per-deck audio gain, equal-power (cos/sin) or linear.</summary>
    public (double a, double b) AudioGains()
    {
        double t = Slider;
        // Linear gains sum to 1, which dips in loudness at the midpoint; the cos/sin pair keeps a²
        // + b² = 1, e.g. 0.707 each at t = 0.5.
        if (!Settings.EqualPowerAudio) return (1 - t, t);
        return (Math.Cos(t * Math.PI / 2), Math.Sin(t * Math.PI / 2));
    }

    /// <summary>Visual mix at the current slider. The host renders A and B video on top of each other
    /// so the audio cross is also a picture cross.</summary>
    public VideoMix CurrentVideoMix()
    {
        double t = Slider;
        return _kind switch
        {
            VideoTransition.Cut => new(t < 0.5 ? 1 : 0, t < 0.5 ? 0 : 1, t, _kind),
            VideoTransition.FadeThroughBlack => new(Math.Clamp(1 - 2 * t, 0, 1),     // out by t = 0.5
                                                    Math.Clamp(2 * t - 1, 0, 1),     // hold black, then in by 1
                                                    t, _kind),
            VideoTransition.Dissolve => new(1 - t, t, t, _kind),
            _ => new(t < 1 ? 1 : 0, t > 0 ? 1 : 0, t, _kind),           // wipe handles the visual; audio cuts
        };
    }

    /// <summary>Additional per-deck opacity multiplier for edge fades (0..1). Only meaningful for video tracks.</summary>
    double EdgeFade(IDjDeck d, bool crossfadeActive)
    {
        if (!d.IsVideo || !d.HasMedia) return 1;
        double pos = d.Position.TotalSeconds;
        double left = (d.Duration - d.Position).TotalSeconds;
        double k = 1;
        if (Settings.VideoFadeInSeconds > 0 && pos < Settings.VideoFadeInSeconds && !crossfadeActive)
            k = Math.Min(k, pos / Settings.VideoFadeInSeconds);
        // The fade-out is skipped while the next deck is playing, so the outgoing picture stays up
        // during a hand-over.
        if (Settings.VideoFadeOutSeconds > 0 && left < Settings.VideoFadeOutSeconds && !crossfadeActive && !NextDeck.IsPlaying)
            k = Math.Min(k, Math.Max(0, left) / Settings.VideoFadeOutSeconds);
        return Math.Clamp(k, 0, 1);
    }

    void Apply()
    {
        var (ga, gb) = AudioGains();
        _a.Volume = ga;
        _b.Volume = gb;
        // Edge fades are held off strictly between the ends so they do not fight the crossfade
        // opacities.
        bool crossfading = Slider > 0.001 && Slider < 0.999;
        var m = CurrentVideoMix();
        _a.VideoOpacity = m.OpacityA * EdgeFade(_a, crossfading);
        _b.VideoOpacity = m.OpacityB * EdgeFade(_b, crossfading);
    }
}
