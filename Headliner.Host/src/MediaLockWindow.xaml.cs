/*
 * Shows a window that can only close itself or pass a clicked control to the owning MainWindow's
 * SaySoon, and does nothing without that owner.
 */
using System.Windows;

namespace Headliner.Host;

public partial class MediaLockWindow : Window
{
    public MediaLockWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Soon_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is MainWindow main) main.SaySoon(sender);
    }
}
