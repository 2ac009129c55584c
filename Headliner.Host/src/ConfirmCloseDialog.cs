/*
 * Builds a borderless, rounded confirmation window in code and returns the choice through
 * DialogResult: true for Yes, false for No, Enter or Escape. The pill buttons get their shape from
 * a XAML style string parsed at run time, and the window can be dragged from anywhere on its card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Effects;

namespace Headliner.Host;

/// <summary>Headliner's own yes-or-no box: blue and yellow, never the Win10 dialog. "No" is the default (Enter) and Escape, "Yes, close" is explicit.</summary>
public sealed class ConfirmCloseDialog : Window
{
    /// <summary>
    /// The template replaces the default button look with a rounded border bound to the button's
    /// own Background, BorderBrush, BorderThickness and Padding, so the colors from each Pill call
    /// show through. Hover and press only dim the opacity, and keyboard focus turns the border
    /// white so the focused button stands out.
    /// </summary>
    private const string PillStyle = @"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
  <Setter Property='Template'><Setter.Value>
    <ControlTemplate TargetType='Button'>
      <Border x:Name='B' CornerRadius='18' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.86'/></Trigger>
        <Trigger Property='IsPressed' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.7'/></Trigger>
        <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='B' Property='BorderBrush' Value='#FFFFFF'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate>
  </Setter.Value></Setter>
</Style>";

    /// <summary>
    /// BrushConverter accepts any color text it understands, such as "#1FBF5B"; text it does not
    /// recognise makes it throw.
    /// </summary>
    private static System.Windows.Media.Brush Hex(string c) => (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(c)!;

    /// <summary>
    /// With no border, the thickness is 0 and the brush is transparent; otherwise the border is 2
    /// pixels wide. Neither call in this class passes one.
    /// </summary>
    private Button Pill(string text, string bg, string fg, string? border = null)
    {
        var b = new Button
        {
            Content = text, Background = Hex(bg), Foreground = Hex(fg), FontSize = 16, FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand, MinWidth = 120, BorderThickness = new Thickness(border == null ? 0 : 2),
            BorderBrush = border == null ? System.Windows.Media.Brushes.Transparent : Hex(border!), Padding = new Thickness(20, 8, 20, 8), Margin = new Thickness(6, 0, 6, 0),
        };
        // The string is parsed again for each button, so each gets its own Style instance.
        b.Style = (Style)XamlReader.Parse(PillStyle);
        return b;
    }

    public ConfirmCloseDialog(string title, string detail)
    {
        Title = "Headliner Karaoke";
        WindowStyle = WindowStyle.None;
        // WPF allows transparency only on a window with WindowStyle None, and with the transparent
        // background the rounded corners and drop shadow show over whatever is behind.
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        // The size follows the card: 400 wide plus a 20-pixel margin on each side gives 440.
        SizeToContent = SizeToContent.WidthAndHeight;
        // CenterOwner takes effect only when the caller sets Owner before showing the box.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");

        var card = new Border
        {
            Width = 400, CornerRadius = new CornerRadius(26), Margin = new Thickness(20), BorderThickness = new Thickness(2), BorderBrush = Hex("#2F6BFF"),
            Padding = new Thickness(24, 20, 24, 20),
            Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(20, 31, 107), System.Windows.Media.Color.FromRgb(5, 11, 46), 90),
            Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Opacity = .6, Color = System.Windows.Media.Colors.Black },
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Hex("#FFD21F"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = detail, FontSize = 14, Foreground = Hex("#C7D0F5"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var yes = Pill("Yes, close", "#1FBF5B", "#04210F");
        var no = Pill("No", "#1D3FE0", "#FFFFFF");
        no.IsDefault = true;            // Enter = No;  Yes is explicit either way
        no.IsCancel = true;              // Escape = No
        // Setting DialogResult on a window opened with ShowDialog closes it and hands the value
        // back to the caller.
        yes.Click += (_, _) => { DialogResult = true; };
        no.Click += (_, _) => { DialogResult = false; };

        row.Children.Add(yes); row.Children.Add(no);
        stack.Children.Add(row);
        card.Child = stack;
        Content = card;

        // Focus starts on No, so a stray keypress lands on the safe choice; in the drag handler
        // below, the catch absorbs DragMove's exception when the button is no longer down.
        Loaded += (_, _) => { no.Focus(); };
        // The title bar is hidden by this, so the box must be draggable from its own card.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
    }
}
