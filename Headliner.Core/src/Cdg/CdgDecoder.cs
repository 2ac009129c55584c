namespace Headliner.Core.Cdg;

/// <summary>
/// Decodes CDG karaoke graphics (300x216, 16-colour palette, one 24-byte command per 1/300 s) into
/// a palette-indexed framebuffer and renders it to RGBA for the video engine.
/// </summary>
public sealed class CdgDecoder
{
    public const int Width = 300;
    public const int Height = 216;
    public const int PacketSize = 24;
    public const int PacketsPerSecond = 300;
    public const int TileW = 6;
    public const int TileH = 12;

    const int CdgCommand = 0x09;

    // Instructions (low 6 bits of the command byte at offset 1).
    const int MemoryPreset = 1, BorderPreset = 2, TileBlockNormal = 6, ScrollPreset = 20, ScrollCopy = 24,
              DefineTransparent = 28, LoadClutLow = 30, LoadClutHigh = 31, TileBlockXor = 38;

    /// <summary>300x216 palette indices.</summary>
    public byte[] Pixels { get; } = new byte[Width * Height];
    /// <summary>16 colours as 12-bit 0xRGB values, 4 bits per channel.</summary>
    public ushort[] Clut { get; } = new ushort[16];
    public int BorderColor { get; private set; }
    public int TransparentIndex { get; private set; } = -1;   // -1 = none
    public int HorizontalOffset { get; private set; }
    public int VerticalOffset { get; private set; }

    public CdgDecoder()
    {
        Reset();
    }

    public void Reset()
    {
        Array.Clear(Pixels, 0, Pixels.Length);
        Array.Clear(Clut, 0, Clut.Length);
        BorderColor = 0;
        TransparentIndex = -1;
        HorizontalOffset = VerticalOffset = 0;
    }

    /// <summary>Applies one 24-byte packet. Non-CDG packets and unknown instructions are ignored.</summary>
    public void Apply(ReadOnlySpan<byte> p)
    {
        // Only the low 6 bits of the mode and instruction bytes count; packets shorter than 24
        // bytes are ignored rather than read past.
        if (p.Length < PacketSize || (p[0] & 0x3F) != CdgCommand) return;
        // The 16 data bytes start at offset 4 of the packet.
        var d = p.Slice(4, 16);
        switch (p[1] & 0x3F)
        {
            case MemoryPreset:
                Array.Fill(Pixels, (byte)(d[0] & 0x0F));
                break;
            case BorderPreset:
                BorderColor = d[0] & 0x0F;
                break;
            case TileBlockNormal:
                DrawTile(d, xor: false);
                break;
            case TileBlockXor:
                DrawTile(d, xor: true);
                break;
            case DefineTransparent:
                TransparentIndex = d[0] & 0x0F;
                break;
            case LoadClutLow:
                LoadClut(d, 0);
                break;
            case LoadClutHigh:
                LoadClut(d, 8);
                break;
            case ScrollPreset:
                Scroll(d, copy: false);
                break;
            case ScrollCopy:
                Scroll(d, copy: true);
                break;
            default: break;
        }
    }

    void LoadClut(ReadOnlySpan<byte> d, int first)
    {
        for (int i = 0; i < 8; i++)
        {
            // Each colour comes from two 6-bit bytes joined into 12 bits, read back as three 4-bit
            // channels in ToRgba.
            Clut[first + i] = (ushort)(((d[2 * i] & 0x3F) << 6) | (d[2 * i + 1] & 0x3F));
        }
    }

    void DrawTile(ReadOnlySpan<byte> d, bool xor)
    {
        int c0 = d[0] & 0x0F, c1 = d[1] & 0x0F;
        // Row and column are tile indices; e.g. row 3, column 10 is pixel (60, 36).
        int row = (d[2] & 0x1F) * TileH, col = (d[3] & 0x3F) * TileW;
        if (row + TileH > Height || col + TileW > Width) return;      // malformed tile → skip, don't corrupt
        for (int r = 0; r < TileH; r++)
        {
            // Each row's low 6 bits give six pixels, most significant bit leftmost; set bits take
            // c1, clear take c0.
            int bits = d[4 + r] & 0x3F;
            for (int c = 0; c < TileW; c++)
            {
                int ci = ((bits >> (5 - c)) & 1) == 1 ? c1 : c0;
                int idx = (row + r) * Width + col + c;
                // XOR mode combines with what is already drawn, so it can toggle colours in place
                // without a redraw.
                Pixels[idx] = xor ? (byte)(Pixels[idx] ^ ci) : (byte)ci;
            }
        }
    }

