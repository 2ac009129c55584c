/*
 * Builds a dialog in code with a title, the given text in a read-only text box so it can be
 * selected and copied but not changed, and a single Close button.
 */
using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>Show a block of text that can be read, selected and copied.</summary>
public sealed class TextInfoWindow : Window
{
    public TextInfoWindow(string title, string text)
    {
        var holder = FactsUi.MakeWindow(this, 640);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12),
        });
        // A read-only TextBox rather than a TextBlock, so the text can be selected; Consolas is
        // monospaced, and the box scrolls past 420 pixels.
        stack.Children.Add(new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 13, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = FactsUi.Hex("#050B2E"), Foreground = FactsUi.Hex("#C7D0F5"), BorderThickness = new Thickness(0), Padding = new Thickness(8),
        });

        var close = FactsUi.Pill("Close", "#1D3FE0", "#FFFFFF", 100);
        close.IsCancel = true;
        // Close is both default and cancel, so Enter and Escape both close the window.
        close.IsDefault = true;
        close.HorizontalAlignment = HorizontalAlignment.Center;
        close.Margin = new Thickness(0, 18, 0, 0);
        close.Click += (_, _) => Close();
        stack.Children.Add(close);
        holder.Child = stack;
    }
}
