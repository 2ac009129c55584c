/*
 * Shows a window whose only actions close it or pass the clicked control to the owning
 * MainWindow's SaySoon.
 */
using System.Windows;

namespace Headliner.Host;

public partial class PhysicalMediaWindow : Window
{
    public PhysicalMediaWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Soon_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is MainWindow main) main.SaySoon(sender);
    }
}
