/*
 * Asks whether to back up now, be reminded later, or never be asked again, and offers a choice of
 * how many days a Later waits. The caller reads Result and Days after the card closes. All three
 * buttons go through Answer, which records the choice, takes the picked day count and closes the
 * card. If the card is closed without a button, Result stays Later and Days stays at the
 * remindDays passed in, because Answer never ran.
 */
using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>The reminder that a backup is due: back up now, remind later, or never.</summary>
public sealed class BackupReminderDialog : Window
{
    public enum Choice { Later, BackupNow, Never }

    /// <summary>Later unless a button says otherwise, so closing the card snoozes it.</summary>
    public Choice Result { get; private set; } = Choice.Later;

    /// <summary>How many days a Later waits.</summary>
    public int Days { get; private set; }

    /// <summary>
    /// sessions and days only fill the message. remindDays becomes both the starting Days and the
    /// preselected entry in the picker.
    /// </summary>
    public BackupReminderDialog(int sessions, int days, int remindDays)
    {
        // Set before any button is pressed, so a close without an answer still reports a snooze
        // length.
        Days = remindDays;
        var holder = FactsUi.MakeWindow(this, 460);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Time for a backup", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"It has been {days:N0} days and {sessions:N0} sessions since your singers, history and settings were last backed up.",
            FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12),
        });
        var later = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        later.Children.Add(new TextBlock { Text = "If later, remind me in", Foreground = FactsUi.Hex("#C7D0F5"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        var pick = new ComboBox { Margin = new Thickness(8, 0, 8, 0), MinWidth = 60 };
        foreach (var d in new[] { 1, 3, 7, 14, 30 }) pick.Items.Add(d);
        // Matched by value against the five boxed ints. A remindDays outside the list, such as 10,
        // selects nothing, and Answer then keeps Days at 10.
        pick.SelectedItem = remindDays;
        later.Children.Add(pick);
        later.Children.Add(new TextBlock { Text = "days", Foreground = FactsUi.Hex("#C7D0F5"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(later);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var now = FactsUi.Pill("Back up now", "#1FBF5B", "#04210F", 130);
        var wait = FactsUi.Pill("Later", "#1D3FE0", "#FFFFFF", 90);
        var never = FactsUi.Pill("Never", "#B3261E", "#FFFFFF", 90);
        now.IsDefault = true;
        wait.IsCancel = true;
        // Days is updated from the picker whichever button is pressed, not only for Later.
        // DialogResult is true for all three answers, so the caller tells them apart only by
        // Result.
        void Answer(Choice c) { Result = c; if (pick.SelectedItem is int d) Days = d; DialogResult = true; }
        now.Click += (_, _) => Answer(Choice.BackupNow);
        wait.Click += (_, _) => Answer(Choice.Later);
        never.Click += (_, _) => Answer(Choice.Never);
        row.Children.Add(now); row.Children.Add(wait); row.Children.Add(never);
        stack.Children.Add(row);
        holder.Child = stack;
    }
}
