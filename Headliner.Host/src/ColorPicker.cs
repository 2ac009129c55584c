using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Headliner.Host;

/// <summary>A colour chooser — the brand palette to click from, or a hex to type.
/// Returns the chosen colour, or null for cancel.</summary>
internal static class ColorPicker
{
    /// <summary>
    /// Eighteen swatches, laid out by the wrap panel at six per row in the fixed 420 px window.
    /// </summary>
    private static readonly string[] Palette =
    {
        "#000000","#0A1230","#0B1840","#12306B","#1F4FA3","#3A7BD5",
        "#0E6B5C","#1F7A3A","#5A1030","#8B1E2D","#B5472A","#D4A017",
        "#4B2C7A","#7A3FA0","#333333","#808080","#C8C8C8","#FFFFFF",
    };

    public static string Choose(Window owner, string current)
    {
        string picked = null;
        var w = new Window
        {
            Owner = owner, Title = "Choose a color", Width = 420,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // The shared dialog style is applied only if the application defines it.
        if (Application.Current.TryFindResource("DialogWindow") is Style ds) w.Style = ds;
        w.SetResourceReference(Control.BackgroundProperty, "SideBrush");
        w.SetResourceReference(Control.ForegroundProperty, "TextBrush");

        var swatches = new WrapPanel { Margin = new Thickness(18, 18, 18, 8) };
        foreach (var c in Palette)
        {
            var sw = new Button
            {
                Width = 40, Height = 34, Margin = new Thickness(4),
                Background = (Brush)new BrushConverter().ConvertFromString(c),
                ToolTip = c, BorderThickness = new Thickness(
                    c.Equals(current, StringComparison.OrdinalIgnoreCase) ? 3 : 1),
            };
            sw.Click += (_, _) => { picked = c; w.DialogResult = true; };
            swatches.Children.Add(sw);
        }

        var hex = new TextBox { Text = current, Width = 110, Padding = new Thickness(6, 5, 6, 5),
            FontSize = 15 };
        var use = new Button { Content = "USE THIS COLOR", Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(10, 0, 0, 0) };
        use.Click += (_, _) =>
        {
            // The parse only checks the text. Named colours and short hex that WPF accepts also
            // pass, and the trimmed text is returned as typed.
            try { new BrushConverter().ConvertFromString(hex.Text.Trim()); picked = hex.Text.Trim(); w.DialogResult = true; }
            catch { hex.Text = "#000000"; }
        };
        var hexRow = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(22, 4, 18, 18) };
        hexRow.Children.Add(new TextBlock { Text = "Or type a color (#RRGGBB):",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        hexRow.Children.Add(hex);
        hexRow.Children.Add(use);

        var panel = new StackPanel();
        panel.Children.Add(swatches);
        panel.Children.Add(hexRow);
        w.Content = panel;
        // Only a swatch click or a valid typed colour sets DialogResult true; closing the window
        // returns null.
        if (w.ShowDialog() != true) return null;
        return picked;
    }
}
