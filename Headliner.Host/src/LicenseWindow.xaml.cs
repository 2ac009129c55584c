/*
 * Lets the user register, release or buy two licences, the main program and the Backstage Facts
 * add-on, from one window. Both products' controls share the same click handlers, and For picks
 * the LicenseState from the sender's Tag. Refresh redraws both products' status text, entry panels
 * and buttons from fresh Status calls. Registering or releasing awaits the chosen state and then
 * refreshes, and an add-on registration goes on into DownloadFactsAsync. Failures show in a single
 * notice box, which each action hides before it starts.
 */
using System.Windows;
using Headliner.Core.Licensing;

namespace Headliner.Host;

/// <summary>Enter a registration key, check status, and point the user at where to buy.</summary>
public partial class LicenseWindow : Window
{
    private readonly HostServices _svc;

    public LicenseWindow(HostServices svc)
    {
        _svc = svc;
        InitializeComponent();

        // The name box is filled once, from the main licence when it has a name and otherwise from
        // the add-on's. A user who only registered the add-on still sees their name. An empty
        // string counts as no name.
        LicenseStatus main = svc.Licence.Status();
        NameBox.Text = main.Name != "" ? main.Name : svc.Facts.Status().Name;
        Refresh();
    }

    /// <summary>Which licence this click is about: the main program or the add-on.</summary>
    private LicenseState For(object sender)
    {
        // A control tagged "facts" means the add-on. Any other sender, including one with no Tag
        // or one that is not a FrameworkElement, falls back to the main licence.
        return (sender is FrameworkElement element && element.Tag as string == "facts")
            ? _svc.Facts
            : _svc.Licence;
    }

    /// <summary>
    /// Reads both statuses fresh each time, so it can be called after any change. The extra text
    /// follows only the registered line, and Trim drops the trailing space when extra is empty.
    /// </summary>
    private void Refresh(string extra = "")
    {
        LicenseStatus s = _svc.Licence.Status();
        MainStatus.Text = s.Licensed
            ? $"Registered to {s.Name}. {extra}".Trim()
            : s.Enforced
                ? $"Not registered yet. The trial plays {s.TrialSongsPerRun} songs each time the program is opened. Register to remove that limit."
                : s.Message;
        // Exactly one panel of each pair is visible, chosen by Licensed, and the register button
        // is enabled only while licensing is enforced.
        MainEntry.Visibility = s.Licensed ? Visibility.Collapsed : Visibility.Visible;
        MainDone.Visibility = s.Licensed ? Visibility.Visible : Visibility.Collapsed;
        MainBtn.IsEnabled = s.Enforced;

        LicenseState facts = _svc.Facts;
        LicenseStatus f = facts.Status();
        // The reminder to go online appears only with 14 or fewer grace days left. With
        // GraceDaysLeft at 10 it reads "within 10 days", and at 15 it is left out.
        FactsStatus.Text = f.Licensed
            ? facts.ExtrasAvailable
                ? "Unlocked. The full Backstage Facts package is yours." +
                  (facts.GraceDaysLeft <= 14 ? $" Connect to the internet within {facts.GraceDaysLeft} days to keep it up to date." : "")
                : "Unlocked, but paused. Connect to the internet once and it will resume."
            : "1,000 facts are included free. Unlock the add-on to get the full package (12,000+ facts, and growing).";
        FactsEntry.Visibility = f.Licensed ? Visibility.Collapsed : Visibility.Visible;
        FactsDone.Visibility = f.Licensed ? Visibility.Visible : Visibility.Collapsed;
        FactsBtn.IsEnabled = f.Enforced;
    }

