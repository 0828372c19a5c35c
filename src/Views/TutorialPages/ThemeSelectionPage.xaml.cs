using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using Selmelia.Utilities;

namespace Selmelia.Views.TutorialPages
{
    /// <summary>
    /// Interaction logic for ThemeSelectionPage.xaml
    /// </summary>
    public partial class ThemeSelectionPage : UserControl
    {
        // Holds the license requirements for each theme
        internal static readonly Dictionary<string, string> ThemeRequirements = new Dictionary<string, string>
        {
            // Free themes
            { "Dark", "Free" },
            { "Light", "Free" },
            { "Night", "Free" },
            { "Blue", "Free" },
            { "Purple", "Free" },
            { "Crimson", "Free" },
            { "Aqua Ripples", "Free" },
            { "Rainy Day", "Free" },
            
            // Basic themes
            { "Sunset", "Basic" },
            { "Blossom", "Basic" },
            { "Lime", "Basic" },
            { "Lavender", "Basic" },
            { "Silver", "Basic" },
            { "Starlight", "Basic" },
            
            // Pro themes
            { "Emerald", "Pro" },
            { "Ocean", "Pro" },
            { "Violet", "Pro" },
            { "Champagne", "Pro" },
            { "Gold", "Pro" },
            { "Cosmos", "Pro" },
            { "Meteor Shower", "Pro" }
        };
        
        public ThemeSelectionPage()
        {
            InitializeComponent();
            
            // Populate themes with license-based restrictions
            PopulateThemes();
            
            // Setup event handlers
            this.Loaded += ThemeSelectionPage_Loaded;
            this.Unloaded += ThemeSelectionPage_Unloaded;
        }
        
        private void ThemeSelectionPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Repopulate themes based on current license status
            PopulateThemes();
            
            // Subscribe to language changes
            LocalizationManager.LanguageChanged += OnLanguageChanged;
        }
        
        private void ThemeSelectionPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from language changes to prevent memory leaks
            LocalizationManager.LanguageChanged -= OnLanguageChanged;
        }
        
        private void OnLanguageChanged()
        {
            // Repopulate themes when language changes
            PopulateThemes();
        }
        
        /// <summary>
        /// Populates the theme combo box based on license status
        /// </summary>
        private void PopulateThemes()
        {
            // Store the currently selected theme identifier
            string currentSelection = null;
            if (cmbTheme.SelectedItem is ComboBoxItem selectedItem)
            {
                currentSelection = selectedItem.Uid;
            }
            
            // Clear existing items
            cmbTheme.Items.Clear();
            
            // Get current license type
            string currentLicenseType = "Free";
            try
            {
                var app = (App)System.Windows.Application.Current;
                var licenseManager = app.LicenseManager;
                if (licenseManager != null && licenseManager.CurrentLicense != null && licenseManager.CurrentLicense.IsValid)
                {
                    currentLicenseType = licenseManager.CurrentLicense.LicenseType;
                }
            }
            catch (Exception)
            {
                // If we can't get the license, default to Free
            }
            
            // Add all theme options with indication of license requirement
            foreach (var theme in ThemeRequirements)
            {
                var item = new ComboBoxItem();
                item.Uid = theme.Key; // Store the internal theme name as UID
                
                // Store license requirement in the Tag property
                item.Tag = theme.Value;
                
                // Show the translated theme name
                string themeName = LocalizationManager.Instance.Translate(theme.Key);
                item.Content = themeName;
                
                // If theme requires higher license than current, disable it
                if (!CanUseTheme(theme.Value, currentLicenseType))
                {
                    item.IsEnabled = false;
                    // Translate the tier name separately and add it to the display
                    string tierName = LocalizationManager.Instance.Translate(theme.Value);
                    item.Content = themeName + " (" + tierName + " only)";
                }
                
                // Add the item to the combo box
                cmbTheme.Items.Add(item);
            }
            
            // Restore the previously selected theme if possible
            bool themeRestored = false;
            if (!string.IsNullOrEmpty(currentSelection))
            {
                foreach (ComboBoxItem item in cmbTheme.Items)
                {
                    if (item.Uid == currentSelection)
                    {
                        cmbTheme.SelectedItem = item;
                        themeRestored = true;
                        break;
                    }
                }
            }
            
            // If we couldn't restore the previous selection, select the default Dark theme
            if (!themeRestored)
            {
                foreach (ComboBoxItem item in cmbTheme.Items)
                {
                    if (item.Uid == "Dark")
                    {
                        cmbTheme.SelectedItem = item;
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Checks if a theme can be used based on license level
        /// </summary>
        /// <param name="requiredLicense">Theme's required license level</param>
        /// <param name="currentLicense">User's current license level</param>
        /// <returns>True if theme can be used, false otherwise</returns>
        private bool CanUseTheme(string requiredLicense, string currentLicense)
        {
            // Free tier users can only use Free themes
            if (currentLicense == "Free" && requiredLicense != "Free")
                return false;
                
            // Basic tier users can use Free and Basic themes
            if (currentLicense == "Basic" && requiredLicense == "Pro")
                return false;
                
            // Pro tier users can use all themes
            return true;
        }

        private void cmbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbTheme.SelectedItem is ComboBoxItem selectedItem)
            {
                // Get the theme name from the Uid attribute or content
                string themeName = selectedItem.Uid;
                if (string.IsNullOrEmpty(themeName))
                {
                    // For backward compatibility, extract name from content
                    themeName = selectedItem.Content.ToString().Split(' ')[0];
                }
                
                // Save the theme name in application properties for persistence between windows
                System.Windows.Application.Current.Properties["SelectedTheme"] = themeName;
                
                // Apply the theme
                ((App)System.Windows.Application.Current).ApplyTheme(themeName);
                
                // Animate the theme saved text
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5));
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5)) { BeginTime = TimeSpan.FromSeconds(2) };
                
                ThemeSavedText.BeginAnimation(OpacityProperty, fadeIn);
                ThemeSavedText.BeginAnimation(OpacityProperty, fadeOut, HandoffBehavior.Compose);
            }
        }
        
        // Override style for the dropdown list
        private void cmbTheme_DropDownOpened(object sender, EventArgs e)
        {
            // Schedule after popup is rendered
            Dispatcher.BeginInvoke(new Action(() => {
                // Try to find the scrollviewer in the dropdown and force it to scroll to top
                if (cmbTheme.Template?.FindName("DropDownScrollViewer", cmbTheme) is ScrollViewer scrollViewer)
                {
                    scrollViewer.ScrollToTop();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Method to refresh theme options after license activation/change
        public void RefreshThemeOptions()
        {
            // Repopulate the themes in the combo box
            PopulateThemes();
        }
    }
} 
