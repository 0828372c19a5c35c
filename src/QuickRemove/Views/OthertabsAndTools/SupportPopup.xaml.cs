/*
 * Backs a support popup with contact, FAQ and about panels: checkable tabs switch which panel is
 * visible, link buttons pass URLs to the system shell, and the about panel shows a version string
 * and a logo read from a local file or downloaded once and cached beside the executable. The
 * contact form writes the message plus OS, version and license details into a temporary text file
 * and sends it as an attachment through EmailSender; on certain failures it opens a mailto link
 * instead. One status text block fades in and is later faded out by a shared DispatcherTimer. Its
 * timings scale with the animation speed setting and become instant when reduce-motion is on.
 */
using Selmelia.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Selmelia.Views
{
    public partial class SupportPopup : UserControl
    {
        /// <summary>
        /// Raised only by the close button; the host is expected to remove or hide the popup, since
        /// nothing here closes itself.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Guards against a second send while the awaited send is still running, because the async
        /// void click handler returns to the UI at the first await.
        /// </summary>
        private bool isSendingEmail = false;
        private readonly SettingsData settings;
        private readonly bool reduceMotion;
        /// <summary>
        /// Multiplier applied to animation and auto-hide durations, so a larger value gives longer
        /// timings, not shorter ones.
        /// </summary>
        private readonly double animationSpeed;
        /// <summary>
        /// A single timer shared by every status message; each new message stops it first so an
        /// older countdown cannot hide a newer message.
        /// </summary>
        private readonly DispatcherTimer statusHideTimer;

        public SupportPopup()
        {
            InitializeComponent();
            // Settings are read once here, so changes made while the popup is open do not affect
            // reduce-motion or speed until a new instance is created.
            settings = UserSettings.LoadSettings();
            reduceMotion = settings?.ReduceMotion ?? false;
            // A missing setting counts as 1.0; stored values outside 0.25 to 3.0 are pulled to the
            // nearest bound, e.g. 5.0 becomes 3.0.
            animationSpeed = Math.Clamp(settings?.AnimationSpeed ?? 1.0, 0.25, 3.0);
            statusHideTimer = new DispatcherTimer();
            statusHideTimer.Tick += StatusHideTimer_Tick;
            // Expander hookup waits for Loaded so that the descendants built from XAML exist by
            // then.
            Loaded += SupportPopup_Loaded;

            // Set version dynamically
            string appVersion = GetApplicationVersion();
            txtVersion.Text = "Version " + appVersion;

            // Load logo image for About tab
            LoadVersionLogo();
        }

        private void SupportPopup_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the helper is swallowed, so a failing hookup leaves the
                // expanders usable without it.
                ExpanderAnimations.AttachToDescendants(this);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Per-expander hookup for FAQ items whose Loaded event is wired in XAML.
        /// </summary>
        private void SupportFaqExpander_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander e_obj)
            {
                try
                {
                    ExpanderAnimations.Attach(e_obj);
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Tries the informational version first, then the file version, then the assembly version,
        /// and finally a fixed string, which is also returned if reflection throws.
        /// </summary>
        private string GetApplicationVersion()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var informationalVersion = assembly
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .OfType<AssemblyInformationalVersionAttribute>()
                    .FirstOrDefault();

                // An attribute that exists but holds only whitespace falls through to the file
                // version.
                if (!string.IsNullOrWhiteSpace(informationalVersion?.InformationalVersion))
                {
                    return informationalVersion.InformationalVersion;
                }

                var fileVersion = assembly
                    .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
                    .OfType<AssemblyFileVersionAttribute>()
                    .FirstOrDefault()?.Version;

                return fileVersion ?? assembly.GetName().Version?.ToString() ?? "1.2.2";
            }
            catch
            {
                return "1.2.2";
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shared handler for all three tabs; each panel is shown only when its own tab is checked.
        /// </summary>
        private void HelpTab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can be raised while XAML is still loading, before later named panels are
            // assigned, so the handler does nothing until all three exist.
            if (panelContact == null || panelFaq == null || panelAbout == null)
                return;

            panelContact.Visibility = tabContact.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panelFaq.Visibility = tabFaq.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panelAbout.Visibility = tabAbout.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute is needed so the URL opens in the default handler instead of being
            // run as an executable; marking the event handled stops further navigation processing.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void SocialMedia_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var tag = button.Tag as string;
                if (tag != null)
                {
                    // The button Tag picks the destination case-insensitively; an unknown tag maps
                    // to an empty string and opens nothing.
                    string url = tag.ToLower() switch
                    {
                        "twitter" => "https://twitter.com/sampleapps",
                        "github" => "https://github.com/sampleapps",
                        "discord" => "https://discord.gg/sampleapps",
                        _ => string.Empty
                    };

                    if (!string.IsNullOrEmpty(url))
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                }
            }
        }

        private void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://sampleapps.example/privacy") { UseShellExecute = true });
        }

        private void AboutScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                // Runs on every Loaded, so the about content starts at the top each time the panel
                // is loaded again.
                sv.ScrollToTop();
            }
        }

        private void LicenseTerms_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://sampleapps.example/license") { UseShellExecute = true });
        }

        /// <summary>
        /// Called from the constructor as fire-and-forget; the local copy is used when present, so
        /// the download happens only until the file has been saved once.
        /// </summary>
        private async void LoadVersionLogo()
        {
            // First, check if local file exists
            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "assets", "logo.png");
            
            if (File.Exists(localPath))
            {
                SetLogoSource(localPath);
                return;
            }

            // If local doesn't exist, check internet availability quickly
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return;
            }

            try
            {
                using var httpClient = new HttpClient();
                // Limits a stalled download to five seconds; a timeout throws and is handled by
                // the catch below.
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                
                string remoteUrl = "https://sampleapps.example/appimages/logo.png";
                var imageData = await httpClient.GetByteArrayAsync(remoteUrl);
                
                // Save to Resources\assets folder
                string assetsDir = Path.GetDirectoryName(localPath);
                if (!Directory.Exists(assetsDir))
                {
                    // The folder is created on demand because the local path points into the
                    // application directory, which may not contain it yet.
                    Directory.CreateDirectory(assetsDir);
                }
                
                // Writing the bytes caches the logo for later launches; a write failure, such as
                // lacking permission, skips the logo for this launch too.
                File.WriteAllBytes(localPath, imageData);
                SetLogoSource(localPath);
            }
            catch (Exception ex)
            {
                // Fails silently - logo will not show if offline
            }
        }

        private void SetLogoSource(string filePath)
        {
            // Invoke marshals onto the UI thread because the image control can only be touched
            // there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // A missing file collapses the image so no empty space is left for it.
                    if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    {
                        imgLogoVersion.Source = null;
                        imgLogoVersion.Visibility = Visibility.Collapsed;
                        return;
                    }

                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the file is not kept open and
                    // can be replaced later.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only, which lets WPF share it across threads.
                    bitmap.Freeze();

                    imgLogoVersion.Source = bitmap;
                    imgLogoVersion.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    var innerEx = ex.InnerException;
                    imgLogoVersion.Source = null;
                    imgLogoVersion.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Builds a report file, sends it, and reports the outcome; the finally block always
        /// removes the temp file and re-enables the button, whichever path is taken.
        /// </summary>
        private async void SendEmail_Click(object sender, RoutedEventArgs e)
        {
            if (isSendingEmail)
            {
                return;
            }

            ClearStatusMessage();

            string senderEmail = txtSenderEmail.Text.Trim();
            string subject = txtEmailSubject.Text.Trim();
            string messageBody = txtEmailMessage.Text.Trim();
            // autoHide is false so this progress message stays until the result replaces it.
            ShowStatusMessage(EmailSender.T("Sending message..."), Brushes.Goldenrod, false);
            
            isSendingEmail = true;
            if (btnSendSupportEmail != null)
            {
                btnSendSupportEmail.IsEnabled = false;
            }

            string tempFilePath = null;
            try
            {
                // Create temp file in the system temp folder
                tempFilePath = Path.Combine(Path.GetTempPath(), $"bug_report_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                
                // System info
                var license = GetCurrentLicenseType();
                // Uses the assembly version only, which can differ from the text shown on the
                // about tab, since that prefers the informational version.
                string appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
                
                // The message text goes into the attachment, while the email body itself is a
                // fixed line pointing to it.
                string fileContent = $"Bug Report\n" +
                                     $"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                                     $"From: {senderEmail}\n" +
                                     $"Subject: {subject}\n\n" +
                                     $"---Message---\n{messageBody}\n\n" +
                                     $"---System Info---\n" +
                                     $"OS: {Environment.OSVersion}\n" +
                                     $"App Version: {appVersion}\n" +
                                     $"License: {license}\n";
                                     
                File.WriteAllText(tempFilePath, fileContent);

                List<string> attachments = new() { tempFilePath };

                var result = await EmailSender.SendEmailAsync(senderEmail, subject, "See attached bug report file.", attachments);
                bool success = result.Success;
                string statusMessage = result.Message;

                if (success)
                {
                    ShowStatusMessage(EmailSender.T("Message sent successfully!"), Brushes.Green);
                    // Inputs are cleared only on success, so after a failure the user can retry
                    // without retyping.
                    txtSenderEmail.Text = string.Empty;
                    txtEmailSubject.Text = string.Empty;
                    txtEmailMessage.Text = string.Empty;
                }
                else
                {
                    ShowStatusMessage(statusMessage, Brushes.Red);
                    // Only show fallback if the server did not respond or sending failed
                    if (statusMessage.Contains("server is not responding") || statusMessage.Contains("Failed to send email"))
                    {
                        LaunchMailFallback(subject, messageBody, senderEmail);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowStatusMessage(EmailSender.T("Unable to send message: ") + ex.Message, Brushes.Red);
                // Any exception during file writing or sending also opens the mail client, using
                // the trimmed inputs captured before the try.
                LaunchMailFallback(subject, messageBody, senderEmail);
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempFilePath))
                {
                    try
                    {
                        if (File.Exists(tempFilePath))
                        {
                            File.Delete(tempFilePath);
                        }
                    }
                    catch (Exception cleanEx)
                    {
                        // Silently ignore temp file cleanup errors
                    }
                }
                ResetSendingState();
            }
        }

        private void ResetSendingState()
        {
            isSendingEmail = false;
            if (btnSendSupportEmail != null)
            {
                btnSendSupportEmail.IsEnabled = true;
            }
        }

        private void LaunchMailFallback(string subject, string messageBody, string senderEmail)
        {
            try
            {
                string bodyWithSender = messageBody + "\n\nSender: " + senderEmail;
                // Subject and body are escaped with EscapeDataString so spaces, ampersands and
                // newlines survive in the mailto query.
                string mailtoUrl = $"mailto:{"support@sampleapps.example"}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(bodyWithSender)}";
                Process.Start(new ProcessStartInfo(mailtoUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Silently ignore mail client launch errors
            }
        }

        private void ShowStatusMessage(string message, Brush? brush, bool autoHide = true)
        {
            if (txtEmailStatus == null)
            {
                return;
            }

            // Stopping first keeps a pending countdown from hiding this new message early.
            statusHideTimer.Stop();

            // Passing null removes any running fade, so the opacity set or animated below is not
            // overridden by an older animation.
            txtEmailStatus.BeginAnimation(UIElement.OpacityProperty, null);
            txtEmailStatus.Text = message;
            if (brush != null)
            {
                // A null brush keeps the current foreground colour.
                txtEmailStatus.Foreground = brush;
            }

            txtEmailStatus.Visibility = Visibility.Visible;

            if (reduceMotion)
            {
                txtEmailStatus.Opacity = 1;
                if (autoHide)
                {
                    StartStatusHideCountdown();
                }
                return;
            }

            // With speed 1.0 the fade lasts 220 ms; see GetAnimationDuration for the limits.
            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = GetAnimationDuration(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            txtEmailStatus.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);

            if (autoHide)
            {
                StartStatusHideCountdown();
            }
        }

        private void ClearStatusMessage()
        {
            // The timer is stopped before the null check so no tick is left pending even when the
            // text block is missing.
            statusHideTimer.Stop();

            if (txtEmailStatus == null)
            {
                return;
            }

            txtEmailStatus.BeginAnimation(UIElement.OpacityProperty, null);
            txtEmailStatus.Text = string.Empty;
            txtEmailStatus.Visibility = Visibility.Collapsed;
            // Opacity is reset to 0 so the next fade-in starts from hidden.
            txtEmailStatus.Opacity = 0;
        }

        private void StartStatusHideCountdown(TimeSpan? duration = null)
        {
            // With no explicit duration, the speed-based auto-hide time is used.
            var interval = duration ?? GetAutoHideDuration();
            statusHideTimer.Interval = interval;
            statusHideTimer.Start();
        }

        private void StatusHideTimer_Tick(object sender, EventArgs e)
        {
            // The timer is one-shot in effect: it stops at the first tick and is restarted only by
            // the next message.
            statusHideTimer.Stop();

            if (reduceMotion)
            {
                ClearStatusMessage();
                return;
            }

            // No From value, so the fade starts from the current opacity and ends at 0; the text
            // is cleared when it completes.
            var fadeOutAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = GetAnimationDuration(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            fadeOutAnimation.Completed += (_, _) => ClearStatusMessage();

            txtEmailStatus.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
        }

        private TimeSpan GetAutoHideDuration()
        {
            // Three seconds times the speed, limited to 2 to 6 seconds: speed 0.5 gives 1.5 and is
            // raised to 2; speed 3.0 gives 9 and is cut to 6.
            return TimeSpan.FromSeconds(Math.Clamp(3.0 * animationSpeed, 2.0, 6.0));
        }

        /// <summary>
        /// Scales a base time by the speed and keeps it within 80 to 1500 ms: 220 ms at speed 0.25
        /// gives 55 and is raised to 80, and at speed 3.0 gives 660; with reduce-motion it is zero.
        /// </summary>
        private Duration GetAnimationDuration(double baseMilliseconds)
        {
            if (reduceMotion)
            {
                return new Duration(TimeSpan.Zero);
            }

            return new Duration(TimeSpan.FromMilliseconds(Math.Clamp(baseMilliseconds * animationSpeed, 80, 1500)));
        }

        private string GetCurrentLicenseType()
        {
            try
            {
                // Reports "Free" unless the running application object is App with a present,
                // valid license; a null license type also maps to "Free".
                if (Application.Current is App app && app.LicenseManager?.CurrentLicense != null && app.LicenseManager.CurrentLicense.IsValid)
                {
                    return app.LicenseManager.CurrentLicense.LicenseType ?? "Free";
                }
            }
            catch (Exception)
            {
            }
            // Reached when any check fails or the lookup throws, so the report always has a
            // license value.
            return "Free";
        }
    }
}
