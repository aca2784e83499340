/*
 * Shows the machine's license or trial state and lets the user activate or deactivate a key. On
 * load it shows a shortened machine ID, refreshes LicenseManager's status and paints the badge;
 * UpdateBadge alone maps that status to labels, colors and button states. Activation and
 * deactivation call LicenseManager on a thread-pool task and hand the result back through the
 * window's Dispatcher. WPF controls may only be touched on the thread that created them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using LanviNia.Core;

namespace LanviNia.Dialogs
{
    public partial class ActivationDialog : Window
    {
        /// <summary>
        /// Setup waits for Loaded, so RefreshStatus runs when the window is shown, not when it is
        /// constructed.
        /// </summary>
        public ActivationDialog()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        // ── Init ──────────────────────────────────────────────────────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            string mid = MachineIdentity.MachineId;
            // Longer IDs are cut to 24 characters plus an ellipsis: a 32-character ID shows its
            // first 24 and "…", while a 24-character one is shown whole.
            RunMid.Text = mid.Length > 24 ? mid.Substring(0, 24) + "…" : mid;
            LicenseManager.RefreshStatus();
            UpdateBadge();
        }

        /// <summary>
        /// Runs at load and after each successful activate or deactivate, so it first resets every
        /// control it changes and then applies one of three states.
        /// </summary>
        private void UpdateBadge()
        {
            int daysLeft = LicenseManager.DaysLeftInTrial();

            // Reset controls to their default state.
            BtnActivate.IsEnabled = true;
            TxtKey.IsEnabled      = true;
            BtnBuy.Visibility     = Visibility.Visible;
            BtnDeactivate.Visibility = Visibility.Collapsed;
            LblExpiry.Visibility     = Visibility.Collapsed;

            // Activated with trial days left shows the trial badge; activated with none left is
            // shown as fully licensed; not activated shows as an expired trial.
            if (LicenseManager.EstaActivado())
            {
                if (daysLeft > 0)
                {
                    // Trial period
                    string? backupStr = LicenseManager.LicenseExpiresAt();
                    // Prefers the stored expiry; without one, the end is estimated as today plus
                    // daysLeft. DateTime.Parse uses the current culture.
                    string backupEnd  = backupStr != null
                        ? DateTime.Parse(backupStr).ToString("MMM d, yyyy")
                        : DateTime.Now.AddDays(daysLeft).ToString("MMM d, yyyy");
                    LblExpiry.Text       = $"Trial expires: {backupEnd}";
                    LblExpiry.Visibility = Visibility.Visible;
                    LblSubtitle.Text     = "Your free trial is running. Activate to unlock permanently.";
                    // Five days or fewer gives the warning icon and amber background, six or more
                    // the hourglass; the title drops the plural only at exactly 1 day.
                    LblBadgeIcon.Text    = daysLeft <= 5 ? "⚠️" : "⏳";
                    LblBadgeTitle.Text   = $"Trial — {daysLeft} day{(daysLeft == 1 ? "" : "s")} remaining";
                    LblBadgeDetail.Text  = $"Expires {backupEnd}. All tools available.";
                    BadgePanel.Background = new SolidColorBrush(
                        daysLeft <= 5
                            ? Color.FromRgb(0x44, 0x20, 0x06)   // amber-orange for near expiry
                            : Color.FromRgb(0x0F, 0x24, 0x3E)); // slate for plenty of time
                }
                else
                {
                    string? expStr    = LicenseManager.LicenseExpiresAt();
                    string badgeDetail = expStr != null && daysLeft > 0
                        ? $"Expires {DateTime.Parse(expStr):MMM d, yyyy} — {daysLeft} day{(daysLeft == 1 ? "" : "s")} remaining."
                        : LicenseManager.StatusText();
                    if (expStr != null)
                    {
                        LblExpiry.Text       = $"License expires: {DateTime.Parse(expStr):MMM d, yyyy}";
                        LblExpiry.Visibility = Visibility.Visible;
                    }
                    LblSubtitle.Text       = "Your license is active. Thank you for supporting WeldeLix!";
                    LblBadgeIcon.Text      = "✅";
                    LblBadgeTitle.Text     = "Licensed — Full Access";
                    LblBadgeDetail.Text    = badgeDetail;
                    BadgePanel.Background  = new SolidColorBrush(Color.FromRgb(0x05, 0x2E, 0x16));
                    // A licensed machine can't enter a key or buy; the only action left is
                    // deactivation.
                    BtnActivate.IsEnabled     = false;
                    TxtKey.IsEnabled          = false;
                    BtnBuy.Visibility         = Visibility.Collapsed;
                    BtnDeactivate.Visibility  = Visibility.Visible;
                }
            }
            else
            {
                LblSubtitle.Text      = "Your trial has ended. Enter your license key to continue.";
                LblBadgeIcon.Text     = "🔒";
                LblBadgeTitle.Text    = "Trial expired";
                LblBadgeDetail.Text   = "Purchase a license at tools-vendor.example/arcprotools";
                BadgePanel.Background = new SolidColorBrush(Color.FromRgb(0x3B, 0x0A, 0x0A));
            }
        }

        // ── Buttons ───────────────────────────────────────────────────────────

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed and upper-cased so stray spaces and letter case don't matter; null text
            // becomes empty and is rejected.
            string key = TxtKey.Text?.Trim().ToUpperInvariant() ?? "";
            if (string.IsNullOrEmpty(key))
            {
                SetStatus("⚠️ Please enter your license key.", Colors.Orange);
                return;
            }

            // Disabled while the request runs so a second click can't start another. It is
            // re-enabled only on failure, since the licensed state disables it anyway.
            BtnActivate.IsEnabled = false;
            BtnActivate.Content   = "Checking…";
            SetStatus("Contacting license server…", Colors.LightBlue);

            // Captured on the UI thread so the worker can hand its result back with Invoke.
            var dispatcher = Dispatcher;
            Task.Run(() =>
            {
                var (ok, message) = LicenseManager.Activar(key);
                dispatcher.Invoke(() =>
                {
                    BtnActivate.Content = "✓  Activate";
                    if (ok)
                    {
                        SetStatus("✅ License activated! Thank you.", Colors.LightGreen);
                        UpdateBadge();
                        // Close automatically after 2 s
                        var timer = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(2)
                        };
                        // Stopping inside Tick makes it fire once; as a DispatcherTimer it runs
                        // Close on the UI thread.
                        timer.Tick += (_, _) => { timer.Stop(); Close(); };
                        timer.Start();
                    }
                    else
                    {
                        BtnActivate.IsEnabled = true;
                        SetStatus($"❌ {message}", Colors.Tomato);
                    }
                });
            });
        }

        private void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Deactivate the license on this machine?\n\n" +
                "You will be able to activate it on another machine afterwards.",
                "Deactivate License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer but Yes returns before Desactivar is called.
            if (confirm != MessageBoxResult.Yes) return;

            BtnDeactivate.IsEnabled = false;
            BtnDeactivate.Content   = "Deactivating…";
            SetStatus("Contacting license server…", Colors.LightBlue);

            var dispatcher = Dispatcher;
            Task.Run(() =>
            {
                var (ok, message) = LicenseManager.Desactivar();
                dispatcher.Invoke(() =>
                {
                    // Restored on both outcomes; on success UpdateBadge then decides whether
                    // Deactivate stays visible.
                    BtnDeactivate.Content   = "⏏  Deactivate";
                    BtnDeactivate.IsEnabled = true;
                    if (ok)
                    {
                        SetStatus("✅ License deactivated.", Colors.LightGreen);
                        UpdateBadge();
                    }
                    else
                    {
                        SetStatus($"❌ {message}", Colors.Tomato);
                    }
                });
            });
        }

        private void BtnBuy_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the system open the web address in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName        = "https://tools-vendor.example/arcprotools/",
                UseShellExecute = true
            });
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        // ── Helpers ───────────────────────────────────────────────────────────

        private void SetStatus(string text, Color color)
        {
            LblStatus.Text       = text;
            LblStatus.Foreground = new SolidColorBrush(color);
        }
    }
}
