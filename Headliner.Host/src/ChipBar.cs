/*
 * A wrap panel of toggle-button chips that acts as a single-choice picker. Each chip gets a
 * 1-based index when it is added; a click sets SelectedIndex, whose setter rechecks every chip so
 * only the selected one stays checked and then raises SelectionChanged. Index 0 means nothing is
 * selected, and with allowNone a second click on the selected chip clears the selection.
 * SelectedText reads the chip's original text back from its Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace Headliner.Host;

/// <summary>
/// A row of single-pick option chips, one per celebration/theme.
/// </summary>
internal sealed class ChipBar : WrapPanel
{
    /// <summary>
    /// Parsed afresh for each chip by XamlReader; the IsChecked trigger gives the selected look.
    /// </summary>
    private const string ChipStyle =
        "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ToggleButton'>\n" +
        "  <Setter Property='Template'><Setter.Value>\n" +
        "    <ControlTemplate TargetType='ToggleButton'>\n" +
        "      <Border x:Name='B' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='17' Background='#1A2570' BorderBrush='#2A3A9A' BorderThickness='2' Padding='{TemplateBinding Padding}'>\n" +
        "        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>\n" +
        "      </Border>\n" +
        "      <ControlTemplate.Triggers>\n" +
        "        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#16206A'/></Trigger>\n" +
        "        <Trigger Property='IsChecked' Value='True'><Setter TargetName='B' Property='Background' Value='#1D3FE0'/><Setter TargetName='B' Property='BorderBrush' Value='#19C3FF'/></Trigger>\n" +
        "      </ControlTemplate.Triggers>\n" +
        "    </ControlTemplate>\n" +
        "  </Setter.Value></Setter>\n" +
        "</Style>";

    private readonly bool _allowNone;
    /// <summary>
    /// 1-based index of the checked chip, with 0 meaning none; it is not range-checked when set.
    /// </summary>
    private int _sel;

    public ChipBar(bool allowNone) => _allowNone = allowNone;

    public event EventHandler? SelectionChanged;

    /// <summary>
    /// Text that starts with an emoji segment becomes the emoji art plus any remaining words; other
    /// text is shown as is. compact enlarges the emoji and font and narrows the padding.
    /// </summary>
    public void AddChip(string text, bool compact = false)
    {
        object content = text;
        var segs = CelebrationArt.Split(text);
        if (segs.Count > 0 && segs[0].IsEmoji)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(CelebrationArt.Create(segs[0].Text, compact ? 26 : 22));
            var words = string.Concat(segs.Skip(1).Select(x => x.Text)).Trim();
            if (words.Length > 0)
                panel.Children.Add(new TextBlock { Text = words, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White });
            content = panel;
        }
        var chip = new ToggleButton
        {
            Tag = text,
            Content = content,
            FontSize = compact ? 18 : 15,
            Foreground = Brushes.White,
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            Padding = compact ? new Thickness(8, 2, 8, 2) : new Thickness(14, 5, 14, 5),
            Margin = new Thickness(0, 0, 8, 8),
            Style = (Style)XamlReader.Parse(ChipStyle),
        };
        if (compact) chip.FontFamily = new FontFamily("Segoe UI Emoji");
        // The index is fixed at Count+1 when the chip is added, so chips must only be appended;
        // removing one would shift Children but not the captured indexes.
        int idx = Children.Count + 1;
        // Without allowNone a repeat click keeps the chip selected, and the setter re-checks it
        // after the ToggleButton has toggled itself off.
        chip.Click += (_, _) => SelectedIndex = (_sel == idx && _allowNone) ? 0 : idx;
        Children.Add(chip);
    }

    public int SelectedIndex
    {
        get => _sel;
        set
        {
            // SelectionChanged is raised even when the value is unchanged, and an index outside
            // 1..Count leaves every chip unchecked.
            _sel = value;
            for (int i = 0; i < Children.Count; i++)
                ((ToggleButton)Children[i]).IsChecked = i + 1 == _sel;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns an empty string when nothing is selected or the index is out of range.
    /// </summary>
    public string SelectedText => _sel >= 1 && _sel <= Children.Count ? (string)((ToggleButton)Children[_sel - 1]).Tag : "";
}
