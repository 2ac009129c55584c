/*
 * Builds a form that asks for a song file's path, its artist and its title, and has a Browse
 * button that fills the path from a file picker. The caller shows it with ShowDialog and reads
 * Artist, SongTitle and Path once it returns true. Add closes the dialog only when all three boxes
 * hold text. Nothing here copies, opens or checks the file; only the typed or picked path text is
 * handed back.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Headliner.Host;

/// <summary>Ask for a karaoke file and the artist and title to list it under.</summary>
public sealed class AddSongDialog : Window
{
    /// <summary>
    /// Readonly, so each is set once in the constructor through the local Field helper.
    /// </summary>
    private readonly TextBox _artist, _title, _path;

    /// <summary>
    /// Trimmed on every read, so a typed "  Queen " comes back as "Queen", and a box holding only
    /// spaces comes back empty.
    /// </summary>
    public string Artist => _artist.Text.Trim();
    public string SongTitle => _title.Text.Trim();
    public string Path => _path.Text.Trim();

    public AddSongDialog()
    {
        var holder = FactsUi.MakeWindow(this, 520);
        Foreground = System.Windows.Media.Brushes.White;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Add a Song", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Choose the song's file and say who it is by. The file stays where it is.",
            FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12),
        });

        // Adds a bold label and then its box to the stack. Call order sets the layout: File, the
        // Browse button, Artist, then Title.
        TextBox Field(string label)
        {
            stack.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 2) });
            var box = new TextBox { FontSize = 15, Padding = new Thickness(6, 4, 6, 4) };
            stack.Children.Add(box);
            return box;
        }
        _path = Field("File");
        var browse = FactsUi.Pill("Browse...", "#1B2A8C", "#FFFFFF", 100);
        browse.HorizontalAlignment = HorizontalAlignment.Left;
        browse.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(browse);
        _artist = Field("Artist");
        _title = Field("Title");

        // The filter lists the karaoke file types first, with All files as a second choice. A
        // cancelled picker leaves any typed path as it was.
        browse.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "Choose the karaoke file",
                Filter = "Karaoke files|*.zip;*.cdg;*.mp3;*.mp4;*.m4v;*.mov;*.mkv;*.avi;*.wmv;*.mpg;*.mpeg;*.webm|All files|*.*",
            };
            if (dlg.ShowDialog(this) == true) _path.Text = dlg.FileName;
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var ok = FactsUi.Pill("Add", "#1FBF5B", "#04210F", 110);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        // Enter presses Add, and Escape acts for Cancel.
        ok.IsDefault = true;
        cancel.IsCancel = true;
        ok.Click += (_, _) =>
        {
            // All three are needed; the first empty one takes the focus.
            var empty = new[] { _path, _artist, _title }.FirstOrDefault(b => b.Text.Trim().Length == 0);
            // Returning without setting DialogResult keeps the dialog open for the missing entry.
            if (empty != null) { empty.Focus(); return; }
            // Setting DialogResult on a window shown with ShowDialog closes it, and ShowDialog
            // then returns true.
            DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;
        row.Children.Add(ok); row.Children.Add(cancel);
        stack.Children.Add(row);
        holder.Child = stack;
    }
}