    private void ShowNotice(LicenseNotice n)
    {
        NoticeTitle.Text = n.Title;
        NoticeText.Text = n.Message;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // Clears the notice from an earlier attempt so it does not linger over this one.
        HideNotice();
        LicenseState state = For(sender);
        bool facts = ReferenceEquals(state, _svc.Facts);
        // The same identity test picks the key box, FactsKey for the add-on and MainKey for the
        // main program, while the name box is shared.
        string key = (facts ? FactsKey : MainKey).Text;

        // Both checks run before the button is disabled, so an early return leaves it usable.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ShowNotice(new LicenseNotice(NoticeKind.Other, "Please type your name", "Type your name exactly as it appears in your email, then try again."));
            return;
        }
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowNotice(new LicenseNotice(NoticeKind.Other, "Please paste your key", "Copy the whole key from your email and paste it into the box."));
            return;
        }

        // Disabling the clicked button blocks a second activation while the first is awaited. The
        // finally block turns it back on whether activation succeeds or throws.
        if (sender is System.Windows.Controls.Button btn) btn.IsEnabled = false;
        try
        {
            await state.ActivateAsync(key, NameBox.Text);
            // The thanks text is only for the main program. For the add-on the status is
            // overwritten right away with the downloading message, and the download runs in the
            // same click.
            Refresh(facts ? "" : "Thank you!");
            if (facts)
            {
                FactsStatus.Text = "Unlocked. Downloading the full package...";
                await DownloadFactsAsync();
            }
        }
        catch (LicenseProblem p)
        {
            ShowNotice(p.Notice);
        }
        catch (Exception ex)
        {
            ShowNotice(new LicenseNotice(NoticeKind.Other, "Something went wrong", ex.Message));
        }
        finally
        {
            if (sender is System.Windows.Controls.Button done) done.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs after an add-on registration and from the check button. Its own catch turns every
    /// download failure into text in FactsResult, so callers get no exception from it. The update
    /// button stays disabled while the request is running.
    /// </summary>
    private async Task DownloadFactsAsync()
    {
        FactsUpdateBtn.IsEnabled = false;
        FactsResult.Text = "Contacting the server...";
        try
        {
            SongFactsStore.UpdateResult result = await SongFactsStore.UpdateFromServerAsync("2.0");
            FactsResult.Text = result.Message;
            // A total of 12000 shows as "12,000" through the N0 format. When nothing was installed
            // and extras are unavailable, FactsStatus keeps its earlier text.
            if (result.Installed)
                FactsStatus.Text = $"Unlocked. The full Backstage Facts package is installed ({result.Total:N0} facts).";
            else if (_svc.Facts.ExtrasAvailable)
                FactsStatus.Text = "Unlocked. The full Backstage Facts package is yours.";
        }
        catch (Exception ex)
        {
            FactsResult.Text = "Could not download right now: " + ex.Message;
        }
        finally
        {
            FactsUpdateBtn.IsEnabled = true;
        }
    }

    private async void CheckFacts_Click(object sender, RoutedEventArgs e)
    {
        HideNotice();
        await DownloadFactsAsync();
    }

    private async void Release_Click(object sender, RoutedEventArgs e)
    {
        HideNotice();
        LicenseState state = For(sender);
        // Any answer other than Yes cancels without touching the licence.
        if (MessageBox.Show(this,
                "Release this computer? The program goes back to the trial here, and you can register your other computer.",
                "Release This Computer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await state.ReleaseAsync();
            Refresh();
            // The release note is added only for the main program, after Refresh has rewritten
            // MainStatus.
            if (!ReferenceEquals(state, _svc.Facts)) MainStatus.Text += " This computer was released. You can now register your other computer.";
        }
        catch (LicenseProblem p)
        {
            ShowNotice(p.Notice);
        }
        catch (Exception ex)
        {
            ShowNotice(new LicenseNotice(NoticeKind.Other, "Something went wrong", ex.Message));
        }
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        // A sender tagged "facts" opens the add-on's purchase page, and every other sender opens
        // the main program's page.
        string url = (sender as FrameworkContentElement)?.Tag as string == "facts"
            ? LicenseProduct.BackstageFacts.BuyUrl
            : LicenseProduct.HeadlinerKaraoke.BuyUrl;
        try
        {
            // UseShellExecute hands the URL to the system's default handler. Any failure to start
            // it is ignored, so the window stays as it was.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
