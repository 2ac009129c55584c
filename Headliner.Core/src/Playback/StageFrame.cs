namespace Headliner.Core.Playback;

/// <summary>One rendered CDG frame for the stage display. Changed is true when
/// new packets were decoded since the last frame.</summary>
public sealed record StageFrame(byte[] Rgba, int Width, int Height, bool Changed);
