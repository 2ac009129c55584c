/*
 * Edits two MainWindow settings: whether search collapses duplicate copies of a song, and the
 * preferred-brand list. On Loaded the controls are filled from the owner. Save writes both values
 * and then calls CollapsedDupsChanged, while Cancel closes without writing. With no MainWindow
 * owner, the controls start blank and Save simply closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>
/// Whether search lists each song once, and which brands' copies to prefer, through the main
/// window's CollapseDups and BrandPrefs.
/// </summary>
public sealed class CollapsedDuplicatesWindow : Window
{
    public CollapsedDuplicatesWindow()
    {
        var holder = FactsUi.MakeWindow(this, 480);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Collapsed Duplicates", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        var collapse = new CheckBox
        {
            Content = "List each song once; its other copies show as \"n copies\"",
            Foreground = System.Windows.Media.Brushes.White, FontSize = 14, Margin = new Thickness(0, 14, 0, 12),
        };
        stack.Children.Add(collapse);
        stack.Children.Add(new TextBlock
        {
            Text = "Preferred brands, best first, separated by commas (brand names or codes such as SC, PI):",
            FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
        });
        var brands = new TextBox { FontSize = 15, Padding = new Thickness(6, 4, 6, 4) };
        stack.Children.Add(brands);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var save = FactsUi.Pill("Save", "#1FBF5B", "#04210F", 110);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        save.IsDefault = true;
        cancel.IsCancel = true;
        save.Click += (_, _) =>
        {
            if (Owner is MainWindow mw)
            {
                mw.CollapseDups = collapse.IsChecked == true;
                // Stored exactly as typed; no splitting, trimming or checking of the comma list
                // happens here.
                mw.BrandPrefs = brands.Text;
                // Called after both values are set, so it sees the new pair together.
                mw.CollapsedDupsChanged();
            }
            // Closes whether or not the owner was a MainWindow.
            Close();
        };
        cancel.Click += (_, _) => Close();
        row.Children.Add(save); row.Children.Add(cancel);
        stack.Children.Add(row);
        holder.Child = stack;

        // The owner is set after construction, so the current values are read once shown.
        Loaded += (_, _) =>
        {
            // Without a MainWindow owner, the checkbox stays unchecked and the text stays empty.
            if (Owner is not MainWindow mw) return;
            collapse.IsChecked = mw.CollapseDups;
            brands.Text = mw.BrandPrefs;
        };
    }
}
