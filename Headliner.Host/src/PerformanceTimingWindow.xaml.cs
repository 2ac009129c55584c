/*
 * Edits the owning MainWindow's starting average time. It shows the current value once loaded, and
 * on Save it checks the entry before calling ApplyTiming with the reset choice.
 */
using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>Performance Timing: set the starting average for the performance clock.</summary>
public partial class PerformanceTimingWindow : Window
{
    public PerformanceTimingWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (Owner is MainWindow main)
                StartBox.Text = TimeSpan.FromSeconds(main.StartingAverageSeconds).ToString(@"hh\:mm\:ss");
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An entry that fails to parse, or is under 30 seconds, keeps the window open with the
        // text selected. Note that "3:30" parses as three hours thirty minutes, not 210 seconds.
        if (!TimeSpan.TryParse(StartBox.Text.Trim(), out TimeSpan ts) || ts.TotalSeconds < 30)
        {
            StartBox.Focus();
            StartBox.SelectAll();
            return;
        }
        if (Owner is MainWindow main)
            main.ApplyTiming((int)ts.TotalSeconds, ResetBox.IsChecked == true);
        Close();
    }

    private void Soon_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is MainWindow main) main.SaySoon(sender);
    }
}
