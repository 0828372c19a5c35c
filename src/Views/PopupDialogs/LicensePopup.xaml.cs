using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities; // Holds SettingsData, UserSettings, LicenseManager and LocalizationManager
using System.Windows.Threading; // For cooldown timer
using System.Collections.Generic;

namespace Selmelia.Views
{
    public partial class LicensePopup : Window
    {
        private bool _isClosingWithAnimation = false;
        private bool _allowImmediateClose = false;
        private SettingsData settings;
        private bool _isActivating = false;
        private DispatcherTimer _cooldownTimer;
        private double _cooldownRemaining;
        private const double CooldownSeconds = 5;

        // Hardcoded pricing -- update here when repricing.
        private const string BasicPrice = "$19.99";
        private const string ProPrice = "$39.99";
        private const string BasicItemId = "741168";
        private const string ProItemId = "741169";

        // Single lifetime-license term, reused across both tier cards.
        // Price is per-tier so it varies; term is one line.
        private const string LifetimeLabel = "Lifetime License";

        public LicensePopup()
        {
            InitializeComponent();

            settings = UserSettings.LoadSettings();

            _cooldownTimer = new DispatcherTimer();
            // Must match the 0.1 decrement in CooldownTimer_Tick.
            _cooldownTimer.Interval = TimeSpan.FromSeconds(0.1);
            _cooldownTimer.Tick += CooldownTimer_Tick;

            InitializeLicenseStatus();
            // Runs in the constructor; the null checks cover price elements that the XAML does not
            // define.
            UpdatePricingDisplay();

            this.Loaded += OnLoaded;
            this.Closing += OnClosing;
            this.Deactivated += OnDeactivated;
        }


        /// <summary>
        /// Initializes the license status display based on current license
        /// </summary>
        private void InitializeLicenseStatus()
        {
            try
            {
                // The cast throws if the application object is not App. Any failure here falls
                // back to the Not Licensed display.
                var licenseManager = ((App)Application.Current).LicenseManager;
                // With no current license, the XAML defaults stay until validation in OnLoaded
                // completes.
                if (licenseManager?.CurrentLicense != null)
                {
                    UpdateLicenseDisplay(licenseManager.CurrentLicense);
                }
            }
            catch (Exception)
            {
                txtLicenseStatus.Text = T("Not Licensed");
                txtLicenseType.Text = "-";
            }
        }

        /// <summary>
        /// Updates all license display elements
        /// </summary>
        private void UpdateLicenseDisplay(LicenseManager.LicenseInfo license)
        {
            // Hide the expiry row by default; it is only shown for a real,
            // time-limited expiry date (lifetime licenses and far-future
            // sentinel dates keep it hidden).
            txtLicenseExpiry.Visibility = Visibility.Collapsed;
            lblLicenseExpiry.Visibility = Visibility.Collapsed;

            if (license.IsValid)
            {
                txtLicenseStatus.Text = T("Licensed");
                // A valid license with a null type is displayed as Free.
                txtLicenseType.Text = license.LicenseType ?? "Free";

                // A default (unset) expiry, or one 50 or more years ahead, is treated as lifetime.
                // For example, an expiry 60 years away hides the row.
                bool hideExpiry = license.IsLifetime ||
                                  license.ExpirationDate == default(DateTime) ||
                                  license.ExpirationDate >= DateTime.UtcNow.AddYears(50);
                if (!hideExpiry)
                {
                    // The expiry is compared against UtcNow above, so it is converted from UTC for
                    // display.
                    txtLicenseExpiry.Text = license.ExpirationDate.ToLocalTime().ToString("MMM d, yyyy");
                    txtLicenseExpiry.Visibility = Visibility.Visible;
                    lblLicenseExpiry.Visibility = Visibility.Visible;
                }

                // Valid types other than Pro, Enterprise or Basic match neither branch, and the
                // sections keep their current visibility.
                bool isPro = string.Equals(license.LicenseType, "Pro", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(license.LicenseType, "Enterprise", StringComparison.OrdinalIgnoreCase);
                bool isBasic = string.Equals(license.LicenseType, "Basic", StringComparison.OrdinalIgnoreCase);

                if (isPro)
                {
                    // Pro user — hide all upgrade options
                    UpgradeSection.Visibility = Visibility.Collapsed;
                    LicenseActivationSection.Visibility = Visibility.Collapsed;
                }
                else if (isBasic)
                {
                    // Basic user — hide Basic card, show Pro card, but keep activation box (for Pro upgrade key)
                    BasicTierCard.Visibility = Visibility.Collapsed;
                    txtActivationHeader.Text = T("Want to upgrade to Pro?");
                }
            }
            else
            {
                txtLicenseStatus.Text = T("Not Licensed");
                txtLicenseType.Text = "-";

                // Free user — show both tiers
                UpgradeSection.Visibility = Visibility.Visible;
                LicenseActivationSection.Visibility = Visibility.Visible;

                // Force Basic card visible in case an earlier state hid it.
                BasicTierCard.Visibility = Visibility.Visible;
                txtActivationHeader.Text = T("Already have a license key?");
            }
        }

        // Short alias for T()
        private string T(string key) => LocalizationManager.Instance.Translate(key);

        /// <summary>
        /// Only called with the two item-id constants, so the id is appended without encoding.
        /// </summary>
        private static string BuildCheckoutUrl(string itemId)
        {
            // Store checkout: adds the given license item to the cart.
            return "https://shop.example/checkout/?add-to-cart=" + itemId + "&quantity=1";
        }

        /// <summary>
        /// Applies hardcoded pricing to the visible license cards.
        /// </summary>
        private void UpdatePricingDisplay()
        {
            if (BasicPriceText != null) BasicPriceText.Text = BasicPrice;
            if (BasicDurationText != null) BasicDurationText.Text = LifetimeLabel;
            if (ProPriceText != null) ProPriceText.Text = ProPrice;
            if (ProDurationText != null) ProDurationText.Text = LifetimeLabel;
        }

        /// <summary>
        /// Allows dragging the window
        /// </summary>
        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Called when the window has loaded
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The fade starts before the await so the window appears while validation is still
            // running.
            BeginFadeIn();
            try
            {
                var licenseManager = ((App)Application.Current).LicenseManager;
                var license = await licenseManager.ValidateCurrentLicense();
                UpdateLicenseDisplay(license);

                // License may have changed — refresh the title and gated controls
                // so the UI catches up without waiting for the next app restart.
                UpdateApplicationTitle(license.IsValid ? license.LicenseType : "Free");
                RefreshGatedControlsAcrossApp();
            }
            catch (Exception) { } // silently ignore validation errors
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // The first Close request is cancelled and sent through the fade-out. The Close issued
            // when the fade finishes gets through because _allowImmediateClose is set by then.
            if (_allowImmediateClose || _isClosingWithAnimation)
                return;

            e.Cancel = true;
            CloseWithAnimation();
        }

