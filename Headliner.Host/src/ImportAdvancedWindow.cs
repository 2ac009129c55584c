/*
 * Shows a modal dialog for the import options. Each control starts from the current value in the
 * ImportOptions passed in. Only OK writes the controls back into that same object, which is also
 * exposed as Options, and then closes with DialogResult true. Cancel closes with false and changes
 * nothing. The local helpers Check and Heading add controls to one StackPanel in the order they
 * are called, so the order of the calls sets the layout.
 */
using System.Windows;
using System.Windows.Controls;
using Headliner.Core.Catalog;

namespace Headliner.Host;

/// <summary>The import's advanced choices: where to look, which files, how names are read, duplicates.</summary>
public sealed class ImportAdvancedWindow : Window
{
    /// <summary>The options passed in; OK writes the choices made into them.</summary>
    public ImportOptions Options { get; }

    public ImportAdvancedWindow(ImportOptions opt, Window owner)
    {
        Owner = owner;
        Options = opt;
        var holder = FactsUi.MakeWindow(this, 500);
        Foreground = System.Windows.Media.Brushes.White;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Advanced Import Settings", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12),
        });
        // Adds the box to the stack as it is made, so the call order below is the order on screen.
        CheckBox Check(string text, bool on)
        {
            var c = new CheckBox { Content = text, IsChecked = on, Foreground = System.Windows.Media.Brushes.White, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
            stack.Children.Add(c);
            return c;
        }
        void Heading(string text) => stack.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.Bold, Foreground = FactsUi.Hex("#19C3FF"), Margin = new Thickness(0, 8, 0, 4) });

        var subs = Check("Include subfolders", opt.IncludeSubfolders);
        Heading("File types");
        var zip = Check("Zip files (.zip)", opt.Zip);
        var cdg = Check("MP3+G files (.cdg)", opt.Cdg);
        var video = Check("Video files", opt.Video);
        Heading("Reading artist and title from file names");
        var smart = new RadioButton { Content = "Smart detect", IsChecked = opt.SmartDetect, Foreground = System.Windows.Media.Brushes.White, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
        // The two radio buttons share a parent and so form one group: checking Smart unchecks this
        // one, which fires Unchecked below.
        var byPattern = new RadioButton { Content = "Use this pattern (A = artist, T = title, D = disc, N = song number):", IsChecked = !opt.SmartDetect, Foreground = System.Windows.Media.Brushes.White, FontSize = 14 };
        // The pattern box is only usable while the pattern choice is picked, both at the start and
        // after each switch.
        var pattern = new TextBox { Text = opt.Pattern, FontSize = 15, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(20, 4, 0, 6), IsEnabled = !opt.SmartDetect };
        byPattern.Checked += (_, _) => pattern.IsEnabled = true;
        byPattern.Unchecked += (_, _) => pattern.IsEnabled = false;
        stack.Children.Add(smart); stack.Children.Add(byPattern); stack.Children.Add(pattern);
        Heading("Duplicates");
        // Only Skip shows as ticked. Any other stored mode starts unticked, and OK then writes it
        // back as KeepAll.
        var skip = Check("Skip files that are the same recording as one already listed", opt.Duplicates == DuplicateMode.Skip);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var ok = FactsUi.Pill("OK", "#1FBF5B", "#04210F", 100);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        // Enter presses OK and Escape presses Cancel.
        ok.IsDefault = true;
        cancel.IsCancel = true;
        ok.Click += (_, _) =>
        {
            // IsChecked is a nullable bool, so an undecided box counts as off.
            opt.IncludeSubfolders = subs.IsChecked == true;
            opt.Zip = zip.IsChecked == true; opt.Cdg = cdg.IsChecked == true; opt.Video = video.IsChecked == true;
            opt.SmartDetect = smart.IsChecked == true;
            // An emptied pattern keeps the one there was.
            if (pattern.Text.Trim().Length > 0) opt.Pattern = pattern.Text.Trim();
            opt.Duplicates = skip.IsChecked == true ? DuplicateMode.Skip : DuplicateMode.KeepAll;
            // Setting DialogResult closes the dialog that ShowDialog opened and becomes its return
            // value.
            DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;
        row.Children.Add(ok); row.Children.Add(cancel);
        stack.Children.Add(row);
        holder.Child = stack;
    }
}
