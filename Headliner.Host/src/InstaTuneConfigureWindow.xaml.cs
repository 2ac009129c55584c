/*
 * Edits one InstaTune slot in a dialog. The constructor copies the existing slot into the text
 * boxes. Search fills them from a song chosen in a picker, using the supplied pick function. OK
 * builds a new slot from the trimmed box values. The file path is held in a field rather than a
 * box, so only the existing slot, Search or Clear sets it.
 */
using System.Windows;
using Headliner.Core.Catalog;

namespace Headliner.Host;

public partial class InstaTuneConfigureWindow : Window
{
    private readonly SongCatalog _cat;
    /// <summary>
    /// The caller's function turns the chosen song and entry into the catalog number and file path
    /// stored for the slot.
    /// </summary>
    private readonly Func<CatalogSong, CatalogEntry?, (string num, string path)> _pick;
    private string _path = "";

    /// <summary>
    /// Stays null unless OK was clicked.
    /// </summary>
    public InstaSlot? Result { get; private set; }

    public InstaTuneConfigureWindow(SongCatalog catalog, InstaSlot existing,
        Func<CatalogSong, CatalogEntry?, (string num, string path)> pick)
    {
        InitializeComponent();
        _cat = catalog;
        _pick = pick;
        LabelBox.Text = existing.Label;
        NumBox.Text = existing.CatalogRef;
        TitleBox.Text = existing.Title;
        ArtistBox.Text = existing.Artist;
        _path = existing.FilePath;
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        if (_cat == null)
        {
            BrandBox.Show(this, "The song list is not loaded yet.", "InstaTune Configure",
                MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        var picker = new SongPickerWindow(_cat) { Owner = this };
        if (picker.ShowDialog() != true || picker.Chosen == null) return;
        var s = picker.Chosen;
        var (num, path) = _pick(s, picker.ChosenEntry);
        NumBox.Text = num; TitleBox.Text = s.Title; ArtistBox.Text = s.Artist; _path = path;
        // An empty label takes the song title cut to its first 24 characters, so a 30-character
        // title keeps 24.
        if (string.IsNullOrWhiteSpace(LabelBox.Text))
            LabelBox.Text = s.Title.Length > 24 ? s.Title.Substring(0, 24) : s.Title;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        LabelBox.Text = NumBox.Text = TitleBox.Text = ArtistBox.Text = ""; _path = "";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = new InstaSlot
        {
            Label = LabelBox.Text.Trim(),
            CatalogRef = NumBox.Text.Trim(),
            Title = TitleBox.Text.Trim(),
            Artist = ArtistBox.Text.Trim(),
            FilePath = _path
        };
        DialogResult = true;
    }
}
