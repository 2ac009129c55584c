using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Headliner.Host;

/// <summary>One colour scheme. Hex values like "#050B2E".</summary>
public sealed record ThemeDef(
    string Id,
    string Name,
    string Bg,       // page background
    string Side,     // sidebar
    string Panel,    // card surface
    string Line,     // borders
    string Text,     // normal text
    string Muted,    // de-emphasised text
    string Primary,  // primary accent
    string Accent2,  // second accent (gradient end, badges)
    string Accent3,  // third accent
    string Good,     // positive (on-air / success)
    string Gold,     // gold / highlight
    string OnPrimary, // text dropped onto the primary accent
    string Warn,     // risky / destructive
    string? Sel = null,   // selection colour
    string? Input = null  // input background (specific per theme)
);

/// <summary>
/// Picks the colour scheme and re-colours the whole app by overriding the shared
/// theme brushes in the application resources.
/// Overriding a resource re-renders every element that uses it.
/// </summary>
public static class ThemeManager
{
    // Input defaults to a midpoint between Bg and Side when unset.
    public static readonly ThemeDef[] All =
    {
        new("headliner",  "Headliner (Stage navy)", "#050B2E", "#02061A", "#0E1750", "#2A3A9A",
            "#F5F7FF", "#8691C8", "#1FBF5B", "#19C3FF", "#C83CFF", "#1FBF5B", "#FFD21F", "#04210F", "#FF5257", Sel: "#1D3FE0", Input: "#000000"),
    };

    /// <summary>
    /// The id of the last applied scheme; an unknown id falls back to the first scheme.
    /// </summary>
    public static string Current { get; private set; } = "headliner";

    private static string FilePath => System.IO.Path.Combine(HostSettings.DataFolder, "theme.txt");

    public static Color ColorOf(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>Linear blend of two colours (t=0 → a, t=1 → b). Used to derive
    /// the row/hover/selection/header/input shades for a theme.</summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R * (1 - t) + b.R * t),
        (byte)Math.Round(a.G * (1 - t) + b.G * t),
        (byte)Math.Round(a.B * (1 - t) + b.B * t));

    /// <summary>
    /// Each Apply creates new brushes rather than changing existing ones, so DynamicResource users
    /// pick up the swap.
    /// </summary>
    private static SolidColorBrush Solid(Color c) => new(c);

    /// <summary>Applies the default theme (called once at startup, before any UI).</summary>
    public static void ApplyDefault() => Apply("headliner", save: false);

    public static void Apply(string id, bool save = true)
    {
        // Unknown or null ids fall back to the first scheme, so the array must never be empty.
        var d = All.FirstOrDefault(x => x.Id == id) ?? All[0];
        Current = d.Id;
        // Needs a running Application; writes go to the application-level dictionary.
        var r = Application.Current.Resources;
        var bg = ColorOf(d.Bg);
        var side = ColorOf(d.Side);
        var panel = ColorOf(d.Panel);
        var line = ColorOf(d.Line);
        var primary = ColorOf(d.Primary);
        var accent2 = ColorOf(d.Accent2);

        r["BgBrush"] = Solid(bg);
        r["SideBrush"] = Solid(side);
        r["PanelBrush"] = Solid(panel);
        r["LineBrush"] = Solid(line);
        r["TextBrush"] = Solid(ColorOf(d.Text));
        r["MutedBrush"] = Solid(ColorOf(d.Muted));
        r["PrimaryBrush"] = Solid(primary);
        r["Accent2Brush"] = Solid(accent2);
        r["Accent3Brush"] = Solid(ColorOf(d.Accent3));
        r["GoodBrush"] = Solid(ColorOf(d.Good));
        r["GoldBrush"] = Solid(ColorOf(d.Gold));
        r["OnPrimaryBrush"] = Solid(ColorOf(d.OnPrimary));
        r["WarnBrush"] = Solid(ColorOf(d.Warn));

        // Derived shades so row/hover/sel/header/input aren't stuck on the
        // previously-loaded theme's literals.
        r["RowBrush"] = Solid(Mix(panel, line, 0.55));
        // Shades blend from the panel towards the line colour; for example, with a panel R of 0x0E
        // (14) and a line R of 0x2A (42), 0.35 gives 14·0.65 + 42·0.35 = 23.8, rounded to 24.
        r["HoverBrush"] = Solid(Mix(panel, line, 0.35));
        // If a theme gives no selection colour, it is taken as the panel colour moved 20% towards
        // the primary accent.
        r["SelBrush"] = Solid(d.Sel != null ? ColorOf(d.Sel) : Mix(panel, primary, 0.2));
        // If a theme gives no input colour, it uses the midpoint of the page and sidebar colours.
        r["InputBrush"] = Solid(d.Input != null ? ColorOf(d.Input) : Mix(bg, side, 0.5));
        r["HeaderBrush"] = new LinearGradientBrush(Mix(panel, primary, 0.18), panel, 0);
        r["AccentGradientBrush"] = new LinearGradientBrush(primary, accent2, 0);

        if (save)
        {
            // The data folder is created first so the write does not fail on first run; any write
            // error is ignored and the theme still applies.
            try { System.IO.Directory.CreateDirectory(HostSettings.DataFolder); System.IO.File.WriteAllText(FilePath, d.Id); }
            catch { }
        }
    }
}
