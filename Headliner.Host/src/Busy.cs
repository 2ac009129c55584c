using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>A small "please wait" card over a window while longer work runs.</summary>
public static class Busy
{
    /// <summary>Show the card, centred on the owner, until the returned scope's Hide.</summary>
    public static BusyScope Show(Window owner, string text)
    {
        var card = new Border { BorderThickness = new Thickness(2), Padding = new Thickness(28, 20, 28, 20) };
        card.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
        var label = new TextBlock { Text = text, FontSize = 15, MaxWidth = 420, TextWrapping = TextWrapping.Wrap };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        card.Child = label;
        var w = new Window
        {
            Owner = owner, Content = card, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, ShowActivated = false,
        };
        w.Show();
        return new BusyScope(w);
    }
}

/// <summary>One showing busy card.</summary>
public sealed class BusyScope
{
    private readonly Window _window;

    internal BusyScope(Window window) { _window = window; }

    public void Hide() => _window.Close();
}
