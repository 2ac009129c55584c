/*
 * Builds a scrolling help window entirely in code: the constructor sets up the window, docks a
 * Close button at the bottom and fills a StackPanel with the guide by calling H1, H2, Para,
 * Bullet, Numbered and Diagram in sequence. Each of those appends one child to _body, so the call
 * order in the constructor is the on-screen order. Numbered depends on that shared panel, because
 * it reads the last child appended to choose its number. Box and Arrow only build elements, and
 * Diagram positions them in a grid. The window relies on the application resources DialogWindow,
 * GoldBrush, LineBrush and Accent2Brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Headliner.Host;

public sealed class AutoRecordGuideWindow : Window
{
    /// <summary>
    /// The single content panel that every section helper appends to; the side margins keep the
    /// text away from the scroll bar and the window edge.
    /// </summary>
    private readonly StackPanel _body = new StackPanel
    { Margin = new Thickness(26, 18, 26, 18) };
    /// <summary>
    /// The number given to the most recent numbered item; Numbered recomputes it from the panel each time.
    /// </summary>
    private int _n;

    public AutoRecordGuideWindow()
    {
        Title = "AutoRecord: how to connect it";
        Width = 820; Height = 780;
        // FindResource throws if the key is not in the application resources, and the cast fails
        // if the resource is not a Style, so the window cannot open without a DialogWindow style
        // defined.
        Style = (Style)Application.Current.FindResource("DialogWindow");
        // CenterOwner only has an owner to center on if the caller sets Owner before showing the
        // window.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var dock = new DockPanel();
        var close = new Button { Content = "Close", Padding = new Thickness(30, 7, 30, 7),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 26, 14) };
        close.Click += (_, _) => Close();
        // The button is docked and added before the ScrollViewer because a DockPanel lets its last
        // child fill the remaining space; with the order reversed, the button would take that
        // space instead of the guide.
        DockPanel.SetDock(close, Dock.Bottom);
        dock.Children.Add(close);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _body });
        Content = dock;

        // From here on, each call adds the next block of the guide below the previous one.
        H1("Recording your singers with AutoRecord");
        Para("AutoRecord saves each performance as its own file. What ends up in the file is whatever arrives at the computer's recording input. The trick is getting the finished sound, the same thing the audience hears, back into the computer.");

        H2("The big idea");
        Para("Your microphones plug into your mixer, not the computer. The mixer adds reverb, sets each singer's level, and blends in the karaoke music. The result is the Main Mix that goes to the speakers. To record it, send a copy of that Main Mix back into the computer.");
        // The diagram sits between two paragraphs, so it needs no Tag handling; a paragraph
        // follows it, not a numbered item.
        Diagram();
        Para("The computer sends the music out to the mixer, and the mixer sends the finished mix back in. It uses two different cables, so nothing loops.");

        H2("What you need");
        Bullet("A mixer that has either a USB connection (best) or a Record Out, Tape Out, or spare Aux or Bus output.");
        Bullet("Reverb or effects on the mixer itself: a built-in effects knob, or an effects send. Effects added after the mixer are not in the copy.");
        Bullet("A free USB port on the computer, and if your mixer has no USB, a cheap USB line-in adapter (an audio interface or \"USB audio capture\" dongle).");
        Bullet("Do not use the laptop's built-in microphone. It hears the room, not the mix.");

        H2("Way 1: a USB mixer (the easy way)");
        // This starts at 1 because the previous child is the H2 TextBlock, not a list Grid, so
        // Numbered finds no int Tag to continue from.
        Numbered("Connect the mixer to the computer with its USB cable. Windows adds it as a sound device that can play and record.");
        Numbered("Play the karaoke music from the computer into the mixer the way you do now. You can keep using your normal cable, or the mixer's USB playback.");
        Numbered("Make sure the mixer sends its Main Mix back over USB. Many mixers do this by default. On others there is a USB Send, USB Source or Record Source switch: set it to Main Mix, Main L/R or Stereo Mix.");
        Numbered("In AutoRecord Setup, pick the mixer in the Recording input list.");
        Numbered("Play music and sing into a mic. The Is the mix arriving? bar should move. If it moves, you are ready.");

        H2("Way 2: any mixer with a Record Out or Aux output");
        // Numbering restarts at 1 here even though Way 1 ended at 5, because the H2 just before it
        // breaks the chain.
        Numbered("On the mixer, find Record Out, Tape Out, or a spare Bus or Aux output. A Record Out is a copy of the Main Mix.");
        Numbered("Run a cable from it into the USB line-in adapter's input, and plug the adapter into the computer. Adapters with RCA inputs work with Tape Out. Adapters with 1/4-inch or XLR inputs work with the mixer's other outputs.");
        Numbered("In AutoRecord Setup, pick the adapter in the Recording input list. Check that the bar moves.");

        H2("Getting reverb and the levels into the recording");
        Bullet("Whatever you hear in the Main Mix is what gets recorded, as long as the copy is taken after the faders and effects. Record Out and the USB Main Mix are taken there. Channel inserts and Pre-fader outputs are not.");
        Bullet("Turn up the reverb on the mixer the way you would for the room. It will be in the recording the same amount.");
        Bullet("The recording follows your Main fader on most mixers only if it is taken after it. If the recording gets quieter when you lower the Main fader for a quiet room, use the Record Level control in AutoRecord Setup or the mixer's record level knob to compensate.");
        Bullet("Set Keep recording after the song ends to 3 to 5 seconds so a reverb tail is not cut off.");

        H2("Setting the levels");
        Numbered("In AutoRecord Setup, leave the level at 50% to begin with: it records the signal as it comes in.");
        Numbered("Sing a loud line and watch the bar. It should get most of the way across without hitting the end. If it hits the end, lower the mixer's record or USB send level.");
        Numbered("Record one test song and listen to the file in the recordings folder. Adjust, then it is set for the night.");

        H2("Things that go wrong");
        Bullet("The bar never moves: the wrong input is chosen, or the mixer is not sending a mix back. Re-check the USB Source switch or the cable into the adapter.");
        Bullet("A howl or echo: something is playing the recording input back out to the speakers. In Windows Sound settings, make sure Listen to this device is off for that input.");
        Bullet("Only the music is recorded, no voices: the copy is taken before the mic channels, or the mic channels are not assigned to the Main Mix. Check the channel's Main or L-R button.");
        Bullet("Only one side is recorded: set Channels to Stereo, and check the mixer sends stereo.");
        Bullet("MP3 files cannot be made on a few Windows editions. If so AutoRecord saves a WAV instead, so nothing is lost.");

        H2("A note on permission");
        Para("Recording licensed songs needs permission from the rights holders. AutoRecord asks you to confirm that before it turns on. Singers are often happy to be given their own recording. Whether you may give it to them depends on your licenses.");
    }

    /// <summary>
    /// Top heading; the only block that uses the GoldBrush resource, looked up on each call.
    /// </summary>
    private void H1(string s) => _body.Children.Add(new TextBlock
    { Text = s, FontSize = 22, FontWeight = FontWeights.Bold,
      Foreground = (Brush)Application.Current.FindResource("GoldBrush"),
      Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });

    /// <summary>
    /// The larger top margin of 16 keeps each section visually apart from the list or paragraph
    /// above it.
    /// </summary>
    private void H2(string s) => _body.Children.Add(new TextBlock
    { Text = s, FontSize = 16, FontWeight = FontWeights.Bold,
      Margin = new Thickness(0, 16, 0, 6) });

    private void Para(string s) => _body.Children.Add(new TextBlock
    { Text = s, FontSize = 14, TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 0, 0, 6), LineHeight = 20 });

    /// <summary>
    /// The bullet still carries Tag 0, so a Numbered call straight after a bullet computes 0 + 1
    /// and starts a fresh list.
    /// </summary>
    private void Bullet(string s) => Item("•", s, tag: 0);

    private void Numbered(string s)
    {
        var last = _body.Children.Count > 0
            ? _body.Children[_body.Children.Count - 1] as Grid : null;
        // Numbering continues only when the previous child is a list Grid with an int Tag. Three Numbered
        // calls in a row give 1, 2, 3. A heading, a paragraph or the diagram Grid (no Tag) before
        // a Numbered item restarts it at 1, and so does a bullet, since its Tag is 0 and 0 + 1 = 1.
        _n = last?.Tag is int old ? old + 1 : 1;
        // The number is written both as the visible mark, for example "3.", and as the Grid's Tag,
        // which the next Numbered call reads back.
        Item(_n + ".", s, tag: _n);
    }

    /// <summary>
    /// Lays out a marker and its text side by side: a fixed 26-pixel column for the mark and a star
    /// column for the text, so wrapped lines stay aligned under the text instead of flowing back
    /// under the marker.
    /// </summary>
    private void Item(string mark, string s, int tag = 0)
    {
        // The Tag is what makes a list Grid recognisable to Numbered; the diagram Grid has no Tag
        // and so never continues a list.
        var g = new Grid { Margin = new Thickness(8, 0, 0, 4), Tag = tag };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(new TextBlock
        { Text = mark, FontSize = 14, FontWeight = FontWeights.SemiBold });
        var tb = new TextBlock { Text = s, FontSize = 14, TextWrapping = TextWrapping.Wrap,
            LineHeight = 20 };
        // Only the text moves to column 1; the mark stays in the default column 0.
        Grid.SetColumn(tb, 1);
        g.Children.Add(tb);
        _body.Children.Add(g);
    }

    /// <summary>
    /// Returns a rounded, colored box for the diagram without adding it anywhere; the caller places
    /// it. The color string, such as "#1D3A8A", is parsed by BrushConverter, and a string it cannot
    /// parse throws.
    /// </summary>
    private Border Box(string title, string sub, string color)
    {
        var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        inner.Children.Add(new TextBlock { Text = sub, FontSize = 11,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85 });
        return new Border
        {
            Background = (Brush)new BrushConverter().ConvertFromString(color)!,
            BorderBrush = (Brush)Application.Current.FindResource("LineBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 8, 8, 8), Child = inner,
            Margin = new Thickness(2)
        };
    }

    /// <summary>
    /// Returns an arrow glyph centered in its cell; like Box, it is placed by Diagram, not added to
    /// the panel.
    /// </summary>
    private TextBlock Arrow(string s) => new TextBlock
    { Text = s, FontSize = 18, FontWeight = FontWeights.Bold,
      VerticalAlignment = VerticalAlignment.Center,
      HorizontalAlignment = HorizontalAlignment.Center,
      Foreground = (Brush)Application.Current.FindResource("Accent2Brush") };

    /// <summary>
    /// Lays out a three-row, five-column grid: row 0 holds the live path from microphones through
    /// the mixer to the speakers, row 2 holds the computer and the return copy, and row 1 holds
    /// only the downward arrow that joins the two paths.
    /// </summary>
    private void Diagram()
    {
        var g = new Grid { Margin = new Thickness(0, 8, 0, 10) };
        void Put(UIElement el, int row, int col)
        { Grid.SetRow(el, row); Grid.SetColumn(el, col); g.Children.Add(el); }
        // The star widths add up to 4.55, so the mixer column gets 1.2 / 4.55, about 26% of the
        // width, each box column about 22%, and each arrow column about 8%.
        foreach (double w in new[] { 1.0, 0.35, 1.2, 0.35, 1.0 })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition());

        Put(Box("Microphones", "the singers", "#1D3A8A"), 0, 0);
        Put(Arrow("→"), 0, 1);
        Put(Box("MIXER", "levels + reverb + the music = Main Mix", "#244A1F"), 0, 2);
        Put(Arrow("→"), 0, 3);
        Put(Box("Speakers", "what the audience hears", "#5A2A6E"), 0, 4);

        Put(Box("This computer", "plays the karaoke music", "#1D3A8A"), 2, 0);
        Put(Arrow("→"), 2, 1);
        // Column 2 stacks the mixer above the recording input, so this arrow shows the mix heading
        // down into the computer.
        Put(Arrow("↓"), 1, 2);
        Put(Box("Computer recording input", "AutoRecord saves a copy of the Main Mix", "#7A2A2A"), 2, 2);
        // The arrow points left because the copy of the Main Mix flows from the mixer's output in
        // column 4 back to the recording input in column 2.
        Put(Arrow("←"), 2, 3);
        Put(Box("USB or Record Out", "a copy of the Main Mix", "#244A1F"), 2, 4);

        // The finished grid is appended as one child, at the point in the constructor where
        // Diagram is called.
        _body.Children.Add(g);
    }
}
