/*
 * Tests the CD+G graphics decoder by building raw packets by hand: Packet puts an instruction and
 * its data into a CdgDecoder.PacketSize buffer, and Preset, ClutLow and Tile build the
 * instructions these tests need. Some tests feed packets straight into CdgDecoder.Apply and check
 * palette indices in Pixels; others wrap bytes in a CdgTrack, which maps a time to a packet count
 * and decodes up to it. ToRgba turns the indexed pixels into four bytes per pixel, and Px reads
 * them back by x and y.
 */
using Headliner.Core.Cdg;

namespace Headliner.Tests;

public class CdgTests
{
    internal static byte[] Packet(int instruction, params byte[] data)
    {
        // Byte 0 is the command byte (0x09) and byte 1 is the instruction; the data starts at
        // offset 4, and bytes 2 and 3 stay zero.
        var p = new byte[CdgDecoder.PacketSize];
        p[0] = 0x09; p[1] = (byte)instruction;
        data.CopyTo(p, 4);
        return p;
    }

    /// <summary>
    /// Instruction 1 fills the screen, with the colour index in the first data byte.
    /// </summary>
    internal static byte[] Preset(int color) => Packet(1, (byte)color);
    /// <summary>Colours 0..7 as 12-bit 0xRGB values.</summary>
    internal static byte[] ClutLow(params ushort[] rgb)
    {
        var d = new byte[16];
        // Each 12-bit colour is split into six-bit halves: 0xF00 gives 0x3C and 0x00, and 0x0F0
        // gives 0x03 and 0x30. Instruction 30 loads colours 0 to 7.
        for (int i = 0; i < rgb.Length; i++) { d[2 * i] = (byte)(rgb[i] >> 6); d[2 * i + 1] = (byte)(rgb[i] & 0x3F); }
        return Packet(30, d);
    }
    /// <summary>A tile at tile row/column, every row drawn with the same 6-bit pattern.</summary>
    internal static byte[] Tile(int c0, int c1, int row, int col, int bits, bool xor = false)
    {
        var d = new byte[16];
        d[0] = (byte)c0; d[1] = (byte)c1; d[2] = (byte)row; d[3] = (byte)col;
        // A tile is 6 pixels wide and 12 rows high, so there are twelve row bytes; instruction 6
        // draws it and 38 XORs it onto the screen.
        for (int r = 0; r < 12; r++) d[4 + r] = (byte)bits;
        return Packet(xor ? 38 : 6, d);
    }

