using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Headliner.Host;

/// <summary>The gold frame drawn over a list or row while something can be dropped on it.</summary>
public sealed class DropAdorner : Adorner
{
    /// <summary>
    /// The adorner must not take hit tests, or it would swallow the DragOver and Drop
    /// events meant for the element beneath it.
    /// </summary>
    public DropAdorner(UIElement el) : base(el) { IsHitTestVisible = false; }

    protected override void OnRender(DrawingContext dc)
    {
        // The rectangle is inset by half the 3-pixel pen width so the border is drawn
        // fully inside the element. Max(0, …) keeps it valid while the size is still zero.
        var r = new Rect(1.5, 1.5, Math.Max(0, ActualWidth - 3), Math.Max(0, ActualHeight - 3));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(40, 255, 194, 26)),
                                new Pen(new SolidColorBrush(Color.FromRgb(255, 194, 26)), 3),
                                r, 6, 6);
    }
}
