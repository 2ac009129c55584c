using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace Headliner.Host;

/// <summary>
/// Add a performer by name, with pickers for optional celebration/theme fields.
/// </summary>
public sealed class AddPerformerDialog : Window
{
    /// <summary>
    /// Stays empty until the dialog sets it, so reading it before then gives an empty string, never
    /// null.
    /// </summary>
    public string Result { get; private set; } = "";
    public bool IsRoundStart { get; private set; }
    public bool IsInactive { get; private set; }
    public string? Celebration { get; private set; }
    public bool AnnounceCelebration { get; private set; }
    /// <summary>Where they stand when added; null = at the end.</summary>
    public int? Position { get; private set; }

    private readonly TextBox _name;
    private readonly ListBox _list;
    private readonly Popup _pop;
    private List<string> _names;
    private readonly Func<string, List<string>> _suggest;

    /// <summary>
    /// Bold, right-aligned caption with a 10-unit gap on its right, vertically centred so it lines
    /// up with the field beside it.
    /// </summary>
    internal static TextBlock FieldLabel(string t)
    {
        return new TextBlock
        {
            Text = t,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
    }
}
