/*
 * Draws the engine's current picture over a blurred copy of it and restyles both each time the
 * engine raises Changed, so every surface on the same engine follows one slideshow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Headliner.Host;

/// <summary>Shows the slideshow engine's pictures, with the slideshow's sizing, background and transition.</summary>
public sealed class SlideshowSurface : Grid
{
    private readonly SlideshowEngine _engine;
    /// <summary>
    /// Added to the grid first, so it lies behind _pic; it is the Ambient background, filling the
    /// cell and blurred.
    /// </summary>
    private readonly Image _back = new() { Stretch = Stretch.UniformToFill, Effect = new BlurEffect { Radius = 40 } };
    private readonly Image _pic = new();

    public SlideshowSurface(SlideshowEngine engine)
    {
        _engine = engine;
        ClipToBounds = true;
        Children.Add(_back);
        Children.Add(_pic);
        // Calling Show at once lets a surface made while a slideshow runs show the current picture
        // before the next change.
        _engine.Changed += Show;
        Show();
    }

    /// <summary>Stops following the engine (the window that holds it is closing).</summary>
    public void Detach() => _engine.Changed -= Show;

    private void Show()
    {
        var def = _engine.Def;
        _pic.Source = _engine.Current;
        if (def is null) { _back.Source = null; Background = null; return; }
        _pic.Stretch = def.Sizing == "Fill" ? Stretch.UniformToFill : Stretch.Uniform;
        _back.Source = def.Background == "Ambient" ? _engine.Current : null;
        // Only Custom gets its own colour; Ambient and Black both put black behind the picture.
        Background = def.Background == "Custom"
            ? (Brush)new BrushConverter().ConvertFromString(def.CustomColor)!
            : Brushes.Black;
        if (def.Transition == "Fade")
            _pic.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.8)));
    }
}
