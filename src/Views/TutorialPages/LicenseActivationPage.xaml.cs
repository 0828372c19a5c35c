using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System;
using Selmelia.Utilities;

namespace Selmelia.Views.TutorialPages
{
    public partial class LicenseActivationPage : UserControl
    {
        private double _cooldownSeconds = 5;
        private StackPanel? _licenseInputArea;
        private System.Windows.Controls.Border? _licenseBenefitsBorder;
        private TextBlock? _successMessageText;
        private System.Windows.Threading.DispatcherTimer? _cooldownTimer;
        private double _cooldownRemaining;

        // Helper method
        public string T(string key, params object[] args)
        {
            var format = LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(format, args) : format;
        }

        public LicenseActivationPage()
        {
            InitializeComponent();
            
            // Get reference to the controls using the name in the XAML
            _licenseInputArea = FindName("LicenseInputArea") as StackPanel;
            _licenseBenefitsBorder = FindName("LicenseBenefitsBorder") as System.Windows.Controls.Border;
            _successMessageText = FindName("SuccessMessageText") as TextBlock;
            
            // Initialize timer for countdown
            _cooldownTimer = new System.Windows.Threading.DispatcherTimer();
            _cooldownTimer.Interval = TimeSpan.FromSeconds(0.1); // Update every 100ms
            _cooldownTimer.Tick += CooldownTimer_Tick;
            
            // Initially hide the progress bar
            LicenseCooldownProgress.Visibility = Visibility.Collapsed;
            
            // Initially hide the success message
            if (_successMessageText != null)
                _successMessageText.Visibility = Visibility.Collapsed;
            
            // Check for existing license
            CheckExistingLicense();
            
            // Subscribe to language changes
            LocalizationManager.LanguageChanged += LocalizationManager_LanguageChanged;
            
            // Update translations after controls are loaded
            this.Loaded += (s, e) =>
            {
                UpdateTranslations();
            };
        }
        
        private void LocalizationManager_LanguageChanged()
        {
            // Update all UI text when language changes
            UpdateTranslations();
        }

        private void UpdateTranslations()
        {
            // Update status and license type based on current license
            try
            {
                var app = (App)System.Windows.Application.Current;
                var licenseManager = app.LicenseManager;
                if (licenseManager != null && licenseManager.CurrentLicense != null)
                {
                    if (licenseManager.CurrentLicense.IsValid)
                    {
                        txtLicenseStatus.Text = T("Licensed");
                        txtLicenseType.Text = T(licenseManager.CurrentLicense.LicenseType);
                    }
                    else
                    {
                        txtLicenseStatus.Text = T("Not Licensed");
                        txtLicenseType.Text = T("Free");
                    }
                }
                else
                {
                    txtLicenseStatus.Text = T("Not Licensed");
                    txtLicenseType.Text = T("Free");
                }
            }
            catch (Exception)
            {
                // If we can't update, it's not critical
            }
            
            // Update button content if it's in default state
            if (btnActivateLicense != null && btnActivateLicense.IsEnabled)
            {
                btnActivateLicense.Content = T("Activate License");
            }
        }

