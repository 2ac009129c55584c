using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Headliner.Host;

/// <summary>
/// The help documents that ship in the Docs folder beside the program (manual.html, faq.html,
/// manual.pdf), and the web site.
/// </summary>
public static class HelpDocs
{
    private static string Folder => Path.Combine(AppContext.BaseDirectory, "Docs");

    /// <summary>Show a help page in its own window, scrolled to anchor when one is given.</summary>
    public static void Open(Window owner, string page, string? anchor = null)
    {
        var file = Path.Combine(Folder, page);
        if (!File.Exists(file))
        {
            BrandBox.Show(owner, "The help page " + page + " was not found in " + Folder + ".", "Help");
            return;
        }
        var web = new WebBrowser();
        var w = new Window
        {
            Title = "Headliner Karaoke Help", Owner = owner, Width = 900, Height = 720,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = web,
        };
        web.Navigate(new Uri(new Uri(file).AbsoluteUri + (string.IsNullOrEmpty(anchor) ? "" : "#" + anchor)));
        w.Show();
    }

    /// <summary>Save a copy of the manual as a PDF where the user chooses.</summary>
    public static void SavePdf(Window owner)
    {
        var pdf = Path.Combine(Folder, "manual.pdf");
        if (!File.Exists(pdf))
        {
            BrandBox.Show(owner, "The manual (manual.pdf) was not found in " + Folder + ".", "Save Manual");
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Save the manual", Filter = "PDF (*.pdf)|*.pdf", FileName = "Headliner Karaoke Manual.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dlg.ShowDialog(owner) != true) return;
        try { File.Copy(pdf, dlg.FileName, true); }
        catch (Exception ex) { BrandBox.Show(owner, "The manual could not be saved: " + ex.Message, "Save Manual", MessageBoxImage.Warning); }
    }

    /// <summary>Open a web address in the default browser.</summary>
    public static void OpenWeb(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
