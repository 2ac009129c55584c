using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Headliner.Host;

/// <summary>
/// Steps through a slideshow's pictures. One engine serves every surface that shows it (the DJ
/// stage and the performer screen), so both show the same picture.
/// </summary>
public sealed class SlideshowEngine
{
    public static SlideshowEngine Shared { get; } = new();

    private static readonly string[] PictureTypes = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];
    private readonly DispatcherTimer _timer = new();
    private List<string> _files = [];
    private int _next;

    public bool Running => Def != null;
    public SlideshowDef? Def { get; private set; }
    /// <summary>The picture showing now.</summary>
    public BitmapSource? Current { get; private set; }
    /// <summary>Raised when a new picture shows, and when the slideshow stops.</summary>
    public event Action? Changed;

    private SlideshowEngine() => _timer.Tick += (_, _) => Step();

    /// <summary>Starts the slideshow; returns what is wrong, or null when it runs.</summary>
    public async Task<string?> Start(SlideshowDef def)
    {
        Stop();
        var files = await Task.Run(() =>
        {
            try
            {
                return Directory.EnumerateFiles(def.Folder)
                    .Where(f => PictureTypes.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { return null; }
        });
        if (files is null) return "The slideshow folder could not be opened: " + def.Folder;
        if (files.Count == 0) return "There are no pictures in " + def.Folder;
        _files = files; _next = 0; Def = def;
        _timer.Interval = TimeSpan.FromSeconds(def.Seconds);
        Step();
        _timer.Start();
        return null;
    }

    public void Stop()
    {
        _timer.Stop();
        Def = null; Current = null;
        Changed?.Invoke();
    }

    /// <summary>Shows the next picture that can be read; a broken file is passed over.</summary>
    private void Step()
    {
        for (int tries = 0; tries < _files.Count; tries++)
        {
            var f = _files[_next]; _next = (_next + 1) % _files.Count;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 1920;
                bmp.UriSource = new Uri(f);
                bmp.EndInit();
                bmp.Freeze();
                Current = bmp;
                Changed?.Invoke();
                return;
            }
            catch { }
        }
    }
}