        /// <summary>
        /// Handles when the window loses focus. Closes the window when the
        /// user clicks back onto the owning main window.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e)
        {
            // Deactivation during a fade-out or an activation is ignored. Activation can steal
            // focus while it awaits, and it must not close the popup.
            if (!_isClosingWithAnimation && !IsActive && !_isActivating)
            {
                var mainWindow = Owner as MainWindow;
                if (mainWindow != null)
                {
                    // MousePosition is in screen device pixels, while mainWindow.Left/Top are in
                    // DIPs. The cursor is converted with the main window's transform so both sides
                    // use the same units. If there is no presentation source, the raw device
                    // coordinates are used.
                    System.Drawing.Point cursorPosition = System.Windows.Forms.Control.MousePosition;
                    var devicePos = new System.Windows.Point(cursorPosition.X, cursorPosition.Y);
                    var dipPos = PresentationSource.FromVisual(mainWindow)?.CompositionTarget?.TransformFromDevice.Transform(devicePos) ?? devicePos;
                    var mainRect = new System.Drawing.Rectangle(
                        (int)mainWindow.Left, (int)mainWindow.Top,
                        (int)mainWindow.ActualWidth, (int)mainWindow.ActualHeight);
                    
                    // The popup only closes when focus was lost by clicking inside the main
                    // window. Switching to another application leaves it open.
                    if (mainRect.Contains((int)dipPos.X, (int)dipPos.Y))
                    {
                        CloseWithAnimation();
                        return;
                    }
                }
            }
        }

        private void BeginFadeIn()
        {
            // With reduced motion, the window is shown fully opaque at once.
            if (settings.ReduceMotion)
            {
                Opacity = 1;
                return;
            }

            Opacity = 0;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        private void CloseWithAnimation()
        {
            // Both buttons, deactivation and Closing all route here, so repeat calls during a fade
            // are ignored.
            if (_isClosingWithAnimation)
                return;

            _isClosingWithAnimation = true;

            if (settings.ReduceMotion)
            {
                _allowImmediateClose = true;
                // Close is deferred because this path can run from inside OnClosing, and WPF does
                // not allow Close to be called while the window is already closing.
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }

            // Starts from the current opacity, so closing during the fade-in does not jump to
            // fully visible.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                // _allowImmediateClose lets this Close pass through OnClosing without being
                // cancelled again.
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;
                Close();
            };
            BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void BasicTier_Click(object sender, MouseButtonEventArgs e)
        {
            OpenPurchaseUrl(BuildCheckoutUrl(BasicItemId));
        }

        private void ProTier_Click(object sender, MouseButtonEventArgs e)
        {
            OpenPurchaseUrl(BuildCheckoutUrl(ProItemId));
        }

        private void OpenPurchaseUrl(string url)
        {
            try
            {
                // UseShellExecute is needed so the URL opens in the default browser rather than
                // being treated as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                SetStatus(T("Opening purchase page in your browser..."), Brushes.Gray);
            }
            catch (Exception)
            {
                SetStatus(T("Unable to open purchase page."), Brushes.Red);
            }
        }

        private async void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            // A whitespace-only key counts as empty after trimming.
            string key = txtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                SetStatus(T("Please enter a license key"), Brushes.OrangeRed);
                return;
            }