    void Scroll(ReadOnlySpan<byte> d, bool copy)
    {
        byte fill = (byte)(d[0] & 0x0F);   // colour for the vacated area
        int hCmd = (d[1] >> 4) & 0x03, hOff = d[1] & 0x07;
        int vCmd = (d[2] >> 4) & 0x03, vOff = d[2] & 0x0F;
        // The fine offsets are kept for the host; only whole-tile moves are done here.
        HorizontalOffset = hOff; VerticalOffset = vOff;

        // Command 1 shifts content right or down by one tile, 2 shifts it left or up; anything
        // else stays put.
        int dx = hCmd switch { 2 => -TileW, 1 => TileW, _ => 0 };
        int dy = vCmd switch { 2 => -TileH, 1 => TileH, _ => 0 };
        if (dx == 0 && dy == 0) return;

        // A copy is read from because the pixels are overwritten in place and source cells would
        // otherwise already be moved.
        var src = (byte[])Pixels.Clone();
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            int sx = x - dx, sy = y - dy;
            if (sx >= 0 && sx < Width && sy >= 0 && sy < Height)
                Pixels[y * Width + x] = src[sy * Width + sx];
            else if (copy)   // wrap around edges
                Pixels[y * Width + x] = src[((sy % Height) + Height) % Height * Width + ((sx % Width) + Width) % Width];
            else
                Pixels[y * Width + x] = fill;
        }
    }

    /// <summary>Renders the current framebuffer to RGBA (alpha 0 where the transparent index is set).</summary>
    public byte[] ToRgba()
    {
        var rgba = new byte[Width * Height * 4];
        var palette = new (byte r, byte g, byte b)[16];
        for (int i = 0; i < 16; i++)
        {
            // CDG colours are 4-bit per channel; expand to 8-bit.
            palette[i] = ((byte)(((Clut[i] >> 8) & 0x0F) * 17), (byte)(((Clut[i] >> 4) & 0x0F) * 17), (byte)((Clut[i] & 0x0F) * 17));
        }
        for (int i = 0; i < Pixels.Length; i++)
        {
            byte ci = Pixels[i];
            rgba[i * 4 + 0] = palette[ci].r;
            rgba[i * 4 + 1] = palette[ci].g;
            rgba[i * 4 + 2] = palette[ci].b;
            // TransparentIndex is -1 when unset, so no byte index matches and every pixel stays
            // opaque.
            rgba[i * 4 + 3] = ci == TransparentIndex ? (byte)0 : (byte)255;
        }
        return rgba;
    }
}

/// <summary>
/// Plays a .cdg packet file by position into a track's decoder. Players call
/// <see cref="SeekTo"/> with the media position; a backwards jump replays from the start.
/// </summary>
public sealed class CdgTrack(byte[] data)
{
    readonly byte[] _data = data;
    int _next;                                  // next packet index to apply

    public int PacketCount => _data.Length / CdgDecoder.PacketSize;
    public TimeSpan Duration => TimeSpan.FromSeconds(PacketCount / (double)CdgDecoder.PacketsPerSecond);
    public CdgDecoder Decoder { get; } = new();
    public bool AtEnd => _next >= PacketCount;
    public int PacketsDecoded => _next;

    public void SeekTo(TimeSpan position)
    {
        // A position past the end clamps to PacketCount, so seeking never reads past the data; a
        // trailing partial packet is dropped.
        int target = (int)Math.Clamp(position.TotalSeconds * CdgDecoder.PacketsPerSecond, 0, PacketCount);
        // Decoding is stateful, so going back means replaying from packet 0; seeking forward
        // applies only the packets in between.
        if (target < _next) { Decoder.Reset(); _next = 0; }
        while (_next < target)
        {
            Decoder.Apply(_data.AsSpan(_next * CdgDecoder.PacketSize, CdgDecoder.PacketSize));
            _next++;
        }
    }
}
