namespace Headliner.Audio;

/// <summary>
/// Playback adjustments computed from the audio: silence is skipped over and loudness is
/// normalized, so every song starts when the first note lands at a consistent volume - the
/// way a streaming service automates this. Analysis runs off the decode path; the output
/// chain consumes the plan.
/// </summary>
public sealed record AudioPlan(TimeSpan Start, TimeSpan? End, float Gain)
{
    /// <summary>
    /// Neutral plan: start at zero, no end trim, unity gain; returned whenever analysis is off,
    /// skipped or fails.
    /// </summary>
    public static readonly AudioPlan None = new(TimeSpan.Zero, null, 1);
}
