namespace Headliner.Host;

/// <summary>One screen of this computer, in device pixels.</summary>
public sealed record DisplayInfo(int X, int Y, int Width, int Height, bool IsPrimary);

/// <summary>The screens of this computer, as Windows reports them.</summary>
public static class Displays
{
    /// <summary>Every screen, the main one included.</summary>
    public static IEnumerable<DisplayInfo> All() =>
        System.Windows.Forms.Screen.AllScreens.Select(s =>
            new DisplayInfo(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, s.Primary));

    /// <summary>The first screen that is not the main one; null when there is only one.</summary>
    public static DisplayInfo? Secondary() => All().FirstOrDefault(d => !d.IsPrimary);
}
