using System.Windows;

namespace Headliner.Host;

/// <summary>Holds the search panel while it floats in its own window; the main window moves
/// the panel in and, when this closes, back onto its card.</summary>
public sealed class FloatingSearchWindow : Window
{
    public FloatingSearchWindow()
    {
        Title = "Song Search";
        // The main window places it itself only when saved bounds are still on screen.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BgBrush");
    }
}