            // Set before the await so OnDeactivated will not close the popup during activation.
            // The finally block clears it on every path.
            _isActivating = true;

            btnActivate.IsEnabled = false;
            btnActivate.Content = T("Activating...");
            SetStatus(T("Activating license..."), Brushes.Gray);

            try
            {
                var licenseManager = ((App)Application.Current).LicenseManager;
                var license = await licenseManager.ActivateLicense(key);

                if (license.IsValid)
                {
                    SetStatus($"{license.LicenseType} {T("License Activated!")}", Brushes.Green);
                    UpdateLicenseDisplay(license);
                    
                    // Update main window title
                    UpdateApplicationTitle(license.LicenseType);
                    // Refresh gated controls in the main window — the activation may have
                    // just unlocked Remove Background tools. UpdateGatedControlStates() flips
                    // them WITHOUT rebuilding the tab (rebuilding mid-action would close panels).
                    RefreshGatedControlsAcrossApp();

                    // Success re-enables the button directly. Both failure paths lock it through
                    // StartCooldown instead.
                    btnActivate.Content = T("Activate");
                    btnActivate.IsEnabled = true;

                    // Post-activation animations: hide sections, flip headers, collapse window, update elements
                    AnimatePostActivation(license.LicenseType);
                }
                else
                {
                    SetStatus($"{T("License activation failed: ")}{license.ErrorMessage}", Brushes.OrangeRed);
                    StartCooldown();
                }
            }
            catch (Exception ex)
            {
                SetStatus($"{T("An error occurred: ")}{ex.Message}", Brushes.OrangeRed);
                StartCooldown();
            }
            finally
            {
                _isActivating = false;
            }
        }




