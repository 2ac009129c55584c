/*
 * Shows what the data folder holds and when it was last backed up, with a reminder switch and
 * buttons to back up, restore or close. Reminder and last-backup settings are read from and
 * written to the owning MainWindow through Main(). Without a MainWindow owner, the switch starts
 * checked, changes are not saved, and backup and restore still run but notify nothing. Back up
 * writes a zip through DataBackup.Backup. Restore only copies the chosen zip to
 * DataBackup.PendingRestoreFile, so nothing is replaced until the next start.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Headliner.Host;

/// <summary>
/// Back up the data folder (singers, history, settings) to a zip, or restore one at the next
/// start, through DataBackup; reports through the main window.
/// </summary>
public sealed class BackupRestoreWindow : Window
{
    public BackupRestoreWindow()
    {
        var holder = FactsUi.MakeWindow(this, 480);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Backup / Restore", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = FactsUi.Hex("#FFD21F"), TextAlignment = TextAlignment.Center,
        });
        var last = new TextBlock
        {
            FontSize = 14, Foreground = FactsUi.Hex("#C7D0F5"), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12),
        };
        stack.Children.Add(last);
        var remind = new CheckBox { Content = "Remind me when a backup is due", Foreground = System.Windows.Media.Brushes.White, FontSize = 14 };
        stack.Children.Add(remind);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var backup = FactsUi.Pill("Back up...", "#1FBF5B", "#04210F", 120);
        var restore = FactsUi.Pill("Restore...", "#1B2A8C", "#FFFFFF", 120);
        var close = FactsUi.Pill("Close", "#1D3FE0", "#FFFFFF", 90);
        close.IsCancel = true;
        row.Children.Add(backup); row.Children.Add(restore); row.Children.Add(close);
        stack.Children.Add(row);
        holder.Child = stack;

        // Reads Owner on every call, because a window's Owner can only be set after this
        // constructor has run.
        MainWindow? Main() => Owner as MainWindow;
        void ShowLast()
        {
            // A null time, meaning no backup recorded or no owner, shows only the explanation.
            // Otherwise the time is converted to local time in the short "g" date-and-time form.
            var when = Main()?.Prefs.LastBackupUtc;
            last.Text = "Your singers, their history and your settings are kept in one folder. A backup copies it into one zip file." +
                        (when is { } w ? $"\nLast backup: {w.ToLocalTime():g}" : "");
        }
        Loaded += (_, _) =>
        {
            // Runs on Loaded, when Owner is already set; with no MainWindow owner the box defaults
            // to checked.
            remind.IsChecked = Main()?.Prefs.BackupRemind ?? true;
            ShowLast();
        };
        remind.Click += (_, _) =>
        {
            if (Main() is not { } mw) return;
            // Each click is saved at once, so Close needs no separate save step.
            mw.Prefs.BackupRemind = remind.IsChecked == true;
            mw.SavePrefs();
        };

        backup.Click += async (_, _) =>
        {
            // Made before the picker opens so it can start in that folder; CreateDirectory does
            // nothing when the folder already exists.
            Directory.CreateDirectory(DataBackup.DefaultBackupFolder);
            var dlg = new SaveFileDialog
            {
                Title = "Save a backup", Filter = "Backup (*.zip)|*.zip",
                InitialDirectory = DataBackup.DefaultBackupFolder,
                FileName = $"Headliner-Backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            };
            if (dlg.ShowDialog(this) != true) return;
            // Disabled while the backup is awaited so a second click cannot start an overlapping
            // one; the finally block turns it back on even after a failure.
            backup.IsEnabled = false;
            try
            {
                await ShowGuard.RunLow(() => DataBackup.Backup(dlg.FileName));
                // BackupDone, the notice and the refreshed text happen only when Backup finished
                // without throwing.
                Main()?.BackupDone();
                Main()?.Notify("Backup saved: " + dlg.FileName);
                ShowLast();
            }
            catch (Exception ex)
            {
                // DataBackup.Backup writes to a .tmp file and moves it into place only at the end,
                // so a failure here leaves no half-written zip under the chosen name.
                BrandBox.Show(this, "The backup could not be made: " + ex.Message, "Backup", MessageBoxImage.Warning);
            }
            finally { backup.IsEnabled = true; }
        };

        restore.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "Choose a backup to restore", Filter = "Backup (*.zip)|*.zip",
                InitialDirectory = DataBackup.DefaultBackupFolder,
            };
            if (dlg.ShowDialog(this) != true) return;
            // Nothing is queued without an explicit Yes. Enter presses Yes, the box's default,
            // while Escape or closing the box answers No.
            if (BrandBox.Show(this, "Restoring puts back the singers, history and settings saved in this backup, replacing the ones here now.\n\n" +
                    "It happens the next time Headliner starts. Restore it?", "Restore",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The copy overwrites any restore already queued, so only the most recently chosen zip
            // is unpacked at the next start.
            try
            {
                // DataBackup.ApplyPending unpacks it at the next start, before anything loads.
                File.Copy(dlg.FileName, DataBackup.PendingRestoreFile, true);
                Main()?.BackupDone();
                Main()?.Notify("The backup will be restored the next time Headliner starts.");
                BrandBox.Show(this, "The backup will be restored the next time Headliner starts. Close and start Headliner again to finish.", "Restore");
            }
            catch (Exception ex)
            {
                BrandBox.Show(this, "The backup could not be set to restore: " + ex.Message, "Restore", MessageBoxImage.Warning);
            }
        };
        close.Click += (_, _) => Close();
    }
}
