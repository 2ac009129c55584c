using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Headliner.Core.Cdg;
using Headliner.Core.Playback;

namespace Headliner.Host;

/// <summary>A 300×216 stage frame as a picture WPF can show; each changed frame is copied into the same
/// bitmap.</summary>
public sealed class FrameBitmap
{
    private readonly WriteableBitmap _bmp = new(CdgDecoder.Width, CdgDecoder.Height, 96, 96, PixelFormats.Bgra32, null);
    private readonly byte[] _buf = new byte[CdgDecoder.Width * CdgDecoder.Height * 4];

    public ImageSource Bitmap => _bmp;

    /// <summary>Copy a changed frame in; an unchanged one is skipped.</summary>
    public void Update(StageFrame f)
    {
        if (!f.Changed) return;
        var rgba = f.Rgba;
        // Assumes f.Rgba holds at least 300×216×4 bytes in RGBA order, the same size as _buf.
        for (int i = 0; i < _buf.Length; i += 4)      // RGBA → opaque BGRA
        {
            _buf[i] = rgba[i + 2]; _buf[i + 1] = rgba[i + 1]; _buf[i + 2] = rgba[i]; _buf[i + 3] = 255;
        }
        _bmp.WritePixels(new Int32Rect(0, 0, CdgDecoder.Width, CdgDecoder.Height), _buf, CdgDecoder.Width * 4, 0);
    }
}
