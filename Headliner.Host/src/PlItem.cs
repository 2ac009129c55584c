using System.ComponentModel;

namespace Headliner.Host;

/// <summary>
/// A row of the DJ queue. The list shows <see cref="Title"/>, which carries the row's state: the
/// deck playing it, next up, switched off, not found, and its length.
/// </summary>
public sealed class PlItem : INotifyPropertyChanged
{
    private string _title;
    private string _deck = "";

    public PlItem(string path)
    {
        Path = path;
        _title = Name;
    }

    public string Path { get; }
    /// <summary>False while switched off: autoplay passes over it.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>True when the file could not be found.</summary>
    public bool Missing { get; set; }
    /// <summary>True once played this round.</summary>
    public bool Played { get; set; }
    /// <summary>How long it runs, once known.</summary>
    public TimeSpan? Length { get; set; }

    private string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

    public string Title
    {
        get => _title;
        private set
        {
            if (_title == value) return;
            _title = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Shows Enabled, Missing and Length again after they changed.</summary>
    public void RefreshTitle()
    {
        // The name comes first, so sorting by title sorts by name.
        var t = Name;
        if (Length is { } len) t += $"  ({Fmt(len)})";
        if (Missing) t += "  [not found]";
        else if (!Enabled) t += "  [off]";
        Title = t + _deck;
    }

    /// <summary>Shows the deck that holds this file (null for none), or that it plays next.</summary>
    public void Update(string? deck, bool playing, TimeSpan pos, TimeSpan dur, bool nextUp)
    {
        _deck = deck is not null
            ? "   " + (playing ? "▶ " : "❚❚ ") + deck + "  " + Fmt(pos) + " / " + Fmt(dur)
            : nextUp ? "   NEXT" : "";
        RefreshTitle();
    }

    private static string Fmt(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";
}
