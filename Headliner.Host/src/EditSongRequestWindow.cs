using System.Windows;
using System.Windows.Controls;
using Headliner.Core.Rotation;

namespace Headliner.Host;

/// <summary>Change the key and tempo a queued request will be sung at.</summary>
public sealed class EditSongRequestWindow : Window
{
    private readonly TextBlock _song;
    private readonly Slider _key, _tempo;
    private QueuedSong? _request;

    /// <summary>True once Save has written the new key and tempo into the request.</summary>
    public bool Saved { get; private set; }

    public EditSongRequestWindow()
    {
        var holder = FactsUi.MakeWindow(this, 440);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Edit Song Request", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        _song = new TextBlock
        {
            FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14),
        };
        stack.Children.Add(_song);

        // Key in semitones, -12 to +12; tempo in percent, 50 to 150 (100 is normal).
        _key = AddSlider(stack, -12, 12, v => v == 0 ? "Key: original" : $"Key: {v:+0;-0} semitones");
        _tempo = AddSlider(stack, 50, 150, v => $"Tempo: {v}%");

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var save = FactsUi.Pill("Save", "#1FBF5B", "#04210F", 110);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        save.IsDefault = true;
        cancel.IsCancel = true;
        save.Click += (_, _) =>
        {
            if (_request != null)
            {
                _request.KeyShift = (int)_key.Value;
                _request.TempoPercent = (int)_tempo.Value;
                Saved = true;
            }
            DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;
        row.Children.Add(save); row.Children.Add(cancel);
        stack.Children.Add(row);
        holder.Child = stack;
    }

    private static Slider AddSlider(Panel to, int min, int max, Func<int, string> label)
    {
        var text = new TextBlock { FontSize = 15, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 6, 0, 2) };
        var s = new Slider { Minimum = min, Maximum = max, IsSnapToTickEnabled = true, TickFrequency = 1, SmallChange = 1, LargeChange = 1 };
        s.ValueChanged += (_, _) => text.Text = label((int)s.Value);
        text.Text = label((int)s.Value);
        to.Children.Add(text);
        to.Children.Add(s);
        return s;
    }

    /// <summary>Show this request's song, key and tempo.</summary>
    public void Load(QueuedSong q)
    {
        _request = q;
        _song.Text = $"\"{q.Song.Title}\" by {q.Song.Artist}";
        _key.Value = q.KeyShift;
        _tempo.Value = q.TempoPercent;
    }
}
