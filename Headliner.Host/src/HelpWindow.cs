using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>Help topics: each opens the manual at its section, plus the FAQ, owned by this window's owner so they stay open when it closes.</summary>
public sealed class HelpWindow : Window
{
    /// <summary>Topic titles and the manual's section anchors (Docs\manual.html).</summary>
    private static readonly (string Title, string Anchor)[] Topics =
    {
        ("Getting started", "getting-started"),
        ("Performers and the rotation", "rotation"),
        ("Searching and queueing songs", "songs"),
        ("Playing a song", "playing"),
        ("The performer screen", "performer-screen"),
        ("DJ and filler music", "dj"),
        ("History", "history"),
        ("Backups", "backups"),
        ("Backstage Facts", "facts"),
        ("Keyboard shortcuts", "keyboard-shortcuts"),
    };

    public HelpWindow()
    {
        var holder = FactsUi.MakeWindow(this, 420);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Help Topics", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12),
        });
        void Topic(string text, Action open)
        {
            var b = FactsUi.Pill(text, "#1B2A8C", "#FFFFFF", 300);
            b.Margin = new Thickness(0, 0, 0, 6);
            b.Click += (_, _) => open();
            stack.Children.Add(b);
        }
        foreach (var (title, anchor) in Topics) Topic(title, () => HelpDocs.Open(Owner ?? this, "manual.html", anchor));
        Topic("Questions and answers (FAQ)", () => HelpDocs.Open(Owner ?? this, "faq.html"));
        var close = FactsUi.Pill("Close", "#1D3FE0", "#FFFFFF", 100);
        close.IsCancel = true;
        close.HorizontalAlignment = HorizontalAlignment.Center;
        close.Margin = new Thickness(0, 12, 0, 0);
        close.Click += (_, _) => Close();
        stack.Children.Add(close);
        holder.Child = stack;
    }
}
