using System;
using System.IO;
using System.Windows;

namespace Headliner.Host;

// Label plus one sound. No levels: the song keeps its own volume.
public partial class AudioBitConfigureWindow : Window
{
    public BitSlot Result { get; private set; }

    // The file, kept apart from the display text so the built-in prefix never
    // has to be parsed back out of a text box.
    private string _path = "";

    public AudioBitConfigureWindow(BitSlot existing)
    {
        InitializeComponent();
        LabelBox.Text = existing.Label;
        // Keep the stored path, which may still carry the "builtin:" marker, and show only the
        // friendly text from BitFiles.Show.
        _path = existing.Path;
        FileBox.Text = BitFiles.Show(_path);
    }

    private void Locate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Choose a sound effect",
            Filter = "Sound files (*.mp3;*.wav;*.wma;*.m4a)|*.mp3;*.wav;*.wma;*.m4a|All files|*.*"
        };
        // A cancelled picker leaves the previous path and label unchanged.
        if (dialog.ShowDialog(this) != true) return;
        _path = dialog.FileName;
        FileBox.Text = _path;
        // A label nobody wrote is the obvious thing to auto-fill.
        if (string.IsNullOrWhiteSpace(LabelBox.Text))
        {
            string name = Path.GetFileNameWithoutExtension(_path);
            // Auto-filled labels are cut to 24 characters, so a 30-character file name keeps only
            // its first 24.
            LabelBox.Text = name.Length > 24 ? name[..24] : name;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        LabelBox.Text = "";
        _path = "";
        FileBox.Text = "";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Result is set only here, so it stays null when the dialog is cancelled or closed; after
        // Clear it holds an empty label and an empty path.
        Result = new BitSlot
        {
            Label = LabelBox.Text.Trim(),
            Path  = _path
        };
        DialogResult = true;
    }
}
