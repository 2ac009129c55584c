/*
 * Shows a fixed explanation of the break point for new singers, with a badge, a heading and one
 * button that closes the window. It holds no setting and changes nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>What the break point for new singers does.</summary>
public sealed class BreakPointHelpWindow : Window
{
    public BreakPointHelpWindow()
    {
        var holder = FactsUi.MakeWindow(this, 460);
        var stack = new StackPanel();
        var badge = FactsUi.Badge(40);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.Margin = new Thickness(0, 0, 0, 10);
        stack.Children.Add(badge);
        stack.Children.Add(new TextBlock
        {
            Text = "The break point", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "In the first round, new singers are held back until this many performers who have not sung yet tonight " +
                   "have signed up. Until then only those who have already sung, and whoever is on stage, are in the rotation. " +
                   "When the number is reached, everyone waiting goes in at once.\n\n" +
                   "0 lets every singer in straight away. From the second round on, the break point has no effect.",
            FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
        });
        var ok = FactsUi.Pill("Got it", "#1FBF5B", "#04210F", 110);
        // The one button is both default and cancel, so Enter and Escape each close the window.
        ok.IsDefault = ok.IsCancel = true;
        ok.HorizontalAlignment = HorizontalAlignment.Center;
        ok.Margin = new Thickness(0, 18, 0, 0);
        ok.Click += (_, _) => Close();
        stack.Children.Add(ok);
        holder.Child = stack;
    }
}
