using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;

namespace Headliner.Host;

/// <summary>Shared pieces of the brand-dressed dialogs: the borderless navy panel,
/// the gradient "i" badge and the pill buttons.</summary>
internal static class FactsUi
{
    // A pill with the brand's hover/press states, shared by the inner buttons below.
    private const string PillStyle =
        "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
        "<Setter Property='Template'><Setter.Value>" +
        "<ControlTemplate TargetType='Button'>" +
        "<Border x:Name='B' CornerRadius='18' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}'>" +
        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
        "<ControlTemplate.Triggers>" +
        "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.86'/></Trigger>" +
        "<Trigger Property='IsPressed' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.7'/></Trigger>" +
        "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='B' Property='BorderBrush' Value='#FFFFFF'/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";

    /// <summary>
    /// The toggle's look is fixed here: navy off, green on, with no template bindings.
    /// </summary>
    public const string ToggleStyle =
        "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>" +
        "<Setter Property='Template'><Setter.Value>" +
        "<ControlTemplate TargetType='ToggleButton'>" +
        "<Border x:Name='B' CornerRadius='16' Background='#1B2A8C' BorderBrush='#4A66F0' BorderThickness='1.5' Padding='14,5,14,5'>" +
        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
        "<ControlTemplate.Triggers>" +
        "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.88'/></Trigger>" +
        "<Trigger Property='IsChecked' Value='True'><Setter TargetName='B' Property='Background' Value='#1FBF5B'/><Setter TargetName='B' Property='BorderBrush' Value='#7DF0A8'/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";

    /// <summary>
    /// Both helpers throw on text the converters cannot parse, so callers must pass valid colour
    /// strings.
    /// </summary>
    public static Brush Hex(string c) => (Brush)new BrushConverter().ConvertFromString(c);
    public static Color Col(string c) => (Color)ColorConverter.ConvertFromString(c);

    /// <summary>The "i" round that brands every dialog.</summary>
    public static Border Badge(double size)
    {
        // A corner radius of half the size turns the square border into a circle.
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            BorderThickness = new Thickness(2), BorderBrush = Hex("#9CC4FF"),
            Background = new LinearGradientBrush(Col("#4D86FF"), Col("#1D3FE0"), 90),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 10, ShadowDepth = 0, Opacity = 0.7, Color = Col("#2F6BFF") },
            Child = new TextBlock
            {
                Text = "i", FontFamily = new FontFamily("Georgia"), FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.Bold, FontSize = size * 0.62, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0),
            },
        };
    }

    public static Button Pill(string text, string bg, string fg, double minWidth = 110)
    {
        return new Button
        {
            Content = text, Background = Hex(bg), Foreground = Hex(fg), FontSize = 15,
            FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand,
            MinWidth = minWidth, BorderThickness = new Thickness(0),
            Padding = new Thickness(18, 7, 18, 7), Margin = new Thickness(5, 0, 5, 0),
            Style = (Style)XamlReader.Parse(PillStyle),
        };
    }

    /// <summary>The borderless navy shell (draggable, no chrome); callers set
    /// Content to their own stack and any DialogResult buttons.</summary>
    public static Border MakeWindow(Window w, double width)
    {
        w.Title = "Headliner Karaoke";
        w.WindowStyle = WindowStyle.None;
        // A transparent window needs WindowStyle.None, and it must be set before the window is
        // shown.
        w.AllowsTransparency = true;
        w.Background = Brushes.Transparent;
        w.ResizeMode = ResizeMode.NoResize;
        w.SizeToContent = SizeToContent.WidthAndHeight;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.ShowInTaskbar = false;
        w.FontFamily = new FontFamily("Segoe UI");
        // The 20 px margin leaves room inside the transparent window for the drop shadow.
        var panel = new Border
        {
            Width = width,
            CornerRadius = new CornerRadius(26),
            Margin = new Thickness(20),
            BorderThickness = new Thickness(2), BorderBrush = Hex("#2F6BFF"),
            Padding = new Thickness(24, 20, 24, 20),
            Background = new LinearGradientBrush(
                Color.FromRgb(20, 31, 107), Color.FromRgb(5, 11, 46), 90),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 22, ShadowDepth = 4, Opacity = 0.6, Color = Colors.Black },
        };
        w.Content = panel;
        // A press anywhere on the window drags it; clicks on a CheckBox are left alone so they can
        // toggle.
        w.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed
                && e.OriginalSource is not CheckBox)
                try { w.DragMove(); } catch { }
        };
        return panel;
    }
}
