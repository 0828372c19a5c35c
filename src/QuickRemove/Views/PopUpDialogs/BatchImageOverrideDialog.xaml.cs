/*
 * A modal WPF dialog that lets the user choose which processing settings to override for one or
 * more images, and returns the choice as an ImageOverrideSettings. Each setting pairs an override
 * checkbox with a slider or a value checkbox. LoadSettings fills the controls from existing
 * settings, the two change handlers keep the enabled state, the nested option visibility and the
 * value labels in step, and Apply builds a new settings object that holds only the checked
 * overrides. The _isLoading flag mutes the handlers while code sets controls. It starts true and
 * only LoadSettings or Reset All clear it, so LoadSettings should run (even with null) before the
 * dialog is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selmelia.Views.PopUpDialogs
{
    /// <summary>
    /// Batch Image Override Dialog - per-image override settings for the batch window.
    /// Applies the same settings to all selected images.
    /// </summary>
    public partial class BatchImageOverrideDialog : Window
    {
        /// <summary>
        /// The settings created by this dialog
        /// </summary>
        public ImageOverrideSettings Result { get; private set; }

        // Loading guard
        private bool _isLoading = true;
        
        /// <summary>
        /// Number of images that will be affected (for display)
        /// </summary>
        public int ImageCount { get; set; } = 1;

        public BatchImageOverrideDialog()
        {
            // _isLoading is already true here, so any change events raised while the XAML controls
            // are built return early from both handlers.
            InitializeComponent();
        }

        /// <summary>
        /// Load settings into the dialog
        /// </summary>
        public void LoadSettings(ImageOverrideSettings settings, string fileName = null, int imageCount = 1)
        {
            // Guard on: the IsChecked and Value assignments below would otherwise run the change
            // handlers against a half-loaded state.
            _isLoading = true;
            ImageCount = imageCount;
            
            // Update title to show image count
            if (imageCount > 1)
            {
                // When imageCount is 1 and fileName is null or empty, neither branch runs and the
                // title and subtitle keep whatever text they already have.
                txtDialogTitle.Text = $"Override Settings ({imageCount} images)";
                txtDialogSubtitle.Text = "Changes apply to all selected images";
            }
            else if (!string.IsNullOrEmpty(fileName))
            {
                txtDialogTitle.Text = "Per-Image Settings";
                txtDialogSubtitle.Text = fileName;
            }

            // With null settings the controls keep their current state, and the value labels are
            // not refreshed, because this early return skips the OverrideSlider_ValueChanged call
            // at the end.
            if (settings == null)
            {
                _isLoading = false;
                return;
            }

            // Load override flags and values
            if (settings.FeatherRadius.HasValue)
            {
                // Only fields that have a value change the UI: their override box is checked,
                // their control is enabled and the value is copied in. Fields without a value
                // leave their controls untouched rather than unchecking them.
                chkOverrideFeather.IsChecked = true;
                sliderOverrideFeather.IsEnabled = true;
                sliderOverrideFeather.Value = settings.FeatherRadius.Value;
            }

            if (settings.SmoothAmount.HasValue)
            {
                chkOverrideSmooth.IsChecked = true;
                sliderOverrideSmooth.IsEnabled = true;
                sliderOverrideSmooth.Value = settings.SmoothAmount.Value;
            }

            if (settings.Brightness.HasValue)
            {
                chkOverrideBrightness.IsChecked = true;
                sliderOverrideBrightness.IsEnabled = true;
                sliderOverrideBrightness.Value = settings.Brightness.Value;
            }

            if (settings.Contrast.HasValue)
            {
                chkOverrideContrast.IsChecked = true;
                sliderOverrideContrast.IsEnabled = true;
                sliderOverrideContrast.Value = settings.Contrast.Value;
            }

            if (settings.Saturation.HasValue)
            {
                chkOverrideSaturation.IsChecked = true;
                sliderOverrideSaturation.IsEnabled = true;
                sliderOverrideSaturation.Value = settings.Saturation.Value;
            }

            if (settings.AutoEnhance.HasValue)
            {
                chkOverrideAutoEnhance.IsChecked = true;
                chkAutoEnhanceValue.IsEnabled = true;
                chkAutoEnhanceValue.IsChecked = settings.AutoEnhance.Value;
            }

            if (settings.SmartCrop.HasValue)
            {
                chkOverrideSmartCrop.IsChecked = true;
                chkSmartCropValue.IsEnabled = true;
                chkSmartCropValue.IsChecked = settings.SmartCrop.Value;
            }

            if (settings.AddShadow.HasValue)
            {
                chkOverrideShadow.IsChecked = true;
                chkShadowValue.IsEnabled = true;
                chkShadowValue.IsChecked = settings.AddShadow.Value;
                // The nested shadow rows are shown only when the loaded AddShadow value is true,
                // which matches the rule OverrideCheckBox_Changed applies later.
                gridShadowBlur.Visibility = settings.AddShadow.Value ? Visibility.Visible : Visibility.Collapsed;
                gridShadowOpacity.Visibility = settings.AddShadow.Value ? Visibility.Visible : Visibility.Collapsed;
            }

            if (settings.ShadowBlur.HasValue)
            {
                // The nested values are loaded on their own and checking or enabling nothing.
                // BuildSettings writes them back only if the parent override (shadow, outline or
                // reflection) is checked.
                sliderOverrideShadowBlur.Value = settings.ShadowBlur.Value;
            }

            if (settings.ShadowOpacity.HasValue)
            {
                sliderOverrideShadowOpacity.Value = settings.ShadowOpacity.Value;
            }

            if (settings.AddContactShadow.HasValue)
            {
                chkOverrideContactShadow.IsChecked = true;
                chkContactShadowValue.IsEnabled = true;
                chkContactShadowValue.IsChecked = settings.AddContactShadow.Value;
            }

            if (settings.AddOutline.HasValue)
            {
                chkOverrideOutline.IsChecked = true;
                chkOutlineValue.IsEnabled = true;
                chkOutlineValue.IsChecked = settings.AddOutline.Value;
                gridOutlineThickness.Visibility = settings.AddOutline.Value ? Visibility.Visible : Visibility.Collapsed;
            }

            if (settings.OutlineThickness.HasValue)
            {
                sliderOverrideOutlineThickness.Value = settings.OutlineThickness.Value;
            }

            if (settings.AddReflection.HasValue)
            {
                chkOverrideReflection.IsChecked = true;
                chkReflectionValue.IsEnabled = true;
                chkReflectionValue.IsChecked = settings.AddReflection.Value;
                gridReflectionOpacity.Visibility = settings.AddReflection.Value ? Visibility.Visible : Visibility.Collapsed;
            }

            if (settings.ReflectionOpacity.HasValue)
            {
                sliderOverrideReflectionOpacity.Value = settings.ReflectionOpacity.Value;
            }

            // The flag must be cleared before the call below, otherwise the handler returns at
            // once. The handler ignores its arguments, so nulls are passed.
            _isLoading = false;
            OverrideSlider_ValueChanged(null, null);
        }

        /// <summary>
        /// Build ImageOverrideSettings from current UI state
        /// </summary>
        private ImageOverrideSettings BuildSettings()
        {
            // A new object is built on each call. Fields whose override box is not checked are
            // never assigned here.
            var settings = new ImageOverrideSettings();

            // IsChecked is bool?, so '== true' treats both unchecked and indeterminate (null) as
            // off. The int casts truncate, so a slider at 7.8 stores 7, while the float fields
            // keep the fraction.
            if (chkOverrideFeather.IsChecked == true)
                settings.FeatherRadius = (int)sliderOverrideFeather.Value;

            if (chkOverrideSmooth.IsChecked == true)
                settings.SmoothAmount = (int)sliderOverrideSmooth.Value;

            if (chkOverrideBrightness.IsChecked == true)
                settings.Brightness = (float)sliderOverrideBrightness.Value;

            if (chkOverrideContrast.IsChecked == true)
                settings.Contrast = (float)sliderOverrideContrast.Value;

            if (chkOverrideSaturation.IsChecked == true)
                settings.Saturation = (float)sliderOverrideSaturation.Value;

            if (chkOverrideAutoEnhance.IsChecked == true)
                settings.AutoEnhance = chkAutoEnhanceValue.IsChecked == true;

            if (chkOverrideSmartCrop.IsChecked == true)
                settings.SmartCrop = chkSmartCropValue.IsChecked == true;

            if (chkOverrideShadow.IsChecked == true)
            {
                settings.AddShadow = chkShadowValue.IsChecked == true;
                // Blur and opacity are stored whenever the shadow override is checked, even if the
                // shadow value itself is false.
                settings.ShadowBlur = (float)sliderOverrideShadowBlur.Value;
                settings.ShadowOpacity = (float)sliderOverrideShadowOpacity.Value;
            }

            if (chkOverrideContactShadow.IsChecked == true)
                settings.AddContactShadow = chkContactShadowValue.IsChecked == true;

            if (chkOverrideOutline.IsChecked == true)
            {
                settings.AddOutline = chkOutlineValue.IsChecked == true;
                settings.OutlineThickness = (int)sliderOverrideOutlineThickness.Value;
                // Outline opacity has no control in this dialog: it is set to 100 whenever the
                // outline override is checked.
                settings.OutlineOpacity = 100f;
            }

            if (chkOverrideReflection.IsChecked == true)
            {
                settings.AddReflection = chkReflectionValue.IsChecked == true;
                settings.ReflectionOpacity = (float)sliderOverrideReflectionOpacity.Value;
            }

            return settings;
        }

        #region Event Handlers

        private void OverrideCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Skipped while LoadSettings or Reset All are setting controls, because they set these
            // states themselves.
            if (_isLoading) return;

            // Enable/disable corresponding sliders and value checkboxes
            sliderOverrideFeather.IsEnabled = chkOverrideFeather.IsChecked == true;
            // Every state is recomputed from all the checkboxes and not from the sender, so one
            // handler can serve every override and value checkbox, and the order of events does
            // not matter.
            sliderOverrideSmooth.IsEnabled = chkOverrideSmooth.IsChecked == true;
            sliderOverrideBrightness.IsEnabled = chkOverrideBrightness.IsChecked == true;
            sliderOverrideContrast.IsEnabled = chkOverrideContrast.IsChecked == true;
            sliderOverrideSaturation.IsEnabled = chkOverrideSaturation.IsChecked == true;

            chkAutoEnhanceValue.IsEnabled = chkOverrideAutoEnhance.IsChecked == true;
            chkSmartCropValue.IsEnabled = chkOverrideSmartCrop.IsChecked == true;
            chkShadowValue.IsEnabled = chkOverrideShadow.IsChecked == true;
            chkContactShadowValue.IsEnabled = chkOverrideContactShadow.IsChecked == true;
            chkOutlineValue.IsEnabled = chkOverrideOutline.IsChecked == true;
            chkReflectionValue.IsEnabled = chkOverrideReflection.IsChecked == true;

            // Show/hide nested options for 3D effects
            bool shadowEnabled = chkOverrideShadow.IsChecked == true && chkShadowValue.IsChecked == true;
            // A nested row needs both boxes checked. For example, with the shadow override on but
            // the shadow value off, the blur and opacity rows are collapsed.
            gridShadowBlur.Visibility = shadowEnabled ? Visibility.Visible : Visibility.Collapsed;
            gridShadowOpacity.Visibility = shadowEnabled ? Visibility.Visible : Visibility.Collapsed;

            bool outlineEnabled = chkOverrideOutline.IsChecked == true && chkOutlineValue.IsChecked == true;
            gridOutlineThickness.Visibility = outlineEnabled ? Visibility.Visible : Visibility.Collapsed;

            bool reflectionEnabled = chkOverrideReflection.IsChecked == true && chkReflectionValue.IsChecked == true;
            gridReflectionOpacity.Visibility = reflectionEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The sender and e arguments are never read, so LoadSettings and Reset All call this
        /// directly with nulls to refresh every label at once.
        /// </summary>
        private void OverrideSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading) return;

            // Update value displays
            if (txtOverrideFeather != null) txtOverrideFeather.Text = ((int)sliderOverrideFeather.Value).ToString();
            // Each label shows the slider value truncated to an int, so 12.9 displays as 12. The
            // two opacity labels add a percent sign, so 40 displays as "40%".
            if (txtOverrideSmooth != null) txtOverrideSmooth.Text = ((int)sliderOverrideSmooth.Value).ToString();
            if (txtOverrideBrightness != null) txtOverrideBrightness.Text = ((int)sliderOverrideBrightness.Value).ToString();
            if (txtOverrideContrast != null) txtOverrideContrast.Text = ((int)sliderOverrideContrast.Value).ToString();
            if (txtOverrideSaturation != null) txtOverrideSaturation.Text = ((int)sliderOverrideSaturation.Value).ToString();

            if (txtOverrideShadowBlur != null) txtOverrideShadowBlur.Text = ((int)sliderOverrideShadowBlur.Value).ToString();
            if (txtOverrideShadowOpacity != null) txtOverrideShadowOpacity.Text = $"{(int)sliderOverrideShadowOpacity.Value}%";
            if (txtOverrideOutlineThickness != null) txtOverrideOutlineThickness.Text = ((int)sliderOverrideOutlineThickness.Value).ToString();
            if (txtOverrideReflectionOpacity != null) txtOverrideReflectionOpacity.Text = $"{(int)sliderOverrideReflectionOpacity.Value}%";
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // Result is assigned only here, so after Cancel it stays null. Callers should read it
            // only when ShowDialog returns true.
            Result = BuildSettings();
            // DialogResult becomes the value ShowDialog returns to the caller. Cancel sets false
            // on the same path.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnResetAll_Click(object sender, RoutedEventArgs e)
        {
            // The guard keeps each unchecking below from running OverrideCheckBox_Changed midway.
            // All the enabled and visible states are set explicitly further down.
            _isLoading = true;

            // Uncheck all override flags
            chkOverrideFeather.IsChecked = false;
            chkOverrideSmooth.IsChecked = false;
            chkOverrideBrightness.IsChecked = false;
            chkOverrideContrast.IsChecked = false;
            chkOverrideSaturation.IsChecked = false;
            chkOverrideAutoEnhance.IsChecked = false;
            chkOverrideSmartCrop.IsChecked = false;
            chkOverrideShadow.IsChecked = false;
            chkOverrideContactShadow.IsChecked = false;
            chkOverrideOutline.IsChecked = false;
            chkOverrideReflection.IsChecked = false;

            // Reset sliders to defaults and disable them
            sliderOverrideFeather.Value = 0;
            // The five main sliders go back to 0 and are disabled, matching their now unchecked
            // override boxes.
            sliderOverrideFeather.IsEnabled = false;
            sliderOverrideSmooth.Value = 0;
            sliderOverrideSmooth.IsEnabled = false;
            sliderOverrideBrightness.Value = 0;
            sliderOverrideBrightness.IsEnabled = false;
            sliderOverrideContrast.Value = 0;
            sliderOverrideContrast.IsEnabled = false;
            sliderOverrideSaturation.Value = 0;
            sliderOverrideSaturation.IsEnabled = false;

            // Reset value checkboxes
            chkAutoEnhanceValue.IsChecked = false;
            chkAutoEnhanceValue.IsEnabled = false;
            chkSmartCropValue.IsChecked = false;
            chkSmartCropValue.IsEnabled = false;
            chkShadowValue.IsChecked = false;
            chkShadowValue.IsEnabled = false;
            // The nested sliders reset to 12, 40, 4 and 40 rather than 0. They are not disabled;
            // their rows are collapsed below instead.
            sliderOverrideShadowBlur.Value = 12;
            sliderOverrideShadowOpacity.Value = 40;
            chkContactShadowValue.IsChecked = false;
            chkContactShadowValue.IsEnabled = false;
            chkOutlineValue.IsChecked = false;
            chkOutlineValue.IsEnabled = false;
            sliderOverrideOutlineThickness.Value = 4;
            chkReflectionValue.IsChecked = false;
            chkReflectionValue.IsEnabled = false;
            sliderOverrideReflectionOpacity.Value = 40;

            // Hide nested options
            gridShadowBlur.Visibility = Visibility.Collapsed;
            gridShadowOpacity.Visibility = Visibility.Collapsed;
            gridOutlineThickness.Visibility = Visibility.Collapsed;
            gridReflectionOpacity.Visibility = Visibility.Collapsed;

            // The guard is cleared before the refresh call, since OverrideSlider_ValueChanged
            // returns early while it is set.
            _isLoading = false;

            // Refresh value displays
            OverrideSlider_ValueChanged(null, null);
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so other buttons routed to
            // this handler are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        #endregion
    }
}
