using System.Windows.Controls;
using System.Windows.Media;

namespace Headliner.Host;

/// <summary>
/// Shows the DJ decks' video on the performer screen: one picture for each deck, fed from the
/// deck's frame and video opacity, with the DJ window's transition applied to the two (DjWindow.MirrorTo).
/// </summary>
public sealed class DjVideoMirror : Grid
{
    public Image ElA { get; } = new() { Stretch = Stretch.Uniform };
    public Image ElB { get; } = new() { Stretch = Stretch.Uniform };

    public DjVideoMirror()
    {
        ClipToBounds = true;
        Background = Brushes.Black;
        Children.Add(ElA);
        Children.Add(ElB);
    }

    /// <summary>Shows the deck's current frame, at the deck's video opacity, in its picture (deck A or deck B).</summary>
    internal void Follow(bool deckA, VlcDeck deck) { var el = deckA ? ElA : ElB; el.Source = deck.Frame; el.Opacity = deck.VideoOpacity; }

    /// <summary>Lets go of the decks' frames while the mirror is hidden.</summary>
    public void Release()
    {
        ElA.Source = null;
        ElB.Source = null;
    }
}