        private void CheckExistingLicense()
        {
            try
            {
                var app = (App)System.Windows.Application.Current;
                var licenseManager = app.LicenseManager;
                if (licenseManager != null && licenseManager.CurrentLicense != null)
                {
                    if (licenseManager.CurrentLicense.IsValid)
                    {
                        // Update UI to show license status
                        txtLicenseStatus.Text = T("Licensed");
                        txtLicenseType.Text = licenseManager.CurrentLicense.LicenseType;
                        
                        // Hide the input area with animation
                        HideLicenseInputArea();
                    }
                    else
                    {
                        txtLicenseStatus.Text = T("Not Licensed");
                        txtLicenseType.Text = T("Free");
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail during initialization
            }
        }
        
        private void HideLicenseInputArea()
        {
            // Animate the hiding of the input area
            if (_licenseInputArea != null)
            {
                var fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                fadeOut.Completed += (s, e) => {
                    _licenseInputArea.Visibility = Visibility.Collapsed;
                    
                    // Show the success message with animation
                    if (_successMessageText != null)
                    {
                        _successMessageText.Visibility = Visibility.Visible;
                        var fadeIn = new DoubleAnimation
                        {
                            From = 0,
                            To = 1,
                            Duration = TimeSpan.FromSeconds(0.5)
                        };
                        _successMessageText.BeginAnimation(OpacityProperty, fadeIn);
                    }
                    
                    // Shrink the license benefits section to save vertical space
                    if (_licenseBenefitsBorder != null)
                    {
                        var heightAnimation = new DoubleAnimation
                        {
                            From = _licenseBenefitsBorder.ActualHeight,
                            To = 300, // Larger size to accommodate all benefits and success message
                            Duration = TimeSpan.FromSeconds(0.5)
                        };
                        _licenseBenefitsBorder.BeginAnimation(HeightProperty, heightAnimation);
                    }
                };
                _licenseInputArea.BeginAnimation(OpacityProperty, fadeOut);
            }
            
            // Also hide the footer message at the bottom
            if (txtFooterMessage != null)
            {
                var footerFadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                footerFadeOut.Completed += (s, e) => {
                    txtFooterMessage.Visibility = Visibility.Collapsed;
                };
                txtFooterMessage.BeginAnimation(OpacityProperty, footerFadeOut);
            }
        }
        
        private void CooldownTimer_Tick(object sender, EventArgs e)
        {
            _cooldownRemaining -= _cooldownTimer.Interval.TotalSeconds;
            
            // Update progress bar (100 = full, 0 = empty)
            double progress = (_cooldownRemaining / _cooldownSeconds) * 100;
            LicenseCooldownProgress.Value = progress;
            
            // Check if cooldown is finished
            if (_cooldownRemaining <= 0)
            {
                _cooldownTimer.Stop();
                
                // Re-enable button and restore opacity
                btnActivateLicense.IsEnabled = true;
                btnActivateLicense.Opacity = 1;
                
                // Hide progress bar
                LicenseCooldownProgress.Visibility = Visibility.Collapsed;
                
                // Restore button text
                btnActivateLicense.Content = T("Activate License");
            }
        }
        
        private void StartCooldown()
        {
            // Initialize and disable button
            _cooldownRemaining = _cooldownSeconds;
            btnActivateLicense.IsEnabled = false;
            btnActivateLicense.Opacity = 0.5;
            
            // Keep button text as "Activate License" during cooldown
            btnActivateLicense.Content = T("Activate License");
            
            // Set progress bar
            LicenseCooldownProgress.Value = 100;
            LicenseCooldownProgress.Visibility = Visibility.Visible;
            
            // Start timer
            _cooldownTimer.Start();
        }

        private void SetStatus(string message)
        {
            try
            {
                // Get the main window instance
                var mainWindow = Window.GetWindow(this) as MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.SetStatus(message);
                }
            }
            catch (Exception)
            {
                // Failed to set status, but not critical.
            }
        }

        private async void btnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            string licenseKey = txtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(licenseKey))
            {
                string message = T("Please enter a license key");
                SetStatus(message);
                return;
            }

            // Disable activation button while processing
            btnActivateLicense.IsEnabled = false;
            
            // No animation needed for the text change
            btnActivateLicense.Content = T("Activating...");

            SetStatus(T("Activating license..."));

            try
            {
                // Get the app instance to access license manager
                var app = (App)System.Windows.Application.Current;
                
                // Use the license manager to activate the license
                var result = await app.LicenseManager.ActivateLicense(licenseKey);
                
                if (result.IsValid)
                {
                    // Success message
                    string message = T("{0} License Activated!", result.LicenseType);
                    SetStatus(message);
                    
                    // Update UI to show license status
                    txtLicenseStatus.Text = T("Licensed");
                    txtLicenseType.Text = result.LicenseType;
                    
                    // Hide the input area with animation
                    HideLicenseInputArea();
                    
                    // Refresh theme options to show newly available themes
                    var tutorialWindow = Window.GetWindow(this) as TutorialWindow;
                    if (tutorialWindow != null)
                    {
                        tutorialWindow.RefreshThemeOptions();
                    }
                    
                    // Update window title if we're using a main window
                    var mainWindow = Window.GetWindow(this)?.Owner as MainWindow;
                    if (mainWindow != null)
                    {
                        mainWindow.UpdateWindowTitle(result.LicenseType);
                    }
                    
                    // No cooldown for successful activation as per requirements
                    if (result.LicenseType == "Basic" || result.LicenseType == "Free")
                    {
                        btnActivateLicense.IsEnabled = true;
                        btnActivateLicense.Content = T("Activate License");
                    }
                }
                else
                {
                    // Error message
                    string message = T("License activation failed: {0}", result.ErrorMessage);
                    SetStatus(message);
                    
                    // Start cooldown for error only as per requirements
                    StartCooldown();
                }
            }
            catch (Exception ex)
            {
                string logMsg = T("An error occurred during license activation: {0}", ex.Message);
            
                // User-friendly message with more details
                string message = T("An error occurred: {0}", ex.Message);
                SetStatus(message);
                
                // Start cooldown for exception errors as well
                StartCooldown();
            }
        }
    }
} 
