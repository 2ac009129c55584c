/*
 * Builds a dialog in code that lists one song's facts as cards, each with a toggle that puts the
 * fact on the promo lines, or takes it off, through SongFactsStore. Each toggle also calls the
 * caller's promosChanged and refreshes a count of facts on the promos. The window closes with
 * DialogResult true when more facts are asked for and false on Close, leaving the next step to the
 * caller through WantsMore.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Headliner.Host;

/// <summary>
/// The facts for one song, each with a switch that puts it on the promo lines behind the
/// singers, and a way to ask for more.
/// </summary>
public sealed class SongFactsWindow : Window
{
    /// <summary>True when the user asked for more facts; the caller takes it from there.</summary>
    public bool WantsMore { get; private set; }

    public SongFactsWindow(string artist, string title, List<FactEntry> facts, Action promosChanged)
    {
        // The holder returned here gets the finished stack as its Child at the very end.
        var holder = FactsUi.MakeWindow(this, 560);
        var stack = new StackPanel();
        var badge = FactsUi.Badge(46);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.Margin = new Thickness(0, 0, 0, 10);
        stack.Children.Add(badge);
        stack.Children.Add(new TextBlock
        {
            Text = "Backstage Facts™", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"\"{title}\" by {artist}", FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12),
        });

        var count = new TextBlock { FontSize = 12, Foreground = FactsUi.Hex("#9FB0F0"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        // Reads the count afresh from SongFactsStore each time, so it is called once while
        // building and again after every toggle.
        void ShowCount() => count.Text = $"Facts on the promo lines now: {SongFactsStore.FactsOnPromos}";

        var list = new StackPanel();
        foreach (var f in facts)
        {
            var card = new StackPanel();
            card.Children.Add(new TextBlock { Text = f.Text, FontSize = 15, Foreground = System.Windows.Media.Brushes.White, TextWrapping = TextWrapping.Wrap });
            // An empty Source adds no source line, so the card is then just the text and its
            // toggle.
            if (f.Source.Length > 0)
                card.Children.Add(new TextBlock { Text = f.Source, FontSize = 11, Foreground = FactsUi.Hex("#9FB0F0"), Margin = new Thickness(0, 4, 0, 0) });
            // The toggle starts from the store's current state, so reopening the window shows
            // facts already on the promos as on.
            var on = new ToggleButton
            {
                Content = "On the promo lines", Foreground = System.Windows.Media.Brushes.White, FontSize = 13,
                IsChecked = SongFactsStore.IsOnPromos(f), HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0), Style = (Style)XamlReader.Parse(FactsUi.ToggleStyle),
            };
            // The store is changed first, so promosChanged and the count both see the new state.
            on.Click += (_, _) =>
            {
                SongFactsStore.SetOnPromos(f, on.IsChecked == true);
                promosChanged();
                ShowCount();
            };
            card.Children.Add(on);
            list.Children.Add(new Border
            {
                Child = card, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8), Background = FactsUi.Hex("#16206A"),
            });
        }
        // The list scrolls past 420 pixels, so a song with many facts does not stretch the window.
        stack.Children.Add(new ScrollViewer { Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        ShowCount();
        stack.Children.Add(count);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var more = FactsUi.Pill("More facts...", "#1FBF5B", "#04210F", 130);
        var close = FactsUi.Pill("Close", "#1D3FE0", "#FFFFFF", 100);
        // Close is both cancel and default, so Enter and Escape both close without asking for
        // more.
        close.IsCancel = true;
        close.IsDefault = true;
        more.Click += (_, _) => { WantsMore = true; DialogResult = true; };
        close.Click += (_, _) => DialogResult = false;
        row.Children.Add(more); row.Children.Add(close);
        stack.Children.Add(row);
        holder.Child = stack;
    }
}
