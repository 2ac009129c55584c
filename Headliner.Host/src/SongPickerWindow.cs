/*
 * Builds a song-picking dialog in code: typing runs the catalog search into a songs list, and
 * selecting a song fills a copies list from its versions. Choose, Enter or a double-click on a
 * song records the song and the selected copy in Chosen and ChosenEntry and closes with
 * DialogResult true; Cancel or Escape closes with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Headliner.Core.Catalog;

namespace Headliner.Host;

/// <summary>Search the song list and pick one song, and one of its copies if it has several.</summary>
public sealed class SongPickerWindow : Window
{
    /// <summary>The song picked, or null if the window was cancelled.</summary>
    public CatalogSong? Chosen { get; private set; }
    /// <summary>The copy picked; null leaves the choice to the caller.</summary>
    public CatalogEntry? ChosenEntry { get; private set; }

    /// <summary>A line in either list: the song, and for the copies list the copy too.</summary>
    private sealed record Row(string Label, CatalogSong Song, CatalogEntry? Entry = null)
    {
        /// <summary>
        /// The list boxes show each Row through ToString, so this is what the user sees.
        /// </summary>
        public override string ToString() => Label;
    }

    public SongPickerWindow(SongCatalog catalog)
    {
        var holder = FactsUi.MakeWindow(this, 560);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Pick a Song", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10),
        });
        var box = new TextBox { FontSize = 17, Padding = new Thickness(8, 5, 8, 5) };
        stack.Children.Add(box);
        ListBox List(double height) => new()
        {
            FontSize = 15, Height = height, Margin = new Thickness(0, 8, 0, 0), Background = FactsUi.Hex("#050B2E"),
            Foreground = System.Windows.Media.Brushes.White, BorderBrush = FactsUi.Hex("#2F3FA0"),
        };
        var songs = List(260);
        var copies = List(90);
        stack.Children.Add(songs);
        stack.Children.Add(new TextBlock { Text = "Copies", FontWeight = FontWeights.Bold, Foreground = FactsUi.Hex("#19C3FF"), Margin = new Thickness(0, 8, 0, 0) });
        stack.Children.Add(copies);

        // Searches as the user types, the same search the main window uses.
        box.TextChanged += (_, _) =>
        {
            // Each keystroke rebuilds the song rows; selecting the first hit raises
            // SelectionChanged, which refills the copies for it.
            songs.ItemsSource = catalog.Search(box.Text, 200).Select(h => new Row($"{h.Song.Title} - {h.Song.Artist}", h.Song)).ToList();
            if (songs.Items.Count > 0) songs.SelectedIndex = 0;
        };
        // Down arrow moves focus from the box into the song list, so the results can be walked by
        // keyboard; it is marked handled so the box does not also act on it.
        box.PreviewKeyDown += (_, e) => { if (e.Key == Key.Down && songs.Items.Count > 0) { songs.Focus(); e.Handled = true; } };
        CatalogSong? Song() => (songs.SelectedItem as Row)?.Song;
        songs.SelectionChanged += (_, _) =>
        {
            var s = Song();
            // With no song selected, s is null and ItemsSource becomes null, which empties the
            // copies list.
            copies.ItemsSource = s?.Versions.Select(v => new Row($"{v.SongNumber}   {v.Brand}   {v.Format}   {v.Path}", s, v)).ToList();
            if (copies.Items.Count > 0) copies.SelectedIndex = 0;
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var ok = FactsUi.Pill("Choose", "#1FBF5B", "#04210F", 110);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        ok.IsDefault = true;
        cancel.IsCancel = true;
        void Choose()
        {
            // Nothing happens with no song selected, so Choose or a double-click on an empty list
            // keeps the window open.
            if (Song() is not { } s) return;
            Chosen = s;
            // The copies list is refilled on every song change, so the selected copy belongs to
            // the selected song.
            ChosenEntry = (copies.SelectedItem as Row)?.Entry;
            DialogResult = true;
        }
        ok.Click += (_, _) => Choose();
        songs.MouseDoubleClick += (_, _) => Choose();
        cancel.Click += (_, _) => DialogResult = false;
        row.Children.Add(ok); row.Children.Add(cancel);
        stack.Children.Add(row);
        holder.Child = stack;
        // Focus goes to the search box once the window has loaded, so typing can start at once.
        Loaded += (_, _) => box.Focus();
    }
}