        private void SetStatus(string message, Brush color)
        {
            txtStatus.Text = message;
            txtStatus.Foreground = color;
            // An empty message hides the status line entirely.
            txtStatus.Visibility = string.IsNullOrEmpty(message)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Start a 5-second cooldown on the activate button
        /// </summary>
        private void StartCooldown()
        {
            // A new failure always restarts the full 5-second countdown.
            _cooldownRemaining = CooldownSeconds;
            btnActivate.IsEnabled = false;
            btnActivate.Content = T("Activate");
            _cooldownTimer.Start();
        }

        private void CooldownTimer_Tick(object sender, EventArgs e)
        {
            // This counts ticks, not wall time: 5 / 0.1 gives about 50 ticks. The <= test is used
            // because repeated subtraction of 0.1 need not land exactly on zero.
            _cooldownRemaining -= 0.1;
            if (_cooldownRemaining <= 0)
            {
                _cooldownTimer.Stop();
                btnActivate.IsEnabled = true;
                btnActivate.Content = T("Activate");
            }
        }

        /// <summary>
        /// Makes the main window's current Remove Background tab re-evaluate its
        /// gated controls by calling its UpdateGatedControlStates method.
        /// </summary>
        private void RefreshGatedControlsAcrossApp()
        {
            try
            {
                // The popup can exist without a MainWindow of this type, in which case nothing is
                // refreshed.
                var mainWindow = Application.Current?.MainWindow as MainWindow;
                if (mainWindow == null) return;

                // Flip the gated controls in place; re-instantiating the tab
                // here would destroy the active session.
                if (mainWindow.MainContent?.Content is RemoveBackgroundTab removeBackgroundTab)
                {
                    removeBackgroundTab.UpdateGatedControlStates();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LicensePopup] RefreshGatedControlsAcrossApp failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Updates the Window Title of the main window to reflect the new license status immediately.
        /// </summary>
        private void UpdateApplicationTitle(string licenseType)
        {
            try
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.UpdateWindowTitle(licenseType);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LicensePopup] UpdateApplicationTitle failed: {ex.Message}");
            }
        }

        // ====================================================================
        // Post-Activation Animations
        // ====================================================================

        /// <summary>
        /// animates upgrade options away after license activation.
        /// Pro: fades out upgrade section → window collapse
        /// Basic: fades out Basic card → header flip → window collapse (keeps activation box for Pro key)
        /// </summary>
        private void AnimatePostActivation(string licenseType)
        {
            // Same tier rules as UpdateLicenseDisplay, where Enterprise counts as Pro. Keep the
            // two in sync.
            bool isPro = string.Equals(licenseType, "Pro", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(licenseType, "Enterprise", StringComparison.OrdinalIgnoreCase);
            bool isBasic = string.Equals(licenseType, "Basic", StringComparison.OrdinalIgnoreCase);

            // 1. Fade out sections that won't apply anymore
            var elementsToFade = new List<FrameworkElement>();
            if (isPro)
            {
                // Pro: hide both upgrade section AND activation section
                elementsToFade.Add(UpgradeSection);
                elementsToFade.Add(LicenseActivationSection);
            }
            else if (isBasic)
            {
                // Basic: hide Basic card only; keep activation box for Pro upgrade key
                elementsToFade.Add(BasicTierCard);
            }

            // Types other than Pro, Enterprise or Basic have nothing to hide, so the window is
            // left as it is.
            if (elementsToFade.Count == 0) return;

            // Capture current natural height before collapsing so we can animate
            double currentHeight = ActualHeight;

            if (settings.ReduceMotion)
            {
                //reduced motion — instant collapse
                foreach (var el in elementsToFade)
                    el.Visibility = Visibility.Collapsed;
                // With reduced motion, sections collapse instantly, the header flips, and there is
                // no height or position animation.
                if (isBasic)
                    txtActivationHeader.Text = T("Want to upgrade to Pro?");
                return;
            }

            // This counter is shared by every Completed handler. The header flip and the shrink
            // run once, after the last fade finishes; for Pro that is the second of two.
            int fadeCompleted = 0;
            var fadeDuration = TimeSpan.FromMilliseconds(300);

            foreach (var el in elementsToFade)
            {
                var fadeOut = new DoubleAnimation(1, 0, fadeDuration)
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                fadeOut.Completed += (_, __) =>
                {
                    fadeCompleted++;
                    el.Visibility = Visibility.Collapsed;
                    // Restore opacity so that a later UpdateLicenseDisplay making this element
                    // Visible again does not show it fully transparent.
                    el.Opacity = 1; // Reset for later
                    // When all fade-outs complete → trigger header flip → window shrink
                    if (fadeCompleted >= elementsToFade.Count)
                    {
                        if (isBasic)
                            txtActivationHeader.Text = T("Want to upgrade to Pro?");
                        AnimateWindowHeightShrink(currentHeight);
                    }
                };
                el.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// Animates the window height smoothly from current to the content's desired size.
        /// </summary>
        private void AnimateWindowHeightShrink(double fromHeight)
        {
            // Switch off SizeToContent and pin the current height before measuring. Otherwise the
            // window would snap to the new size as soon as the collapsed elements are laid out,
            // and there would be nothing left to animate.
            SizeToContent = SizeToContent.Manual;
            Height = fromHeight;
            UpdateLayout();

            var contentBorder = Content as Border;
            if (contentBorder == null)
            {
                SizeToContent = SizeToContent.Height;
                return;
            }

            // Measuring with infinite height gives the content's natural height at the current
            // width. That height is the target of the shrink.
            contentBorder.Measure(new Size(Width, double.PositiveInfinity));
            double targetHeight = contentBorder.DesiredSize.Height + 2;

            var heightAnim = new DoubleAnimation(fromHeight, targetHeight, TimeSpan.FromMilliseconds(350))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            heightAnim.Completed += (_, __) =>
            {
                // Removing the finished animation releases its hold on Height, so SizeToContent
                // can size the window again.
                BeginAnimation(FrameworkElement.HeightProperty, null);
                SizeToContent = SizeToContent.Height;
                if (Owner != null)
                {
                    Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
                    Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
                }
            };
            BeginAnimation(FrameworkElement.HeightProperty, heightAnim);

            // Also animate Top if we have an owner to keep it centered
            if (Owner != null)
            {
                // The window is centred using the target height, not the current one. For example,
                // an owner at Top 100 with height 800 and a target height of 400 gives 100 + (800
                // - 400) / 2 = 300.
                double centeredTop = Owner.Top + (Owner.ActualHeight - targetHeight) / 2;
                var topAnim = new DoubleAnimation(Top, centeredTop, TimeSpan.FromMilliseconds(350))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };
                topAnim.Completed += (_, __) =>
                {
                    // Drop the held animation so the Top set on completion of the height
                    // animation, and any later DragMove, take effect.
                    BeginAnimation(Window.TopProperty, null);
                };
                BeginAnimation(Window.TopProperty, topAnim);
            }
        }
    }
}
