using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>The window for adding songs from online songbooks.</summary>
public partial class SongbooksOnlineWindow : Window
{
    public SongbooksOnlineWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Soon_Click(object sender, RoutedEventArgs e)
    {
        // The "coming soon" notice shows only when this window's owner is a MainWindow; otherwise
        // the click does nothing.
        if (Owner is MainWindow mw) mw.SaySoon(sender);
    }
}
