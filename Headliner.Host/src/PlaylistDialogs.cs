/*
 * Builds two modal playlist dialogs in code, each laid out in the holder that FactsUi.MakeWindow
 * returns. Each reports its choice through Result and DialogResult. One asks for a name to save
 * under and lists names already in use. The other lists saved names to open or delete, and
 * deletion is left to a function the caller supplies. Setting DialogResult is what closes each
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Headliner.Host;

/// <summary>Ask for the name to save a playlist under.</summary>
public sealed class PlaylistNameDialog : Window
{
    private readonly TextBox _box;

    /// <summary>The name the user chose, or null if they cancelled.</summary>
    public string? Result { get; private set; }

    public PlaylistNameDialog(string suggestion, IEnumerable<string> existing)
    {
        var holder = FactsUi.MakeWindow(this, 460);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Save this playlist",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"),
            TextAlignment = TextAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Give it a name, like the venue it is for. Choose that name later in Playlist Tools to bring the whole list back at once.",
            FontSize = 14,
            Foreground = FactsUi.Hex("#C7D0F5"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 12)
        });
        // MaxLength stops typing at 60 characters. The suggestion is selected on load, so typing
        // replaces it.
        _box = new TextBox { Text = suggestion, FontSize = 17, Padding = new Thickness(8, 6, 8, 6), MaxLength = 60 };
        panel.Children.Add(_box);

        // The list is built once, so Count and Take do not enumerate the caller's sequence twice.
        // Only eight names are shown: with ten saved, eight appear followed by "...", and with
        // none the hint is left out.
        var names = existing.ToList();
        if (names.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Saved already: " + string.Join(", ", names.Take(8)) + (names.Count > 8 ? "..." : "") +
                       "\nUsing one of these names replaces it.",
                FontSize = 12,
                Foreground = FactsUi.Hex("#9FB0F0"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var ok = FactsUi.Pill("Save", "#1FBF5B", "#04210F", 120);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        // IsCancel lets Escape cancel, and IsDefault lets Enter save.
        cancel.IsCancel = true;
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            string name = _box.Text.Trim();
            // A blank or all-space name is ignored and the dialog stays open. The stored name is
            // trimmed, so " Club " saves as "Club".
            if (name.Length == 0) return;
            Result = name;
            DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;
        row.Children.Add(ok);
        row.Children.Add(cancel);
        panel.Children.Add(row);

        holder.Child = panel;
        // Focus waits for Loaded because the box cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }
}

/// <summary>Let the user pick, or delete, one of their saved playlists.</summary>
public sealed class PlaylistPickerWindow : Window
{
    private readonly ListBox _list;

    /// <summary>The name the user chose to open, or null if they cancelled.</summary>
    public string? Result { get; private set; }

    /// <summary>
    /// The delete function's result decides whether the name leaves the list, which changes only
    /// when it returns true.
    /// </summary>
    public PlaylistPickerWindow(IEnumerable<string> names, Func<string, bool> delete)
    {
        var holder = FactsUi.MakeWindow(this, 460);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Open a playlist",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"),
            TextAlignment = TextAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Choose one of your saved playlists. It replaces the list now in the queue; songs already playing keep playing.",
            FontSize = 14,
            Foreground = FactsUi.Hex("#C7D0F5"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 12)
        });
        _list = new ListBox
        {
            FontSize = 17,
            MaxHeight = 260,
            MinHeight = 90,
            Background = FactsUi.Hex("#050B2E"),
            Foreground = Brushes.White,
            BorderBrush = FactsUi.Hex("#2F3FA0"),
            Padding = new Thickness(4)
        };
        foreach (string n in names) _list.Items.Add(n);
        // The first name is preselected so Enter or Open works without a click. With no names
        // nothing is selected, and Open does nothing.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        panel.Children.Add(_list);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var ok = FactsUi.Pill("Open", "#1FBF5B", "#04210F", 110);
        var del = FactsUi.Pill("Delete", "#B3261E", "#FFFFFF", 100);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        cancel.IsCancel = true;
        ok.IsDefault = true;
        // Shared by Open and double-click, and it leaves the dialog open when nothing is selected.
        void Choose()
        {
            if (_list.SelectedItem is string n)
            {
                Result = n;
                DialogResult = true;
            }
        }
        ok.Click += (_, _) => Choose();
        cancel.Click += (_, _) => DialogResult = false;
        del.Click += (_, _) =>
        {
            if (_list.SelectedItem is not string n) return;
            if (delete(n))
            {
                _list.Items.Remove(n);
                // Deleting the last playlist closes the dialog as cancelled, with Result still
                // null. Otherwise the selection moves back to the first name.
                if (_list.Items.Count == 0) DialogResult = false;
                else _list.SelectedIndex = 0;
            }
        };
        // Only a double-click on an element whose DataContext is a string, as an item's content
        // is, opens the playlist. Clicks on the scroll bar or on empty space are ignored.
        _list.MouseDoubleClick += (_, e) => { if (e.OriginalSource is FrameworkElement { DataContext: string }) Choose(); };
        row.Children.Add(ok);
        row.Children.Add(del);
        row.Children.Add(cancel);
        panel.Children.Add(row);

        holder.Child = panel;
    }
}
