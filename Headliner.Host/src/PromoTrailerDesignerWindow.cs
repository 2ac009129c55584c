/*
 * Converts between the stored promo lines and a rich-text editor in both directions. On opening,
 * the stored list becomes a FlowDocument with one paragraph per line, and each PromoRun becomes a
 * Run with matching colour and formatting. Reading walks the paragraphs and any nested spans back
 * into PromoRun lists, mapping each foreground brush to a palette index by colour equality. The
 * colour and emoji buttons act directly on the selection or the caret. Load and Save use file
 * dialogs that start in the lists folder, and Set stores what is read, notifies an owning main
 * window and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
namespace Headliner.Host
{
    /// <summary>Rich-text designer for promo messages: pick colours and emoji, load/save
    /// promo lists (.promos), then "Set" makes them the trailer's promo messages. The runs map
    /// 1:1 onto <see cref="PromoRun"/>, so colours and formatting are kept.</summary>
    public partial class PromoTrailerDesignerWindow : Window
    {
        /// <summary>
        /// Foreground for palette index 0 and for any index outside the palette; ColorIndex starts
        /// its search at 1, so a brush that matches no later entry reads back as 0.
        /// </summary>
        static readonly Brush Normal = (Brush)new BrushConverter().ConvertFromString("#F5F7FF");
        /// <summary>Palette index -> brush; 0 / unknown -> the normal text colour.</summary>
        static Brush BrushFor(int i) =>
            i > 0 && i < PromoStore.Palette.Length ? (Brush)new BrushConverter().ConvertFromString(PromoStore.Palette[i])! : Normal;

        public PromoTrailerDesignerWindow()
        {
            InitializeComponent();
            // InitializeComponent must run first so that Editor exists before the stored lines are
            // shown.
            ShowInEditor(PromoStore.Load());
        }

        void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>PromoLines -> the editor: one paragraph per line; a blank entry is left blank.</summary>
        void ShowInEditor(List<PromoLine> lines)
        {
            var doc = new FlowDocument { PagePadding = new Thickness(4) };
            foreach (var line in lines)
            {
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, 6) };
                foreach (var r in line.Runs)
                {
                    // An out-of-range colour index shows in the normal colour through BrushFor,
                    // and is therefore saved back as 0.
                    var run = new Run(r.Text) { Foreground = BrushFor(r.Color) };
                    if (r.Bold) run.FontWeight = FontWeights.Bold;
                    if (r.Italic) run.FontStyle = FontStyles.Italic;
                    if (r.Underline) run.TextDecorations = TextDecorations.Underline;
                    p.Inlines.Add(run);
                }
                doc.Blocks.Add(p);
            }
            // An empty list still gets one empty paragraph so there is somewhere to type; Read
            // drops it again because it holds no text.
            if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 0, 0, 6) });
            Editor.Document = doc;
        }

        /// <summary>Brush -> palette index: the palette entry with the same colour, else 0 (normal).</summary>
        static int ColorIndex(Brush? b)
        {
            // Only solid brushes can match, and null or other brush kinds give 0; the Color values
            // are compared, so a fresh brush equal to palette entry 2 returns 2, and the first
            // matching entry wins.
            if (b is SolidColorBrush s)
                for (int i = 1; i < PromoStore.Palette.Length; i++)
                    if (((SolidColorBrush)new BrushConverter().ConvertFromString(PromoStore.Palette[i])!).Color == s.Color)
                        return i;
            return 0;
        }

        /// <summary>Underlined anywhere up the chain: checks both <see cref="Inline.TextDecorations"/>
        /// and for an <see cref="Underline"/> ancestor.</summary>
        static bool Underlined(Inline? r)
        {
            DependencyObject? d = r;
            while (d is Inline inl)
            {
                // Underline is a Span, so text wrapped in an Underline element counts even when
                // the Run itself has no decoration.
                if (d is Underline) return true;
                TextDecorationCollection? dec = inl.TextDecorations;
                if (dec != null && dec.Any(x => x.Location == TextDecorationLocation.Underline)) return true;
                // Climbs to the parent element until it leaves the inline tree, for example on
                // reaching the Paragraph.
                d = inl.Parent;
            }
            return false;
        }

        /// <summary>Flattens an inline collection into lines of runs, splitting at line breaks and
        /// descending into Spans.</summary>
        static void Collect(InlineCollection inlines, List<List<PromoRun>> lines)
        {
            foreach (var i in inlines)
            {
                if (i is LineBreak)
                {
                    // A LineBreak starts a new output line, so soft breaks inside one paragraph
                    // produce separate PromoLines.
                    lines.Add(new List<PromoRun>());
                    continue;
                }
                if (i is Run run)
                {
                    // Converts \r\n and lone \r to \n before splitting; "A\r\nB" gives ["A","B"],
                    // so "A" joins the current line and "B" opens a new one, while an empty part
                    // adds no run but still starts a line.
                    var parts = run.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    for (int k = 0; k < parts.Length; k++)
                    {
                        if (k > 0) lines.Add(new List<PromoRun>());
                        // Any weight from SemiBold upward is saved as Bold, and it reloads at full
                        // Bold weight.
                        if (parts[k].Length > 0)
                            lines[^1].Add(new PromoRun
                            {
                                Text = parts[k],
                                Color = ColorIndex(run.Foreground),
                                Bold = run.FontWeight >= FontWeights.SemiBold,
                                Italic = run.FontStyle == FontStyles.Italic,
                                Underline = Underlined(run)
                            });
                    }
                }
                else if (i is Span span)
                    Collect(span.Inlines, lines);
            }
        }

        /// <summary>The editor -> PromoLines (blank lines are dropped).</summary>
        List<PromoLine> Read()
        {
            var lines = new List<PromoLine>();
            foreach (Block b in Editor.Document.Blocks)
            {
                if (b is not Paragraph p) continue;
                // Starts with one empty line so that lines[^1] in Collect always has a target;
                // blocks that are not Paragraphs are skipped just above.
                var cur = new List<List<PromoRun>> { new List<PromoRun>() };
                Collect(p.Inlines, cur);
                // Lines with no runs or only whitespace runs are dropped, such as an empty
                // paragraph between two messages.
                foreach (var line in cur)
                    if (line.Any(r => r.Text.Trim().Length > 0))
                        lines.Add(new PromoLine { Runs = line });
            }
            return lines;
        }

        void Color_Click(object sender, RoutedEventArgs e)
        {
            // The colour index comes from the button's Tag; a missing or non-numeric Tag does
            // nothing.
            if (sender is Button b && int.TryParse(b.Tag?.ToString(), out int c))
            {
                Editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, BrushFor(c));
                Editor.Focus();
            }
        }

        void Emoji_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Content is string emoji)
            {
                Editor.Focus();
                // After inserting, the caret moves past the new text, and it stays put if that
                // offset position cannot be found.
                Editor.CaretPosition.InsertTextInRun(emoji);
                Editor.CaretPosition = Editor.CaretPosition.GetPositionAtOffset(emoji.Length) ?? Editor.CaretPosition;
            }
        }

        void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Asks only when the editor holds at least one non-blank line; the default answer is
            // No, and anything but Yes leaves the text as it is.
            if (Read().Count > 0 && BrandBox.Show(this, "Clear all the promo messages in this window?",
                    "Promo-Trailers", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            ShowInEditor(new List<PromoLine>());
        }

        void Load_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load promo messages",
                Filter = "Headliner promo list (*.promos)|*.promos|All files|*.*"
            };
            // Creating the lists folder is best-effort; if it fails, the dialog opens in its own
            // default folder.
            try { System.IO.Directory.CreateDirectory(PromoStore.ListsFolder); dlg.InitialDirectory = PromoStore.ListsFolder; } catch { }
            if (dlg.ShowDialog(this) == true)
                ShowInEditor(PromoStore.Read(dlg.FileName));
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save promo messages",
                Filter = "Headliner promo list (*.promos)|*.promos",
                DefaultExt = ".promos",
                FileName = "My promos"
            };
            try { System.IO.Directory.CreateDirectory(PromoStore.ListsFolder); dlg.InitialDirectory = PromoStore.ListsFolder; } catch { }
            // Only a confirmed dialog writes, and the file gets Read's output, so blank lines are
            // not saved.
            if (dlg.ShowDialog(this) == true)
                PromoStore.Write(dlg.FileName, Read());
        }

        /// <summary>Make these the promo messages, tell the main window, and close.</summary>
        void Set_Click(object sender, RoutedEventArgs e)
        {
            // The lines are saved first, and the main window is notified only if it is the Owner;
            // otherwise the window just saves and closes.
            PromoStore.Save(Read());
            (Owner as MainWindow)?.PromosChanged();
            Close();
        }
    }
}
