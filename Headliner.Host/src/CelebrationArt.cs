/*
 * Turns a fixed set of celebration emoji into vector drawings for a WPF interface and leaves any
 * other text or emoji to the font. Each entry in the Icons table holds brush XAML and shape XAML
 * for a 100 by 100 canvas. Create joins the two into one Canvas through XamlReader and wraps it in
 * a Viewbox so it scales to any size. Split cuts a string into plain runs and known-emoji runs so
 * a caller can put drawn art where the emoji would have been. Has answers the lookup question
 * alone, and IconArtConverter exposes Create to data bindings.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace Headliner.Host
{
    /// <summary>Vector stand-ins for the celebration emoji. Each of these is drawn
    /// in canvas space (0-100) and scaled to whatever size the emoji glyph would have been.</summary>
    public static class CelebrationArt
    {
        /// <summary>
        /// A soft translucent ellipse near the bottom of the 100-unit canvas. Most entries put it
        /// first in their Body so it is painted behind the shape; the palm, party popper and
        /// balloon entries leave it out, and the balloon draws a smaller one of its own.
        /// </summary>
        private const string Shadow = "<Ellipse Canvas.Left='14' Canvas.Top='88' Width='72' Height='10' Fill='#55000000'/>";

        /// <summary>
        /// Spreads the colours evenly from offset 0 to 1, so three colours give 0, 0.5 and 1, and
        /// four give 0, 0.33, 0.67 and 1 after rounding to "0.##". A single colour gets offset 0,
        /// which avoids dividing by zero. The invariant culture keeps the decimal point a '.',
        /// which XAML needs whatever the machine's locale.
        /// </summary>
        private static string Stops(string[] c) =>
            string.Concat(c.Select((col, i) => $"<GradientStop Color='{col}' Offset='{(c.Length == 1 ? 0 : (double)i / (c.Length - 1)).ToString("0.##", CultureInfo.InvariantCulture)}'/>"));

        /// <summary>
        /// Top-to-bottom gradient. The key becomes the x:Key that Body elements point at with
        /// {StaticResource key}. All brushes of one Art share one ResourceDictionary, so a key
        /// repeated within one Art would make the parse fail. Reusing a key across Arts, such as
        /// "gold", is fine because each Create parses its own canvas.
        /// </summary>
        private static string Lin(string key, params string[] c) => $"<LinearGradientBrush x:Key='{key}' StartPoint='0,0' EndPoint='0,1'>{Stops(c)}</LinearGradientBrush>";
        /// <summary>
        /// Left-to-right gradient, used where shading should run across a shape, such as the ring
        /// band, the gift ribbon and the trophy cup.
        /// </summary>
        private static string LinH(string key, params string[] c) => $"<LinearGradientBrush x:Key='{key}' StartPoint='0,0' EndPoint='1,0'>{Stops(c)}</LinearGradientBrush>";
        /// <summary>
        /// The gradient origin sits up and to the left of centre, which gives a lit highlight. A
        /// radius of 0.7 reaches past the 0.5 edge of the bounding box, so the last colour shows
        /// fully only toward the corners.
        /// </summary>
        private static string Rad(string key, params string[] c) => $"<RadialGradientBrush x:Key='{key}' GradientOrigin='0.35,0.3' Center='0.5,0.5' RadiusX='0.7' RadiusY='0.7'>{Stops(c)}</RadialGradientBrush>";

        /// <summary>Drops the emoji variation selector so an icon matches its key
        /// with or without it.</summary>
        private static string Normalize(string icon) => icon.Replace("\uFE0F", "");

        /// <summary>
        /// Null or empty input gives false without a lookup. Otherwise the variation selector is
        /// stripped first, so an icon with or without a trailing U+FE0F gives the same answer.
        /// </summary>
        public static bool Has(string icon) => !string.IsNullOrEmpty(icon) && Icons.ContainsKey(Normalize(icon));

        /// <summary>
        /// A size of NaN means no fixed size: the Viewbox then takes whatever size layout gives it,
        /// and the text fallback uses 18. The result can be null, a TextBlock or a Viewbox, so
        /// callers should not assume it is a Viewbox.
        /// </summary>
        public static FrameworkElement Create(string icon, double size = double.NaN)
        {
            // Null or empty input returns null instead of an element. This also covers
            // IconArtConverter when the bound value is not a string.
            if (string.IsNullOrEmpty(icon)) return null;
            // With a size of 20 the fallback text gets FontSize 17, and with no size it gets 18.
            // The TextBlock shows the original icon string, variation selector included.
            if (!Icons.TryGetValue(Normalize(icon), out var art))
                // A celebration word with an emoji we have no Art for - show the emoji itself
                // rather than nothing, slightly smaller so cap letters don't dwarf it.
                return new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = double.IsNaN(size) ? 18 : size * 0.85, VerticalAlignment = VerticalAlignment.Center };

            // A new element tree is parsed on every call, so each result can have its own parent.
            // The default WPF namespace is declared for the shapes, and the x namespace for the
            // x:Key attributes that Lin, LinH and Rad emit. The resources come before the Body
            // elements, so each StaticResource finds its brush when it is loaded.
            var canvas = (Canvas)XamlReader.Parse(
                "<Canvas xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Width='100' Height='100'>" +
                "<Canvas.Resources>" + art.Res + "</Canvas.Resources>" + art.Body + "</Canvas>");
            // Stretch.Uniform scales the 100 by 100 canvas by the same factor on both axes, so the
            // proportions hold. With SnapsToDevicePixels set to false, the small scaled shapes are
            // not pushed onto whole pixels.
            var viewbox = new Viewbox { Stretch = Stretch.Uniform, Child = canvas, VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = false };
            // With a size of 24 the box is 24 by 24, so one canvas unit draws as 0.24
            // device-independent pixels. Width and height are set to the same value, so the art is
            // always square.
            if (!double.IsNaN(size)) viewbox.Width = viewbox.Height = size;
            return viewbox;
        }

        /// <summary>Segments text into runs of plain text and known-emoji runs, longest
        /// match first so ZWJ sequences aren't chopped into their component parts.</summary>
        public static List<(string Text, bool IsEmoji)> Split(string text)
        {
            // Entries come in text order. Plain and emoji runs alternate, and two plain runs are
            // never next to each other because plain characters gather in one buffer until an
            // emoji or the end flushes them.
            var output = new List<(string, bool)>();
            var plain = new StringBuilder();
            // text must not be null, since text.Length is read in the loop condition. An empty
            // string gives an empty list.
            int i = 0;
            while (i < text.Length)
            {
                // best is reset at each position and holds the longest key that starts exactly at
                // i.
                string best = null;
                // Every key is tested at every position, so the work grows with the number of keys
                // times the text length. This is a linear scan, not a trie.
                foreach (var icon in Icons.Keys)
                    if (string.CompareOrdinal(text, i, icon, 0, icon.Length) == 0 && (best == null || icon.Length > best.Length)) best = icon;
                if (best != null)
                {
                    // Pending plain text is flushed before the emoji run, which keeps the output
                    // in the same order as the input.
                    if (plain.Length > 0) { output.Add((plain.ToString(), false)); plain.Clear(); }
                    // Font doesn't need the selector to render - and leaving it in would
                    // double up the Canvas glyph with a black emoji after it.
                    output.Add((best, true));
                    // The emoji run holds the dictionary key, not the text as written, so a caller
                    // can pass it straight back to Create.
                    i += best.Length;
                    // Only one selector right after the match is skipped. For "⭐" + U+FE0F + "!"
                    // the result is ("⭐", true) then ("!", false), and the selector is in neither
                    // run.
                    if (i < text.Length && text[i] == '\uFE0F') i++;
                }
                else plain.Append(text[i++]);
            }
            // Text that ends in plain characters would be lost without this final flush, since
            // plain runs are otherwise written only when an emoji follows them.
            if (plain.Length > 0) output.Add((plain.ToString(), false));
            return output;
        }

        /// <summary>
        /// Res holds brush XAML placed in Canvas.Resources, and Body holds shape XAML placed after
        /// it. Body elements paint in order, so later ones draw over earlier ones, such as
        /// highlights drawn after the shapes they sit on.
        /// </summary>
        private sealed record Art(string Res, string Body);

        /// <summary>
        /// Keys are the emoji strings that Has and Create look up after the selector is stripped,
        /// and that Split scans against the raw text. All coordinates are in the 0 to 100 canvas
        /// space, though a few shapes sit at small negative positions and extend past the box edge.
        /// The bottle and guitar entries wrap their shapes in an inner 100 by 100 Canvas with a
        /// RotateTransform about its centre, so the whole group tilts together while the shadow and
        /// sparkles outside it stay upright.
        /// </summary>
        private static readonly Dictionary<string, Art> Icons = new()
        {
            ["🎂"] = new Art(
                Lin("pink", "#FF8FB8", "#E0185F") + Lin("cream", "#FFFFFF", "#FFC4DC") +
                Lin("candle", "#8FD8FF", "#1E7BE0") + Lin("plate", "#FFFFFF", "#9AA6C8") +
                Rad("flame", "#FFFBD0", "#FFB020", "#E53935"),
                Shadow +
                "<Ellipse Canvas.Left='6' Canvas.Top='80' Width='88' Height='14' Fill='{StaticResource plate}'/>" +
                "<Rectangle Canvas.Left='14' Canvas.Top='52' Width='72' Height='32' RadiusX='8' RadiusY='8' Fill='{StaticResource pink}'/>" +
                "<Rectangle Canvas.Left='19' Canvas.Top='56' Width='7' Height='24' RadiusX='3.5' RadiusY='3.5' Fill='#66FFFFFF'/>" +
                "<Rectangle Canvas.Left='26' Canvas.Top='32' Width='48' Height='26' RadiusX='7' RadiusY='7' Fill='{StaticResource cream}'/>" +
                "<Path Fill='#FFFFFF' Data='M14,58 Q22,72 30,58 Q38,74 46,58 Q54,72 62,58 Q70,74 78,58 L86,58 L86,52 L14,52 Z'/>" +
                "<Ellipse Canvas.Left='30' Canvas.Top='70' Width='6' Height='6' Fill='#FFD21F'/>" +
                "<Ellipse Canvas.Left='50' Canvas.Top='73' Width='6' Height='6' Fill='#19C3FF'/>" +
                "<Ellipse Canvas.Left='68' Canvas.Top='69' Width='6' Height='6' Fill='#7CFF6B'/>" +
                "<Rectangle Canvas.Left='46' Canvas.Top='14' Width='8' Height='20' RadiusX='2' RadiusY='2' Fill='{StaticResource candle}'/>" +
                "<Path Fill='{StaticResource flame}' Data='M50,1 C59,9 59,16 50,19 C41,16 41,9 50,1 Z'/>"),

            ["💍"] = new Art(
                LinH("gold", "#FFF3A0", "#FFC400", "#B8770B") + Lin("gem", "#F4FDFF", "#6CC8FF", "#2E7DE0"),
                Shadow +
                "<Ellipse Canvas.Left='20' Canvas.Top='38' Width='60' Height='52' Stroke='{StaticResource gold}' StrokeThickness='10' Fill='Transparent'/>" +
                "<Path Stroke='#99FFFFFF' StrokeThickness='2.5' StrokeStartLineCap='Round' StrokeEndLineCap='Round' Data='M28,56 Q30,70 40,78'/>" +
                "<Polygon Points='34,30 43,16 57,16 66,30 50,48' Fill='{StaticResource gem}' Stroke='#2E7DE0' StrokeThickness='1'/>" +
                "<Path Stroke='#FFFFFF' StrokeThickness='1.6' Data='M34,30 L66,30 M43,16 L50,30 L57,16 M50,30 L50,48'/>" +
                "<Polygon Points='74,4 77,13 86,16 77,19 74,28 71,19 62,16 71,13' Fill='#FFF7B0'/>"),

            ["🎓"] = new Art(
                Lin("board", "#5A66FF", "#1B2399") + Lin("under", "#2F3BD8", "#141A78") + Lin("gold", "#FFE878", "#D49A00"),
                Shadow +
                "<Path Fill='{StaticResource under}' Data='M24,50 L24,70 Q50,88 76,70 L76,50 L50,62 Z'/>" +
                "<Polygon Points='50,18 95,38 50,58 5,38' Fill='{StaticResource board}' Stroke='#0F145E' StrokeThickness='1.5'/>" +
                "<Polygon Points='50,18 95,38 50,38' Fill='#33FFFFFF'/>" +
                "<Path Stroke='{StaticResource gold}' StrokeThickness='3' StrokeEndLineCap='Round' Fill='Transparent' Data='M50,38 L82,45 L82,68'/>" +
                "<Rectangle Canvas.Left='77' Canvas.Top='64' Width='10' Height='18' RadiusX='3' RadiusY='3' Fill='{StaticResource gold}'/>" +
                "<Ellipse Canvas.Left='45' Canvas.Top='33' Width='10' Height='10' Fill='{StaticResource gold}'/>"),

            ["🌴"] = new Art(
                Lin("leaf", "#8CF05A", "#1E9A33") + Lin("trunk", "#C98A4B", "#7A4A1E") + Lin("sand", "#FFEFB0", "#E2B04E"),
                "<Ellipse Canvas.Left='8' Canvas.Top='82' Width='84' Height='16' Fill='{StaticResource sand}'/>" +
                "<Path Stroke='{StaticResource trunk}' StrokeThickness='9' StrokeStartLineCap='Round' StrokeEndLineCap='Round' Fill='Transparent' Data='M46,90 Q56,62 47,34'/>" +
                "<Path Fill='{StaticResource leaf}' Data='M47,34 C35,16 14,14 3,28 C22,23 37,31 47,40 Z'/>" +
                "<Path Fill='{StaticResource leaf}' Data='M47,34 C49,14 70,4 92,10 C71,14 59,25 49,41 Z'/>" +
                "<Path Fill='{StaticResource leaf}' Data='M47,34 C62,24 84,28 96,44 C78,37 63,39 49,44 Z'/>" +
                "<Path Fill='{StaticResource leaf}' Data='M47,34 C31,31 14,41 9,58 C22,46 35,43 47,44 Z'/>" +
                "<Path Fill='{StaticResource leaf}' Data='M47,34 C41,18 45,6 56,0 C56,16 53,28 49,40 Z'/>" +
                "<Ellipse Canvas.Left='38' Canvas.Top='36' Width='11' Height='11' Fill='#7A4A1E'/>" +
                "<Ellipse Canvas.Left='49' Canvas.Top='38' Width='11' Height='11' Fill='#5E3612'/>"),

            ["🎉"] = new Art(
                Lin("cone", "#FFD25A", "#E65100") + Lin("cone2", "#FFB020", "#B33A00"),
                "<Path Stroke='#FF3C9B' StrokeThickness='3.5' StrokeStartLineCap='Round' Fill='Transparent' Data='M36,40 Q54,22 40,6'/>" +
                "<Path Stroke='#19C3FF' StrokeThickness='3.5' StrokeStartLineCap='Round' Fill='Transparent' Data='M42,50 Q70,42 74,20'/>" +
                "<Path Stroke='#FFD21F' StrokeThickness='3.5' StrokeStartLineCap='Round' Fill='Transparent' Data='M54,62 Q82,64 94,46'/>" +
                "<Path Fill='{StaticResource cone}' Data='M6,94 L30,36 L66,72 Z'/>" +
                "<Path Fill='{StaticResource cone2}' Data='M30,36 L66,72 L58,76 L24,48 Z' Opacity='0.55'/>" +
                "<Path Stroke='#FFFFFF' StrokeThickness='3' StrokeStartLineCap='Round' StrokeEndLineCap='Round' Opacity='0.55' Data='M14,76 L40,62 M20,62 L38,52'/>" +
                "<Ellipse Canvas.Left='62' Canvas.Top='10' Width='9' Height='9' Fill='#FF3C9B'/>" +
                "<Ellipse Canvas.Left='84' Canvas.Top='26' Width='9' Height='9' Fill='#7CFF6B'/>" +
                "<Ellipse Canvas.Left='18' Canvas.Top='14' Width='8' Height='8' Fill='#19C3FF'/>" +
                "<Rectangle Canvas.Left='74' Canvas.Top='60' Width='9' Height='5' Fill='#FFD21F' RenderTransformOrigin='0.5,0.5'><Rectangle.RenderTransform><RotateTransform Angle='35'/></Rectangle.RenderTransform></Rectangle>" +
                "<Rectangle Canvas.Left='50' Canvas.Top='20' Width='9' Height='5' Fill='#FF9A1F' RenderTransformOrigin='0.5,0.5'><Rectangle.RenderTransform><RotateTransform Angle='-30'/></Rectangle.RenderTransform></Rectangle>" +
                "<Polygon Points='86,6 88,12 94,14 88,16 86,22 84,16 78,14 84,12' Fill='#FFF7B0'/>"),

            ["🎈"] = new Art(
                Rad("bal", "#FF9FB0", "#E5173F", "#7E0B22"),
                "<Ellipse Canvas.Left='24' Canvas.Top='92' Width='52' Height='7' Fill='#44000000'/>" +
                "<Path Stroke='#C9D3EE' StrokeThickness='2' Fill='Transparent' Data='M50,80 Q38,88 52,92 Q62,95 50,99'/>" +
                "<Path Fill='{StaticResource bal}' Data='M50,4 C80,4 86,36 71,57 C65,65 57,69 50,71 C43,69 35,65 29,57 C14,36 20,4 50,4 Z'/>" +
                "<Polygon Points='50,71 43,80 57,80' Fill='#A8132B'/>" +
                "<Ellipse Canvas.Left='30' Canvas.Top='14' Width='13' Height='22' Fill='#99FFFFFF' RenderTransformOrigin='0.5,0.5'><Ellipse.RenderTransform><RotateTransform Angle='25'/></Ellipse.RenderTransform></Ellipse>"),

            ["🥳"] = new Art(
                Rad("face", "#FFF7B8", "#FFC21F", "#E58A00") + Lin("hat", "#FF6AB5", "#7B1FA2"),
                Shadow +
                "<Ellipse Canvas.Left='12' Canvas.Top='24' Width='76' Height='70' Fill='{StaticResource face}'/>" +
                "<Polygon Points='30,38 52,4 70,36' Fill='{StaticResource hat}'/>" +
                "<Path Stroke='#FFE066' StrokeThickness='3' Data='M36,30 L62,28 M41,20 L58,19'/>" +
                "<Ellipse Canvas.Left='46' Canvas.Top='-1' Width='13' Height='13' Fill='#FFD21F'/>" +
                "<Path Stroke='#5A3000' StrokeThickness='4' StrokeStartLineCap='Round' StrokeEndLineCap='Round' Fill='Transparent' Data='M30,56 Q36,48 42,56 M58,56 Q64,48 70,56'/>" +
                "<Path Fill='#7A2A00' Data='M32,68 Q50,92 68,68 Z'/>" +
                "<Path Fill='#FF6B81' Data='M40,78 Q50,88 60,78 Q50,74 40,78 Z'/>" +
                "<Ellipse Canvas.Left='22' Canvas.Top='64' Width='12' Height='8' Fill='#66FF5C7A'/>" +
                "<Ellipse Canvas.Left='66' Canvas.Top='64' Width='12' Height='8' Fill='#66FF5C7A'/>" +
                "<Ellipse Canvas.Left='20' Canvas.Top='34' Width='20' Height='11' Fill='#55FFFFFF' RenderTransformOrigin='0.5,0.5'><Ellipse.RenderTransform><RotateTransform Angle='-30'/></Ellipse.RenderTransform></Ellipse>"),

            ["🍾"] = new Art(
                LinH("glass", "#3FB550", "#176B2A", "#0B3A16") + Lin("label", "#FFF2B0", "#E0A800"),
                Shadow +
                "<Canvas Width='100' Height='100' RenderTransformOrigin='0.5,0.5'><Canvas.RenderTransform><RotateTransform Angle='18'/></Canvas.RenderTransform>" +
                "<Rectangle Canvas.Left='43' Canvas.Top='12' Width='14' Height='34' RadiusX='3' RadiusY='3' Fill='{StaticResource glass}'/>" +
                "<Rectangle Canvas.Left='34' Canvas.Top='36' Width='32' Height='56' RadiusX='9' RadiusY='9' Fill='{StaticResource glass}'/>" +
                "<Rectangle Canvas.Left='42' Canvas.Top='4' Width='16' Height='11' RadiusX='3' RadiusY='3' Fill='#E8C48A'/>" +
                "<Rectangle Canvas.Left='34' Canvas.Top='56' Width='32' Height='24' Fill='{StaticResource label}'/>" +
                "<Ellipse Canvas.Left='44' Canvas.Top='62' Width='12' Height='12' Fill='#B8770B'/>" +
                "<Rectangle Canvas.Left='38' Canvas.Top='40' Width='5' Height='48' RadiusX='2.5' RadiusY='2.5' Fill='#55FFFFFF'/></Canvas>" +
                "<Ellipse Canvas.Left='72' Canvas.Top='8' Width='8' Height='8' Fill='#FFF7B0'/>" +
                "<Ellipse Canvas.Left='84' Canvas.Top='22' Width='6' Height='6' Fill='#FFFFFF'/>" +
                "<Ellipse Canvas.Left='20' Canvas.Top='14' Width='6' Height='6' Fill='#FFD21F'/>"),

            ["🎁"] = new Art(
                Lin("box", "#FF6B6B", "#B71C1C") + Lin("lid", "#FF8A8A", "#D32F2F") + LinH("rib", "#FFE98A", "#E0A800", "#FFE98A"),
                Shadow +
                "<Rectangle Canvas.Left='14' Canvas.Top='46' Width='72' Height='44' RadiusX='4' RadiusY='4' Fill='{StaticResource box}'/>" +
                "<Rectangle Canvas.Left='19' Canvas.Top='50' Width='7' Height='36' RadiusX='3.5' RadiusY='3.5' Fill='#44FFFFFF'/>" +
                "<Rectangle Canvas.Left='8' Canvas.Top='32' Width='84' Height='19' RadiusX='4' RadiusY='4' Fill='{StaticResource lid}'/>" +
                "<Rectangle Canvas.Left='43' Canvas.Top='32' Width='14' Height='58' Fill='{StaticResource rib}'/>" +
                "<Path Fill='{StaticResource rib}' Stroke='#B8770B' StrokeThickness='1' Data='M50,32 C28,6 6,22 28,32 Z'/>" +
                "<Path Fill='{StaticResource rib}' Stroke='#B8770B' StrokeThickness='1' Data='M50,32 C72,6 94,22 72,32 Z'/>" +
                "<Ellipse Canvas.Left='43' Canvas.Top='25' Width='14' Height='14' Fill='{StaticResource rib}' Stroke='#B8770B' StrokeThickness='1'/>"),

            ["🏆"] = new Art(
                LinH("cup", "#B8770B", "#FFE98A", "#FFC400", "#B8770B") + Lin("wood", "#B97A3F", "#4E2E12") + Lin("gold", "#FFE066", "#D49A00"),
                Shadow +
                "<Path Stroke='{StaticResource gold}' StrokeThickness='6' Fill='Transparent' StrokeStartLineCap='Round' StrokeEndLineCap='Round' Data='M27,18 Q4,18 10,38 Q14,48 30,48 M73,18 Q96,18 90,38 Q86,48 70,48'/>" +
                "<Path Fill='{StaticResource cup}' Data='M24,8 L76,8 L73,42 Q70,64 50,66 Q30,64 27,42 Z'/>" +
                "<Rectangle Canvas.Left='43' Canvas.Top='64' Width='14' Height='14' Fill='{StaticResource gold}'/>" +
                "<Rectangle Canvas.Left='26' Canvas.Top='76' Width='48' Height='14' RadiusX='3' RadiusY='3' Fill='{StaticResource wood}'/>" +
                "<Rectangle Canvas.Left='36' Canvas.Top='80' Width='28' Height='6' RadiusX='2' RadiusY='2' Fill='{StaticResource gold}'/>" +
                "<Path Fill='#66FFFFFF' Data='M32,12 L39,12 L40,44 Q34,42 33,36 Z'/>" +
                "<Polygon Points='50,18 53,27 62,27 55,33 58,42 50,36 42,42 45,33 38,27 47,27' Fill='#FFF7D0'/>"),

            ["⭐"] = new Art(
                Rad("star", "#FFFBC0", "#FFC400", "#E65100"),
                Shadow +
                "<Polygon Points='50,4 62,35 95,37 69,58 78,90 50,72 22,90 31,58 5,37 38,35' Fill='{StaticResource star}' Stroke='#D98200' StrokeThickness='2' StrokeLineJoin='Round'/>" +
                "<Polygon Points='50,4 62,35 95,37 69,58 78,90 50,72' Fill='#22A04000'/>" +
                "<Ellipse Canvas.Left='34' Canvas.Top='26' Width='18' Height='10' Fill='#77FFFFFF' RenderTransformOrigin='0.5,0.5'><Ellipse.RenderTransform><RotateTransform Angle='-35'/></Ellipse.RenderTransform></Ellipse>"),

            ["❤"] = new Art(
                Rad("heart", "#FF9DAD", "#E5173F", "#7E0B22"),
                Shadow +
                "<Path Fill='{StaticResource heart}' Data='M50,90 C8,60 2,32 22,18 C36,9 48,18 50,28 C52,18 64,9 78,18 C98,32 92,60 50,90 Z'/>" +
                "<Ellipse Canvas.Left='20' Canvas.Top='22' Width='18' Height='11' Fill='#88FFFFFF' RenderTransformOrigin='0.5,0.5'><Ellipse.RenderTransform><RotateTransform Angle='-35'/></Ellipse.RenderTransform></Ellipse>"),

            ["👶"] = new Art(
                Rad("skin", "#FFE9D2", "#F5B98C", "#D98350"),
                Shadow +
                "<Ellipse Canvas.Left='6' Canvas.Top='46' Width='14' Height='18' Fill='#EBA77A'/>" +
                "<Ellipse Canvas.Left='80' Canvas.Top='46' Width='14' Height='18' Fill='#EBA77A'/>" +
                "<Ellipse Canvas.Left='13' Canvas.Top='18' Width='74' Height='74' Fill='{StaticResource skin}'/>" +
                "<Path Stroke='#8A5226' StrokeThickness='4' StrokeStartLineCap='Round' StrokeEndLineCap='Round' Fill='Transparent' Data='M44,22 Q40,8 52,6 Q62,6 56,16'/>" +
                "<Ellipse Canvas.Left='32' Canvas.Top='52' Width='9' Height='12' Fill='#3A2210'/>" +
                "<Ellipse Canvas.Left='59' Canvas.Top='52' Width='9' Height='12' Fill='#3A2210'/>" +
                "<Ellipse Canvas.Left='35' Canvas.Top='54' Width='3' Height='4' Fill='#FFFFFF'/>" +
                "<Ellipse Canvas.Left='62' Canvas.Top='54' Width='3' Height='4' Fill='#FFFFFF'/>" +
                "<Path Stroke='#9A3B1E' StrokeThickness='3.5' StrokeStartLineCap='Round' StrokeEndLineCap='Round' Fill='Transparent' Data='M40,74 Q50,84 60,74'/>" +
                "<Ellipse Canvas.Left='22' Canvas.Top='66' Width='13' Height='9' Fill='#66FF6B81'/>" +
                "<Ellipse Canvas.Left='65' Canvas.Top='66' Width='13' Height='9' Fill='#66FF6B81'/>" +
                "<Ellipse Canvas.Left='24' Canvas.Top='28' Width='18' Height='10' Fill='#66FFFFFF' RenderTransformOrigin='0.5,0.5'><Ellipse.RenderTransform><RotateTransform Angle='-30'/></Ellipse.RenderTransform></Ellipse>"),

            ["🎸"] = new Art(
                Rad("body", "#FFC27A", "#E8590C", "#7A2300") + LinH("neck", "#8A5A2B", "#4A2C12"),
                Shadow +
                "<Canvas Width='100' Height='100' RenderTransformOrigin='0.5,0.5'><Canvas.RenderTransform><RotateTransform Angle='38'/></Canvas.RenderTransform>" +
                "<Rectangle Canvas.Left='45' Canvas.Top='4' Width='10' Height='52' Fill='{StaticResource neck}'/>" +
                "<Rectangle Canvas.Left='41' Canvas.Top='-2' Width='18' Height='12' RadiusX='3' RadiusY='3' Fill='#3A2010'/>" +
                "<Ellipse Canvas.Left='26' Canvas.Top='36' Width='48' Height='36' Fill='{StaticResource body}'/>" +
                "<Ellipse Canvas.Left='16' Canvas.Top='54' Width='68' Height='46' Fill='{StaticResource body}'/>" +
                "<Ellipse Canvas.Left='38' Canvas.Top='56' Width='24' Height='24' Fill='#2B1200' Stroke='#F5C26B' StrokeThickness='2'/>" +
                "<Rectangle Canvas.Left='36' Canvas.Top='84' Width='28' Height='5' RadiusX='2' RadiusY='2' Fill='#2B1200'/>" +
                "<Path Stroke='#F2F2F2' StrokeThickness='0.9' Data='M47.5,6 L47.5,84 M50,6 L50,84 M52.5,6 L52.5,84'/>" +
                "<Ellipse Canvas.Left='24' Canvas.Top='60' Width='14' Height='9' Fill='#66FFFFFF' RenderTransformOrigin='0.5,0.5'><Ellipse.RenderTransform><RotateTransform Angle='-40'/></Ellipse.RenderTransform></Ellipse></Canvas>"),
        };
    }

    /// <summary>
    /// Lets XAML bind a string property straight to drawn art, so a template can show the icon
    /// without calling Create in code.
    /// </summary>
    public sealed class IconArtConverter : IValueConverter
    {
        /// <summary>
        /// No size is passed, so a resulting Viewbox takes its size from layout and an unknown
        /// emoji falls back to 18-point text. A value that is not a string becomes null, and Create
        /// then returns null, so nothing is shown.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) => CelebrationArt.Create(value as string);
        /// <summary>
        /// Converting back is not supported: a two-way binding through this converter throws when
        /// it tries to write a value back.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) => throw new System.NotSupportedException();
    }
}