    static (byte R, byte G, byte B, byte A) Px(byte[] rgba, int x, int y)
    {
        // Pixels are stored row by row, four bytes each.
        int i = (y * CdgDecoder.Width + x) * 4;
        return (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]);
    }

    [Fact]
    public void Track_DecodesPresetAndTileIntoRgba()
    {
        using var t = new TempDir();
        var file = t.File("song.cdg", [.. ClutLow(0x000, 0xF00, 0x0F0), .. Preset(1), .. Tile(1, 2, 1, 2, 0b100000)]);
        var track = new CdgTrack(File.ReadAllBytes(file));
        Assert.Equal(3, track.PacketCount);

        // Seeking to the track's end decodes every packet.
        track.SeekTo(track.Duration);
        var rgba = track.Decoder.ToRgba();

        Assert.True(track.AtEnd);
        Assert.Equal((255, 0, 0, 255), Px(rgba, 0, 0));       // memory preset colour 1
        // Row 1, column 2 starts at pixel (12, 12); bit 0b100000 is the tile's leftmost column, so
        // x 12 takes colour 2 and x 13 takes colour 1.
        Assert.Equal((0, 255, 0, 255), Px(rgba, 12, 12));     // set bit of the tile at row 1, column 2
        Assert.Equal((255, 0, 0, 255), Px(rgba, 13, 23));     // clear bits take colour 0 of the tile
        Assert.Equal((255, 0, 0, 255), Px(rgba, 12, 24));     // below the tile
    }

    [Fact]
    public void Decoder_XorBadTileForeignPacketsAndTransparency()
    {
        var d = new CdgDecoder();
        d.Apply(Preset(3));
        d.Apply(Tile(0, 5, 0, 0, 0b111111, xor: true));
        // The XOR tile combines with the preset index: 3 ^ 5 = 6.
        Assert.Equal(3 ^ 5, d.Pixels[0]);
        d.Apply(Tile(0, 5, 18, 0, 0b111111));                 // row 18 would run off the bottom
        d.Apply(Tile(0, 5, 0, 50, 0b111111));                 // column 50 would run off the right
        var foreign = Preset(9); foreign[0] = 0x08;
        d.Apply(foreign);
        d.Apply(Preset(9).AsSpan(0, 20));
        // Only the XOR tile's 6 × 12 = 72 pixels differ from the preset. The out-of-range tiles,
        // the packet with command byte 0x08 and the 20-byte fragment change nothing.
        Assert.Equal(216 * 300 - 72, d.Pixels.Count(p => p == 3));
        d.Apply(Packet(28, 3));
        d.Apply(Packet(2, 7));
        Assert.Equal(7, d.BorderColor);
        var rgba = d.ToRgba();
        Assert.Equal(255, rgba[3]);
        // Pixel 0 holds index 6 and stays opaque; pixel (10, 20) holds index 3 and has alpha 0
        // after instruction 28 with data 3.
        Assert.Equal(0, rgba[(CdgDecoder.Width * 20 + 10) * 4 + 3]);
    }

    [Fact]
    public void Decoder_ScrollPresetFillsAndScrollCopyWraps()
    {
        var d = new CdgDecoder();
        d.Apply(Tile(0, 4, 0, 0, 0b111111));
        // Instruction 20 scrolls and fills the gap with colour 9; 0x10 in the second byte moves
        // one tile (6 pixels) right and 3 is the fine offset, so the tile's colour 4 now sits at
        // pixel 6.
        d.Apply(Packet(20, 9, 0x10 | 3, 0));                  // right by one tile, fill 9, fine offset 3
        Assert.Equal((9, 4, 3), (d.Pixels[0], d.Pixels[6], d.HorizontalOffset));

        var c = new CdgDecoder();
        c.Apply(Tile(0, 4, 0, 0, 0b111111));
        // Instruction 24 scrolls without a fill: 0x20 moves one tile up, and the top tile wraps
        // around to row Height − 12.
        c.Apply(Packet(24, 9, 0, 0x20));                      // up by one tile, wrapping
        Assert.Equal(4, c.Pixels[(CdgDecoder.Height - 12) * CdgDecoder.Width]);
        Assert.Equal(0, c.Pixels[0]);
    }

    [Fact]
    public void Track_SeekingBackReplaysFromTheStart()
    {
        // The three trailing bytes are not a whole packet and are not counted.
        var track = new CdgTrack([.. Preset(1), .. Tile(0, 5, 0, 0, 0b111111, xor: true), 1, 2, 3]);
        Assert.Equal(2, track.PacketCount);
        track.SeekTo(TimeSpan.FromSeconds(5));
        Assert.Equal(1 ^ 5, track.Decoder.Pixels[0]);
        // Going back to 1.5 packet times (1.5 / 300 s) decodes one packet again from the start, so
        // only the preset is shown.
        track.SeekTo(TimeSpan.FromSeconds(1.5 / 300));
        Assert.Equal((1, 1), (track.PacketsDecoded, (int)track.Decoder.Pixels[0]));
        track.SeekTo(TimeSpan.FromSeconds(1));
        // Going forward again applies the XOR once more on the replayed preset, giving 1 ^ 5 again
        // instead of undoing it.
        Assert.Equal(1 ^ 5, track.Decoder.Pixels[0]);
    }
}
