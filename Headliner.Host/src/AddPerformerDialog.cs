/*
 * Builds a dialog that collects a performer's name, an optional rotation position, round-start and
 * inactive flags, and an optional celebration with an announce flag. When OK closes the dialog
 * with DialogResult true, these values become readable through the read-only properties. As the
 * user types a name, the trimmed text goes to the suggest function, and any matches appear in a
 * popup under the box. Down moves into that list, and Enter or a click copies the pick back into
 * the name box. The celebration chips decide whether the announce box is enabled. On Cancel no
 * property is assigned, so each keeps its default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Headliner.Host;

/// <summary>
/// Add a performer by name, with pickers for optional celebration/theme fields.
/// </summary>
public sealed class AddPerformerDialog : Window
{
    /// <summary>
    /// Stays empty until the dialog sets it, so reading it before then gives an empty string, never
    /// null.
    /// </summary>
    public string Result { get; private set; } = "";
    public bool IsRoundStart { get; private set; }
    public bool IsInactive { get; private set; }
    /// <summary>
    /// Null when no chip is picked; otherwise the picked chip's text, which is a kind's Icon
    /// string.
    /// </summary>
    public string? Celebration { get; private set; }
    /// <summary>
    /// True only when a celebration is picked and the announce box was checked.
    /// </summary>
    public bool AnnounceCelebration { get; private set; }
    /// <summary>Where they stand when added; null = at the end.</summary>
    public int? Position { get; private set; }

    private readonly TextBox _name;
    private readonly ListBox _list;
    private readonly Popup _pop;
    /// <summary>
    /// Replaced on every text change. It is an empty list when the trimmed text is blank, without
    /// calling the suggest function.
    /// </summary>
    private List<string> _names;
    private readonly Func<string, List<string>> _suggest;

    /// <summary>
    /// Adding passes only suggest; editing also passes the performer's name and current choices,
    /// which fill the fields. The position field shows only when adding.
    /// </summary>
    public AddPerformerDialog(Func<string, List<string>> suggest, string name = "", bool roundStart = false,
        bool inactive = false, string? celebration = null, bool announce = false)
    {
        _suggest = suggest;
        _names = new List<string>();
        // A non-empty name switches the title and button to edit wording and leaves the position
        // row out.
        bool editing = name.Length > 0;
        var holder = FactsUi.MakeWindow(this, 480);
        Foreground = Brushes.White;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = editing ? "Edit Performer" : "Add Performer", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 14),
        });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Each call appends an auto-height row with the caption in column 0 and the field in
        // column 1. An empty caption still fills a row.
        void Row(string label, UIElement field)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = FieldLabel(label);
            Grid.SetRow(l, grid.RowDefinitions.Count - 1);
            Grid.SetRow(field, grid.RowDefinitions.Count - 1);
            Grid.SetColumn(field, 1);
            grid.Children.Add(l); grid.Children.Add(field);
        }

        _name = new TextBox { Text = name, FontSize = 17, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 10) };
        Row("Name", _name);
        // The suggestions hang under the name box; a pick fills the box and closes them.
        _list = new ListBox { FontSize = 15, MaxHeight = 220, Background = FactsUi.Hex("#050B2E"), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        _pop = new Popup
        {
            PlacementTarget = _name, Placement = PlacementMode.Bottom, StaysOpen = false,
            Child = new Border
            {
                Child = _list, BorderThickness = new Thickness(1), BorderBrush = FactsUi.Hex("#2F6BFF"),
                Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = .5 },
            },
        };
        // Resized on each open, so the list is at least as wide as the name box at that moment.
        _pop.Opened += (_, _) => _list.MinWidth = _name.ActualWidth;
        void Pick()
        {
            // Does nothing when nothing is selected.
            if (_list.SelectedItem is not string n) return;
            _name.Text = n;
            // Puts the caret after the picked name, so typing continues from the end.
            _name.CaretIndex = n.Length;
            // Closing must come after setting the text. The TextChanged handler runs on that
            // assignment and reopens the popup if the picked name still has matches.
            _pop.IsOpen = false;
            _name.Focus();
        }
        _name.TextChanged += (_, _) =>
        {
            var t = _name.Text.Trim();
            _names = t.Length == 0 ? new List<string>() : _suggest(t);
            _list.ItemsSource = _names;
            _pop.IsOpen = _names.Count > 0;
        };
        _name.PreviewKeyDown += (_, e) =>
        {
            // Acts only while suggestions show. It selects the first one and marks the key
            // handled, so the caret does not move.
            if (e.Key == Key.Down && _pop.IsOpen) { _list.SelectedIndex = 0; _list.Focus(); e.Handled = true; }
        };
        _list.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { Pick(); e.Handled = true; } };
        _list.MouseLeftButtonUp += (_, _) => Pick();

        // Blank means the end of the rotation.
        var pos = new TextBox { FontSize = 15, Width = 70, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 0, 10) };
        if (!editing) Row("Position", pos);

        var round = new CheckBox { Content = "Start of the round (round marker)", IsChecked = roundStart, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 6) };
        var off = new CheckBox { Content = "Inactive (keeps the seat, skipped in the rotation)", IsChecked = inactive, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10) };
        Row("", round);
        Row("", off);

        // One chip per celebration kind; clicking the picked chip again clears it.
        var chips = new ChipBar(allowNone: true);
        // Chips are added in this order, so chip i+1 is kinds[i].
        var kinds = CelebrationKinds.All.ToList();
        foreach (var k in kinds) chips.AddChip(k.Icon, compact: true);
        // If no kind equals what Find returns, held is -1 and no chip is picked.
        int held = kinds.FindIndex(k => k == CelebrationKinds.Find(celebration));
        if (held >= 0) chips.SelectedIndex = held + 1;
        Row("Celebrating", chips);
        var say = new CheckBox { Content = "Announce it on the screen", IsChecked = announce, Foreground = Brushes.White, IsEnabled = held >= 0 };
        // Index 0 means no chip. Clearing the chip disables announce, and AnnounceCelebration is
        // forced false on save whatever the box shows.
        chips.SelectionChanged += (_, _) => say.IsEnabled = chips.SelectedIndex > 0;
        Row("", say);
        stack.Children.Add(grid);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var ok = FactsUi.Pill(editing ? "Save" : "Add", "#1FBF5B", "#04210F", 120);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        // Enter triggers Add/Save and Escape triggers Cancel.
        ok.IsDefault = true;
        cancel.IsCancel = true;
        ok.Click += (_, _) =>
        {
            // A blank name keeps the dialog open.
            if (_name.Text.Trim().Length == 0) { _name.Focus(); return; }
            Result = _name.Text.Trim();
            IsRoundStart = round.IsChecked == true;
            IsInactive = off.IsChecked == true;
            Celebration = chips.SelectedIndex > 0 ? chips.SelectedText : null;
            AnnounceCelebration = Celebration != null && say.IsChecked == true;
            // Blank, non-numeric, zero or negative input gives null, which means the end. For
            // example, "3" gives 3 and "0" gives null. When editing, the box is never shown, so it
            // stays blank and gives null.
            Position = int.TryParse(pos.Text.Trim(), out var p) && p > 0 ? p : null;
            DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;
        row.Children.Add(ok); row.Children.Add(cancel);
        stack.Children.Add(row);
        holder.Child = stack;
        // Selecting the name lets an edit overwrite it by typing.
        Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    /// <summary>
    /// Bold, right-aligned caption with a 10-unit gap on its right, vertically centred so it lines
    /// up with the field beside it.
    /// </summary>
    internal static TextBlock FieldLabel(string t)
    {
        return new TextBlock
        {
            Text = t,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
    }
}
