/*
 * Stands in for the Windows message box with the same button sets and results, drawn in the
 * FactsUi dialog style. Every overload funnels into the six-argument Show. The shorter ones fill
 * in no owner, an OK button and no image, and the five-argument one picks the Enter button. The
 * full version builds the window, places it over an owner, adds one button per answer, and blocks
 * until the box closes. image only chooses the heading colour; no icon is drawn.
 */
using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>
/// The program's message box, in the brand dress of its other dialogs (FactsUi), with the
/// answers of the Windows one.
/// </summary>
public static class BrandBox
{
    public static MessageBoxResult Show(string text, string caption)
        => Show(null, text, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        => Show(null, text, caption, button, image);

    public static MessageBoxResult Show(Window owner, string text, string caption)
        => Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxImage image)
        => Show(owner, text, caption, MessageBoxButton.OK, image);

    /// <summary>
    /// Yes is the Enter answer for YesNo and YesNoCancel; for OK and OKCancel it is OK.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage image)
        => Show(owner, text, caption, button, image, button switch
        {
            MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel => MessageBoxResult.Yes,
            _ => MessageBoxResult.OK,
        });

    /// <summary>
    /// Shows the box and waits for an answer. def is the button Enter presses; Escape answers
    /// Cancel, or No, or OK, whichever the box has first. With no owner it sits over the active window.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button,
        MessageBoxImage image, MessageBoxResult def)
    {
        var w = new Window();
        var panel = FactsUi.MakeWindow(w, 440);
        w.Title = caption;
        // With no owner given, the application's active window is used. If there is none, or no
        // application, owner stays null.
        owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        // An owner that has not loaded yet is not used, and the box centres on the screen instead.
        if (owner != null && owner.IsLoaded) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var stack = new StackPanel();
        // Warnings and errors get the warning red heading, everything else the brand gold.
        bool warn = image is MessageBoxImage.Warning or MessageBoxImage.Error;
        stack.Children.Add(new TextBlock
        {
            Text = caption, FontSize = 20, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Foreground = FactsUi.Hex(warn ? "#FF5257" : "#FFD21F"),
        });
        stack.Children.Add(new TextBlock
        {
            Text = text, FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        });

        // Any other button value falls back to a single OK.
        var answers = button switch
        {
            MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
            _ => new[] { MessageBoxResult.OK },
        };
        // For example, YesNoCancel gives Cancel, YesNo gives No, and OK gives OK.
        var escape = answers.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
            : answers.Contains(MessageBoxResult.No) ? MessageBoxResult.No : MessageBoxResult.OK;
        // Starting with the escape answer means closing the box by its title bar returns that same
        // answer.
        var result = escape;
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0) };
        Button? focus = null;
        foreach (var a in answers)
        {
            // If def is not among the answers, for example Yes with OKCancel, no button is green
            // or default and nothing takes focus.
            bool main = a == def;
            // The label is the enum name, so the buttons read "OK", "Yes", "No" or "Cancel".
            var b = FactsUi.Pill(a.ToString(), main ? "#1FBF5B" : "#1D3FE0", main ? "#04210F" : "#FFFFFF", 100);
            b.IsDefault = main;
            b.IsCancel = a == escape;
            // Each loop pass captures its own a, so every button returns its own answer.
            b.Click += (_, _) => { result = a; w.Close(); };
            if (main) focus = b;
            row.Children.Add(b);
        }
        stack.Children.Add(row);
        panel.Child = stack;
        // Focus is set once the window has loaded, so keyboard input starts on the Enter button.
        w.Loaded += (_, _) => focus?.Focus();
        // Blocks until the box closes; result then holds the clicked answer or the escape answer.
        w.ShowDialog();
        return result;
    }
}
