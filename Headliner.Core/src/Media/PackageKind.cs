namespace Headliner.Core.Media;

/// <summary>The kind of a karaoke media package.</summary>
public enum PackageKind { CdgAudio, Video }
