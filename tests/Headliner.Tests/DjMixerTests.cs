/*
 * Tests DjMixer's crossfades between two decks. The Deck fake only stores what the mixer sets
 * (play state, volume, video opacity), so every assertion reads a mixer decision straight off it.
 * Mixer builds a mixer with deck A playing, a 2-second crossfade and the chosen transition and
 * audio curve. FadeNow and SetSlider start a move toward the other deck, and Tick(seconds) moves
 * the fade on and swaps the live deck when the fade ends.
 */
using Headliner.Core.Dj;

namespace Headliner.Tests;

public class DjMixerTests
{
    sealed class Deck : IDjDeck
    {
        public bool HasMedia { get; set; } = true;
        public bool IsVideo { get; set; }
        public bool IsPlaying { get; set; }
        public TimeSpan Position { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromMinutes(3);
        public void Play() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
        public double Volume { get; set; }
        public double VideoOpacity { get; set; }
    }

    /// <summary>Draws the given number, kept below the limit asked for.</summary>
    sealed class Pick(int n) : Random { public override int Next(int maxValue) => Math.Min(n, maxValue - 1); }

    static (DjMixer M, Deck A, Deck B) Mixer(VideoTransition kind = VideoTransition.Dissolve, bool equalPower = true, Random? rng = null)
    {
        // Deck A starts playing and B is loaded but idle; both report a 3-minute duration.
        var a = new Deck { IsPlaying = true }; var b = new Deck();
        return (new DjMixer(a, b, new DjSettings { Transition = kind, CrossfadeSeconds = 2, EqualPowerAudio = equalPower }, rng), a, b);
    }

    [Fact]
    public void FadeNow_CrossfadesToTheOtherDeckAndSwaps()
    {
        var (m, a, b) = Mixer();
        Assert.True(m.FadeNow());
        // A second FadeNow while a fade is still running is refused.
        Assert.False(m.FadeNow());
        Assert.True(b.IsPlaying);
        m.Tick(1);
        Assert.Equal(0.5, m.Slider, 6);
        // One second into the 2-second fade the slider is at 0.5; the equal-power curve gives both
        // decks √0.5 ≈ 0.707, while video opacity follows the slider and is 0.5 each.
        Assert.Equal(Math.Sqrt(0.5), a.Volume, 6);
        Assert.Equal(Math.Sqrt(0.5), b.Volume, 6);
        Assert.Equal((0.5, 0.5), (a.VideoOpacity, b.VideoOpacity));
        m.Tick(1);
        // At the end of the fade B is live, the fade has stopped, and A has been stopped.
        Assert.Equal((DeckSide.B, false, false, true), (m.Live, m.AutoFading, a.IsPlaying, b.IsPlaying));
        Assert.Equal((0.0, 1.0), (Math.Round(a.Volume, 6), b.Volume));

        // The next fade runs back toward A.
        m.FadeNow(); m.Tick(2);
        Assert.Equal((DeckSide.A, 0.0), (m.Live, m.Slider));
    }

    [Fact]
    public void AutoCrossfade_StartsWhenTheLiveTrackNearsItsEnd()
    {
        var (m, a, b) = Mixer();
        // Three seconds left is more than the 2-second crossfade, so no fade starts; at two
        // seconds left it does.
        a.Position = a.Duration - TimeSpan.FromSeconds(3);
        m.Tick(0.1);
        Assert.False(m.AutoFading);
        a.Position = a.Duration - TimeSpan.FromSeconds(2);
        m.Tick(0.1);
        Assert.True(m.AutoFading && b.IsPlaying);

        var (off, oa, _) = Mixer();
        // With AutoCrossfade off, even a track that has played to its end does not start a fade.
        off.Settings.AutoCrossfade = false;
        oa.Position = oa.Duration;
        oa.IsPlaying = false;
        off.Tick(0.1);
        Assert.False(off.AutoFading);
    }

    [Fact]
    public void SetSlider_StartsTheNextDeckAndNeverSwapsOntoAnEmptyOne()
    {
        var (m, a, b) = Mixer(equalPower: false);
        // With the linear curve, slider 0.25 gives volumes 0.75 and 0.25, and moving off zero
        // starts deck B.
        m.SetSlider(0.25);
        Assert.True(b.IsPlaying);
        Assert.Equal((0.75, 0.25), (a.Volume, b.Volume));
        m.FadeNow();
        // Moving the slider by hand stops the automatic fade; the value of 2 still takes the mix
        // fully to B, so the next Tick makes B live.
        m.SetSlider(2);
        Assert.False(m.AutoFading);
        m.Tick(0);
        Assert.Equal(DeckSide.B, m.Live);

        var (e, _, eb) = Mixer();
        // With no media on B, FadeNow is refused and even a slider at 1 leaves A live and B
        // stopped.
        eb.HasMedia = false;
        Assert.False(e.FadeNow());
        e.SetSlider(1);
        e.Tick(0);
        Assert.Equal((DeckSide.A, false), (e.Live, eb.IsPlaying));
    }

    [Theory]
    [InlineData(VideoTransition.Cut, 0.4, 1, 0)]
    [InlineData(VideoTransition.Cut, 0.6, 0, 1)]
    [InlineData(VideoTransition.FadeThroughBlack, 0.25, 0.5, 0)]
    [InlineData(VideoTransition.WipeLeft, 0.5, 1, 1)]
    public void VideoMix_FollowsTheTransitionKind(VideoTransition kind, double at, double opA, double opB)
    {
        var (m, a, b) = Mixer(kind);
        m.SetSlider(at);
        Assert.Equal(kind, m.CurrentVideoMix().Kind);
        Assert.Equal((opA, opB), (a.VideoOpacity, b.VideoOpacity));
    }

    [Fact]
    public void RandomTransition_DrawsARealKindAndVideoEdgesFade()
    {
        // The draw covers every kind from Cut to ZoomIn, and never Random itself.
        foreach (var (n, kind) in new[] { (0, VideoTransition.Cut), (99, VideoTransition.ZoomIn) })
        {
            // Random asks the Random object for a kind; Pick forces the first and last draw.
            var (m, _, _) = Mixer(VideoTransition.Random, rng: new Pick(n));
            m.SetSlider(0.5);
            Assert.Equal(kind, m.CurrentVideoMix().Kind);
        }

        var (v, va, _) = Mixer(VideoTransition.Cut);
        va.IsVideo = true;
        // The test expects half opacity 0.75 seconds into a video deck, even with the Cut
        // transition.
        va.Position = TimeSpan.FromSeconds(0.75);
        v.Tick(0);
        Assert.Equal(0.5, va.VideoOpacity, 6);
    }
}
