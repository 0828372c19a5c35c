/*
 * Hosts the settings popup, which loads the stored settings once, fills its controls from them and
 * writes each user change straight back through UserSettings.SaveSettings. The _isInitializing
 * flag stays true while controls are filled, so every change handler ignores the events that setup
 * raises. Themes, Auto Remove on Drop and the output name pattern are gated by license tier, and a
 * confirmed language change saves, unpacks the language's resource file if needed and restarts the
 * process. Opening fades in, and every close path, whether a button, Close() or a click on the
 * owner window, goes through one fade-out that then closes for real.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class SettingsPopup : Window
    {
        /// <summary>
        /// True while the fade-out runs; CloseWithAnimation uses it to ignore repeat requests and
        /// OnClosing uses it to let the close through.
        /// </summary>
        private bool _isClosingWithAnimation;
        /// <summary>
        /// Set only after the fade-out finishes, so the Close() made then is not cancelled and
        /// faded a second time.
        /// </summary>
        private bool _allowImmediateClose;
        private bool _isShowingNativeDialog;

        /// <summary>
        /// One SettingsData instance for the popup's whole life; every handler edits it and saves
        /// all of it, not just the changed field.
        /// </summary>
        private SettingsData settings;
        /// <summary>
        /// The language in effect, used to spot a real change and to reselect the old item when the
        /// user declines the restart.
        /// </summary>
        private string _currentLanguageCode;
        /// <summary>
        /// Stays "Free" unless a valid license is found; the theme checks compare it against
        /// "Basic", "Pro" and "Enterprise".
        /// </summary>
        private string _currentLicenseType = "Free";
        /// <summary>
        /// Stays true until InitializeControls has run, so the SelectionChanged, Changed and
        /// TextChanged events raised while filling controls do not save or prompt.
        /// </summary>
        private bool _isInitializing = true;

        public SettingsPopup()
        {
            // Controls must exist before settings are pushed into them below.
            InitializeComponent();

            // Load settings
            settings = UserSettings.LoadSettings();

            // A missing preferred language falls back to "en-US", which is also the code compared
            // on later selections.
            _currentLanguageCode = settings.PreferredLanguage ?? "en-US";

            // Get current license type for theme gating
            try
            {
                // Any failure here, including Application.Current not being an App, is swallowed
                // and leaves the tier at "Free".
                var app = (App)Application.Current;
                var licenseManager = app.LicenseManager;
                if (licenseManager?.CurrentLicense != null && licenseManager.CurrentLicense.IsValid)
                {
                    _currentLicenseType = licenseManager.CurrentLicense.LicenseType ?? "Free";
                }
            }
            catch { }

            // Initialize controls with settings
            InitializeControls();

            // Clear initialization flag — all events set after this point are genuine user actions
            _isInitializing = false;

            // Gate checkbox states that depend on license (event handlers now active)
            UpdateGatedControlStates();

            // Handlers are attached last, so fading and closing logic only applies once
            // construction has completed.
            Loaded += OnLoaded;
            Closing += OnClosing;
            Deactivated += OnDeactivated;
        }

        /// <summary>
        /// Selects the item matching each stored value; when no item matches, that box is left with
        /// no selection.
        /// </summary>
        private void InitializeControls()
        {
            // Language: the list of the first-run tutorial's WelcomePage
            TutorialPages.WelcomePage.PopulateLanguages(cmbLanguage);
            // Items are matched by Tag, the language code, ignoring case.
            foreach (System.Windows.Controls.ComboBoxItem item in cmbLanguage.Items)
            {
                if (item.Tag is string tag && string.Equals(tag, _currentLanguageCode, StringComparison.OrdinalIgnoreCase))
                {
                    cmbLanguage.SelectedItem = item;
                    break;
                }
            }

            // Theme: the themes of ThemeSelectionPage, each with its tier
            foreach (var theme in TutorialPages.ThemeSelectionPage.ThemeRequirements)
            {
                // Uid keeps the untranslated theme key for matching and saving, Content shows the
                // translated name, and Tag holds the tier string that gating reads.
                cmbTheme.Items.Add(new System.Windows.Controls.ComboBoxItem { Uid = theme.Key, Content = LocalizationManager.Instance.Translate(theme.Key), Tag = theme.Value });
            }
            foreach (System.Windows.Controls.ComboBoxItem item in cmbTheme.Items)
            {
                // Uid is preferred because Content is translated and would not match the stored
                // key in another language.
                var itemValue = item.Uid ?? item.Content?.ToString();
                if (string.Equals(itemValue, settings.Theme, StringComparison.OrdinalIgnoreCase))
                {
                    cmbTheme.SelectedItem = item;
                    break;
                }
            }

            // Auto remove, GPU Acceleration and previews
            chkAutoRemoveOnDrop.IsChecked = settings.AutoRemoveOnDrop;
            // These assignments may raise the Changed handlers, which return at once because
            // _isInitializing is still true.
            chkGPUAcceleration.IsChecked = settings.EnableGPUAcceleration;
            chkDisableAllPreviews.IsChecked = settings.DisableAllPreviews;

            // Automatic Updates
            chkAutomaticUpdates.IsChecked = (settings.AutoUpdateBehavior ?? "Automatic") == "Automatic";

            // Comfort Mode and Error Reporting
            chkComfortMode.IsChecked = settings.ComfortMode;
            chkSendErrorReports.IsChecked = settings.SendErrorReports;

            // These three values are written and saved every time the popup opens, whatever was
            // stored before.
            settings.ReduceMotion = false;
            settings.SmoothScroll = true;
            settings.AutoLivePreview = true;
            UserSettings.SaveSettings(settings);
            SmoothScrollBehavior.IsGloballyEnabled = true;

            foreach (System.Windows.Controls.ComboBoxItem item in cmbUpscaleModelImage.Items)
            {
                // A null image model falls back to "Quality", the same default the reset button
                // uses.
                if (item.Tag is string tag && string.Equals(tag, settings.UpscaleModelImage ?? "Quality", StringComparison.OrdinalIgnoreCase))
                {
                    cmbUpscaleModelImage.SelectedItem = item;
                    break;
                }
            }

            foreach (System.Windows.Controls.ComboBoxItem item in cmbUpscaleModelVideo.Items)
            {
                // A null video model falls back to "Fast", matching the reset default.
                if (item.Tag is string tag && string.Equals(tag, settings.UpscaleModelVideo ?? "Fast", StringComparison.OrdinalIgnoreCase))
                {
                    cmbUpscaleModelVideo.SelectedItem = item;
                    break;
                }
            }

            txtOutputPattern.Text = settings.OutputFilePattern ?? "{original}_nobg";
            // The preview is built from the stored value, which may be null even though the text
            // box shows the default.
            txtOutputPatternPreview.Text = "Preview: " + FileNameFormatter.Preview(settings.OutputFilePattern);

            // Gray out themes that exceed the current license tier
            UpdateThemeAvailability();
        }

        public void UpdateGatedControlStates()
        {
            // Opacity is only a visual hint; the actual blocking happens in the Changed and
            // TextChanged handlers.
            double gatedOpacity = LicenseGateHelper.IsBasicOrHigher() ? 1.0 : 0.5;
            if (chkAutoRemoveOnDrop != null) chkAutoRemoveOnDrop.Opacity = gatedOpacity;
            if (txtOutputPattern != null) txtOutputPattern.Opacity = gatedOpacity;
        }

        private void UpdateThemeAvailability()
        {
            // Enterprise counts as Pro, and Pro counts as Basic. With "Basic", Free and Basic
            // themes stay enabled, Pro themes are disabled, and any other tier string is disabled
            // too.
            bool isPro = _currentLicenseType == "Pro" || _currentLicenseType == "Enterprise";
            bool isBasic = _currentLicenseType == "Basic" || isPro;

            foreach (System.Windows.Controls.ComboBoxItem item in cmbTheme.Items)
            {
                string requiredTier = item.Tag as string ?? "Free";
                bool available = requiredTier switch
                {
                    "Free" => true,
                    "Basic" => isBasic,
                    "Pro" => isPro,
                    _ => false
                };
                item.IsEnabled = available;
            }
        }

        private void DragHandle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BeginFadeIn();
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Second pass after the fade-out, or a close while fading: let the window close.
            if (_allowImmediateClose || _isClosingWithAnimation)
            {
                return;
            }

            // The first close request is cancelled and replaced by the fade-out, which calls
            // Close() again when it ends.
            e.Cancel = true;
            CloseWithAnimation();
        }

        private void OnDeactivated(object? sender, EventArgs e)
        {
            // If a native Windows dialog (e.g., BrowseFolder folder picker) is open,
            // ignore deactivation so it doesn't close the popup and bounce the user
            // back to the MainWindow.
            if (_isShowingNativeDialog) return;

            // Close settings only when the user clicks on the owner window
            if (!_isClosingWithAnimation && !IsActive)
            {
                // Only closes when the mouse lies inside the owner's client area, so switching to
                // another application leaves the popup open.
                if (Owner is MainWindow ownerWindow)
                {
                    // The position is in screen coordinates; PointFromScreen converts it to the
                    // owner's coordinates so it can be tested against a rect anchored at 0,0.
                    var mousePos = System.Windows.Forms.Control.MousePosition;
                    var ownerRect = new System.Windows.Rect(
                        0,
                        0,
                        ownerWindow.ActualWidth,
                        ownerWindow.ActualHeight);

                    if (ownerRect.Contains(ownerWindow.PointFromScreen(new System.Windows.Point(mousePos.X, mousePos.Y))))
                    {
                        CloseWithAnimation();
                    }
                }
            }
        }

        private void BeginFadeIn()
        {
            // Starts from fully transparent so the window does not flash at full opacity before
            // the animation.
            Opacity = 0;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            BeginAnimation(OpacityProperty, fadeIn);
        }

        private void CloseWithAnimation()
        {
            if (_isClosingWithAnimation)
            {
                return;
            }

            _isClosingWithAnimation = true; // prevent re-entry
            // Fades from the current opacity, so closing during the fade-in does not jump back to
            // 1 first.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                // Both flags are set before Close() because Close() runs OnClosing synchronously
                // and reads them.
                _isClosingWithAnimation = false; // clear before Close() triggers OnClosing
                _allowImmediateClose = true; // allow Close() to go through without re-entering animation
                Close();
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Resets controls and the settings object separately; the explicit writes below keep
            // the saved file at the defaults whatever the control events do. Comfort Mode is left
            // as it is.
            chkAutoRemoveOnDrop.IsChecked = false; // Always Off by default (gated)
            chkGPUAcceleration.IsChecked = true; // GPU Acceleration default is On
            chkDisableAllPreviews.IsChecked = false; // Default is Off
            chkAutomaticUpdates.IsChecked = true; // Default is Automatic
            chkSendErrorReports.IsChecked = true; // Default is On
            txtOutputPattern.Text = "{original}_nobg";
            // Tags are compared with exact case here, unlike the case-insensitive match used when
            // loading.
            foreach (System.Windows.Controls.ComboBoxItem item in cmbUpscaleModelImage.Items)
            {
                if (item.Tag is string tag && tag == "Quality")
                {
                    cmbUpscaleModelImage.SelectedItem = item;
                    break;
                }
            }

            foreach (System.Windows.Controls.ComboBoxItem item in cmbUpscaleModelVideo.Items)
            {
                if (item.Tag is string tag && tag == "Fast")
                {
                    cmbUpscaleModelVideo.SelectedItem = item;
                    break;
                }
            }

            // AutoLivePreview, SmoothScroll and ReduceMotion have no control in this popup and are
            // reset only through the settings object.
            settings.AutoRemoveOnDrop = false;
            settings.EnableGPUAcceleration = true;
            settings.DisableAllPreviews = false;
            settings.AutoLivePreview = true; // Default
            settings.SmoothScroll = true; // Default
            settings.ReduceMotion = false;
            settings.AutoUpdateBehavior = "Automatic"; // Default
            settings.OutputFilePattern = "{original}_nobg";
            settings.UpscaleModelImage = "Quality";
            settings.UpscaleModelVideo = "Fast";
            UserSettings.SaveSettings(settings);
            SmoothScrollBehavior.IsGloballyEnabled = true;
        }

        private void cmbLanguage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing)
                return;
            // Ignores selections with no item or no string Tag, such as a cleared selection.
            if (cmbLanguage.SelectedItem is not System.Windows.Controls.ComboBoxItem selectedItem || selectedItem.Tag is not string selectedLanguage)
                return;

            // Returns when the language is unchanged, which also stops the revert below from
            // triggering a second prompt.
            if (string.Equals(selectedLanguage, _currentLanguageCode, StringComparison.OrdinalIgnoreCase))
                return;

            // The restart dialog decides whether anything is saved; on a decline the box is put
            // back and nothing is written.
            bool confirmed = ThemedRestartDialog.Show(selectedLanguage);
            if (!confirmed)
            {
                foreach (System.Windows.Controls.ComboBoxItem item in cmbLanguage.Items)
                {
                    if (item.Tag is string tag && string.Equals(tag, _currentLanguageCode, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbLanguage.SelectedItem = item;
                        break;
                    }
                }
                return;
            }

            // The choice is saved before any extraction or restart, so it holds even if those
            // steps fail.
            settings.PreferredLanguage = selectedLanguage;
            UserSettings.SaveSettings(settings);
            _currentLanguageCode = selectedLanguage;

            // Extract the .resx from archive if the selected language is not English,
            // so the app can load it on restart.
            try
            {
                // Codes beginning with "en" skip extraction. For "fr-CA" the loop checks
                // strings.fr-CA.resx, then strings.fr-CA.resx.7z, then the same two for "fr", and
                // stops at the first file found.
                if (!selectedLanguage.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                {
                    string langDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "language");
                    // Try exact code first (e.g. "pt-BR"), then fallback to base language for regional variants
                    string[] codesToTry = selectedLanguage.Contains('-')
                        ? new[] { selectedLanguage, selectedLanguage.Substring(0, selectedLanguage.IndexOf('-')) }
                        : new[] { selectedLanguage };
                    foreach (string code in codesToTry)
                    {
                        string resxPath = System.IO.Path.Combine(langDir, $"strings.{code}.resx");
                        // An existing .resx ends the search before any archive is checked, even
                        // for the broader base code.
                        if (System.IO.File.Exists(resxPath)) break; // Already extracted
                        string archivePath = resxPath + ".7z";
                        if (System.IO.File.Exists(archivePath))
                        {
                            ArchiveHelper.ExtractAndCleanup(archivePath, langDir);
                            break;
                        }
                    }
                }
            }
            catch { }

            // Runs even if extraction threw, because the empty catch above swallows errors.
            RestartApplication();
        }

        private void cmbTheme_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing)
                return;
            if (cmbTheme.SelectedItem is not System.Windows.Controls.ComboBoxItem selectedItem)
                return;

            // Same Uid-then-Content key as used at load, so the saved theme matches on the next
            // open.
            string? selectedTheme = selectedItem.Uid ?? selectedItem.Content?.ToString();
            if (string.IsNullOrEmpty(selectedTheme))
                return;

            // Check license gating — don't allow selecting unavailable themes
            string requiredTier = selectedItem.Tag as string ?? "Free";
            bool isPro = _currentLicenseType == "Pro" || _currentLicenseType == "Enterprise";
            bool isBasic = _currentLicenseType == "Basic" || isPro;

            // Only "Basic" and "Pro" requirements can block here; any other tier string passes,
            // unlike UpdateThemeAvailability, which disables it.
            bool themeAvailable = !(requiredTier == "Pro" && !isPro)
                && !(requiredTier == "Basic" && !isBasic);

            if (!themeAvailable)
            {
                // Revert to Free theme
                foreach (System.Windows.Controls.ComboBoxItem item in cmbTheme.Items)
                {
                    // Selecting the Free item raises SelectionChanged again, and that nested call
                    // saves and applies the Free theme.
                    if ((string)item.Tag == "Free")
                    {
                        cmbTheme.SelectedItem = item;
                        break;
                    }
                }
                return;
            }

            // Save the selected theme as user preference
            settings.Theme = selectedTheme;
            UserSettings.SaveSettings(settings);

            // Call global theme manager
            var app = (App)System.Windows.Application.Current;
            // Applied after saving, so the stored preference and the visible theme agree.
            app.ApplyTheme(selectedTheme);
        }

        private void cmbTheme_DropDownOpened(object sender, EventArgs e)
        {
            if (cmbTheme.SelectedItem != null)
            {
                // The container may not be generated yet, in which case the null check skips
                // scrolling.
                var container = cmbTheme.ItemContainerGenerator.ContainerFromItem(cmbTheme.SelectedItem) as System.Windows.FrameworkElement;
                container?.BringIntoView();
            }
        }

        private void chkAutoRemoveOnDrop_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool value = chkAutoRemoveOnDrop.IsChecked == true;
            // Unchecking is always allowed; only turning it on needs Basic or higher. Setting
            // IsChecked back to false raises this handler again, and that call saves false.
            if (value && !LicenseGateHelper.IsBasicOrHigher())
            {
                chkAutoRemoveOnDrop.IsChecked = false;
                LicenseGateHelper.ShowUpgradePrompt("Auto Remove on Drop", "Basic", this);
                return;
            }
            settings.AutoRemoveOnDrop = value;
            UserSettings.SaveSettings(settings);
        }

        private void chkGPUAcceleration_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            // GPU acceleration is a performance feature available to all independent of license
            settings.EnableGPUAcceleration = chkGPUAcceleration.IsChecked == true;
            UserSettings.SaveSettings(settings);
            // Other parts of the app are notified after the save, so they read the new value.
            App.RaiseGPUSettingChanged();
        }

        private void chkDisableAllPreviews_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            settings.DisableAllPreviews = chkDisableAllPreviews.IsChecked == true;
            UserSettings.SaveSettings(settings);
            App.RaisePreviewSettingsChanged();
        }

        private void chkAutomaticUpdates_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            // Unchecked stores "NotifyOnly"; at load, any value other than "Automatic" leaves the
            // box unchecked.
            settings.AutoUpdateBehavior = chkAutomaticUpdates.IsChecked == true ? "Automatic" : "NotifyOnly";
            UserSettings.SaveSettings(settings);
        }

        private void chkComfortMode_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            settings.ComfortMode = chkComfortMode.IsChecked == true;
            UserSettings.SaveSettings(settings);
        }

        private void chkSendErrorReports_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            settings.SendErrorReports = chkSendErrorReports.IsChecked == true;
            UserSettings.SaveSettings(settings);
        }

        private void cmbUpscaleModelImage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing)
                return;
            // Only a selected item with a string Tag is saved; anything else is ignored.
            if (cmbUpscaleModelImage.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string value)
            {
                settings.UpscaleModelImage = value;
                UserSettings.SaveSettings(settings);
            }
        }

        private void cmbUpscaleModelVideo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing)
                return;
            if (cmbUpscaleModelVideo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string value)
            {
                settings.UpscaleModelVideo = value;
                UserSettings.SaveSettings(settings);
            }
        }

        private void txtOutputPattern_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isInitializing)
                return;
            // TextChanged can arrive before both text boxes are created, so missing controls end
            // the handler.
            if (txtOutputPattern == null || txtOutputPatternPreview == null)
                return;

            var pattern = txtOutputPattern.Text;

            // Plugin gate: non-default pattern requires Basic+
            if (!LicenseGateHelper.IsBasicOrHigher() && pattern != "{original}_nobg")
            {
                // The flag is raised around the reset so the TextChanged it causes returns early
                // instead of checking the pattern again.
                _isInitializing = true;
                txtOutputPattern.Text = "{original}_nobg";
                _isInitializing = false;
                LicenseGateHelper.ShowUpgradePrompt("Output File Name Pattern", "Basic", this);
                return;
            }

            // The preview and the save use the text as typed; an empty pattern is passed on as it
            // is.
            settings.OutputFilePattern = pattern;
            txtOutputPatternPreview.Text = "Preview: " + FileNameFormatter.Preview(pattern);

            UserSettings.SaveSettings(settings);
        }

        private void RestartApplication()
        {
            try
            {
                // Get the exe path reliably: try ProcessPath first, then MainModule
                var exePath = Environment.ProcessPath;
                // Environment.ProcessPath can be null, so the main module's file name is used as a
                // fallback.
                if (string.IsNullOrEmpty(exePath))
                {
                    exePath = Process.GetCurrentProcess().MainModule?.FileName;
                }

                if (!string.IsNullOrEmpty(exePath))
                {
                    // Release the named mutex so the new instance starts cleanly
                    try { ((App)System.Windows.Application.Current).ReleaseMutex(); } catch { }

                    // UseShellExecute lets the shell start the executable by its path.
                    Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
                }
            }
            catch
            {
                // Fall through to normal shutdown
            }
            finally
            {
                // In finally, so the current instance shuts down even when no path was found or
                // the start threw.
                System.Windows.Application.Current.Shutdown();
            }
        }
    }
}
