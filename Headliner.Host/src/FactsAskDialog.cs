using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>A yes-no dialog in the brand dress.</summary>
public sealed class FactsAskDialog : Window
{
    public FactsAskDialog(string title, string detail, string yes, string no)
    {
        // MakeWindow sets the chrome and returns the panel whose Child holds this dialog's
        // content.
        var panel = FactsUi.MakeWindow(this, 420);
        var stack = new StackPanel();

        var badge = FactsUi.Badge(46);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.Margin = new Thickness(0, 0, 0, 10);
        stack.Children.Add(badge);

        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = detail, FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var y = FactsUi.Pill(yes, "#1FBF5B", "#04210F", 130);
        var n = FactsUi.Pill(no, "#1D3FE0", "#FFFFFF", 100);
        // Esc triggers No, since it is the cancel button.
        n.IsCancel = true;
        // Setting DialogResult closes the dialog, so the caller's ShowDialog returns true for Yes
        // and false for No.
        y.Click += (_, _) => { DialogResult = true; };
        n.Click += (_, _) => { DialogResult = false; };
        row.Children.Add(y); row.Children.Add(n);
        stack.Children.Add(row);
        panel.Child = stack;
        // Yes takes focus once the window has loaded, so Enter or Space confirms it.
        Loaded += (_, _) => y.Focus();
    }
}
