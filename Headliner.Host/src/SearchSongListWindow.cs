/*
 * Song-list search window whose buttons either close it or pass the clicked button to SaySoon on
 * an owning MainWindow.
 */
using System.Windows;
namespace Headliner.Host
{
    public partial class SearchSongListWindow : Window
    {
        public SearchSongListWindow()
        {
            InitializeComponent();
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private void Soon_Click(object sender, RoutedEventArgs e)
        {
            (Owner as MainWindow)?.SaySoon(sender);
        }
    }
}
