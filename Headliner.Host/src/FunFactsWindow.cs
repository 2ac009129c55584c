/*
 * Builds a dialog with two top-ten lists: singers ranked by total songs sung, and songs ranked by
 * times sung. The constructor lays out the branded shell, the two headed columns made by Column,
 * and a Close button. Once the window loads, it reads the owner's services, computes both
 * rankings, and Fill writes them as numbered rows.
 */
using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>
/// The Hall of Fame: the performers who have sung the most, and the songs sung most often,
/// from the history kept on this computer.
/// </summary>
public sealed class FunFactsWindow : Window
{
    /// <summary>
    /// Caps the rows in each column; both rankings apply it with Take.
    /// </summary>
    private const int Places = 10;

    public FunFactsWindow()
    {
        var holder = FactsUi.MakeWindow(this, 620);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Hall of Fame", FontSize = 22, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        var cols = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        var singers = Column("Most songs sung");
        var songs = Column("Most popular songs");
        // The singers column needs no setting, since column 0 is the default.
        Grid.SetColumn(songs, 1);
        cols.Children.Add(singers); cols.Children.Add(songs);
        stack.Children.Add(cols);

        var close = FactsUi.Pill("Close", "#1D3FE0", "#FFFFFF", 100);
        close.IsCancel = true;
        close.HorizontalAlignment = HorizontalAlignment.Center;
        close.Margin = new Thickness(0, 18, 0, 0);
        close.Click += (_, _) => Close();
        stack.Children.Add(close);
        holder.Child = stack;

        // The history comes from the owning main window's services, so it is read once shown.
        Loaded += (_, _) =>
        {
            var svc = (Owner as MainWindow)?.Services;
            // Without a MainWindow owner the handler stops here, so both columns show only their
            // headings and not even the empty-history line.
            if (svc == null) return;
            // Singers with no songs are dropped, and ties on the song count fall back to name
            // order.
            var who = svc.Singers.BrowseAll().Where(s => s.TotalSongs > 0)
                .OrderByDescending(s => s.TotalSongs).ThenBy(s => s.Singer.Name).Take(Places).ToList();
            // Rows with the same relinker key count as one song, and its first row supplies the
            // title and artist shown. For example, rows sung 3 times and 0 times add up to 3 + 1 =
            // 4.
            var what = svc.History.All()
                .GroupBy(h => Headliner.Core.Catalog.HistoryRelinker.Key(h.Artist, h.Title))
                // A row counts each time it was sung, and at least once (a request, or an import).
                .Select(g => (Song: g.First(), Times: g.Sum(h => Math.Max(1, h.TimesSung))))
                .OrderByDescending(x => x.Times).ThenBy(x => x.Song.Title).Take(Places).ToList();
            Fill(singers, who.Select(s => $"{s.Singer.Name}: {s.TotalSongs:N0} songs, {s.TotalNights:N0} nights"));
            Fill(songs, what.Select(x => $"\"{x.Song.Title}\" by {x.Song.Artist}: {x.Times:N0} times"));
        };
    }

    private static StackPanel Column(string heading)
    {
        var p = new StackPanel { Margin = new Thickness(6, 0, 6, 0) };
        p.Children.Add(new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = FactsUi.Hex("#19C3FF"), Margin = new Thickness(0, 0, 0, 8) });
        return p;
    }

    private static void Fill(StackPanel p, IEnumerable<string> lines)
    {
        // n numbers the rows from 1; if it is still 0 after the loop, the list was empty and the
        // placeholder is shown.
        int n = 0;
        foreach (var l in lines)
            p.Children.Add(new TextBlock { Text = $"{++n}. {l}", FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        if (n == 0)
            p.Children.Add(new TextBlock { Text = "No history yet.", FontSize = 14, Foreground = FactsUi.Hex("#9FB0F0") });
    }
}
