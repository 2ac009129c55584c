using System.Windows;

namespace Headliner.Host;

/// <summary>Songs a guest brings on their own media.</summary>
public partial class GuestKaraokeMediaWindow : Window
{
    public GuestKaraokeMediaWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Every media button routes here; nothing happens unless the owner is MainWindow.
    /// </summary>
    private void Soon_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is MainWindow main) main.SaySoon(sender);
    }
}
