using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>Progress of a download, with a Cancel button that stops it.</summary>
public sealed class DownloadProgressWindow : Window
{
    private readonly ProgressBar _bar;
    private readonly TextBlock _text;

    public DownloadProgressWindow(CancellationTokenSource cts)
    {
        var holder = FactsUi.MakeWindow(this, 440);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Downloading...", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        _bar = new ProgressBar { Height = 18, IsIndeterminate = true, Margin = new Thickness(0, 14, 0, 6) };
        _text = new TextBlock { Text = "Starting", FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextAlignment = TextAlignment.Center };
        stack.Children.Add(_bar);
        stack.Children.Add(_text);
        var cancel = FactsUi.Pill("Cancel", "#1D3FE0", "#FFFFFF", 100);
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        cancel.Margin = new Thickness(0, 18, 0, 0);
        // The caller closes the window when the download ends; a cancel closes it here.
        cancel.Click += (_, _) => { cts.Cancel(); Close(); };
        stack.Children.Add(cancel);
        holder.Child = stack;
    }

    /// <summary>Bytes so far out of total; a total of 0 (unknown) shows megabytes only.</summary>
    public void Set(long got, long total)
    {
        _bar.IsIndeterminate = total <= 0;
        if (total > 0) _bar.Value = got * 100.0 / total;
        _text.Text = total > 0 ? $"{got / 1_048_576:N0} of {total / 1_048_576:N0} MB" : $"{got / 1_048_576:N0} MB";
    }
}
