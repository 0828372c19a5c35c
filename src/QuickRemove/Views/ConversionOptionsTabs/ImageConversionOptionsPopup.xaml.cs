/*
 * Hosts the image conversion settings panel. Each control change is copied into a shared
 * ImageConversionOptions object by SaveCurrentOptions, saved as user defaults through
 * UserSettings, and announced through OptionsApplied. LoadOptions fills the controls from an
 * options object while _isInitializing suppresses those saves, then reapplies the
 * compression/target-size exclusivity rules and license gating. UpdateFormatSupport shows or
 * collapses sections by output format. GetLicenseLevel maps the license type string read in the
 * constructor to a tier, which SetControlAvailability, UpdateSectionHeader and
 * ApplyLicenseGateToSection use to lock controls. Background-removal and upscale controls bypass
 * the options object and write straight to the settings file.
 */
using Selmelia.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Selmelia.Views
{
    /// <summary>
    /// Image conversion options popup control for the conversion window
    /// </summary>
    public partial class ImageConversionOptionsPopup : UserControl
    {
        /// <summary>
        /// Options instance that SaveCurrentOptions writes into and hands to OptionsApplied.
        /// LoadOptions stores the caller's reference instead of copying it, so later saves change
        /// the object the caller passed in. It stays null until LoadOptions runs or the first save
        /// creates a default instance.
        /// </summary>
        private ImageConversionOptions _currentOptions;

        /// <summary>
        /// Raised when any option changes so the parent can update its state in real-time.
        /// </summary>
        public event EventHandler<ImageConversionOptionsEventArgs>? OptionsApplied;
        
        /// <summary>
        /// Flag to prevent saving settings during initial load.
        /// </summary>
        private bool _isInitializing = false;

        /// <summary>
        /// Current user license type - Free, Basic (Creator), Pro, or Enterprise.
        /// </summary>
        private string _currentLicenseType = "";
        /// <summary>
        /// Output formats for which UpdateFormatSupport shows the quality presets, custom
        /// compression and target-size controls. Matching ignores case, so "jpg" and "JPG" behave
        /// the same. Any format outside this set collapses all of those controls together.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _compressionFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            "JPEG", "JPG", "WEBP", "AVIF", "JXL", "HEIC", "HEIF", "PNG", "BMP", "TIFF", "TIF", "GIF", "APNG", "ICO", "CUR", "TGA", "JP2", "J2K"
        };

        /// <summary>
        /// Formats that show chkHighColorFidelity. Every entry here is also in the compression set,
        /// so this checkbox never appears while the compression controls are hidden.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _formatsWithChromaSubsampling = new(StringComparer.OrdinalIgnoreCase)
        {
            "JPEG", "JPG", "WEBP", "AVIF", "JXL", "HEIC", "HEIF", "JP2", "J2K"
        };

        /// <summary>
        /// Formats that make the expHdrTools expander visible. EXR, HDR and RGBE are not in the
        /// compression set, so for them the HDR tools show while the quality and compression
        /// controls stay collapsed.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _hdrFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            "EXR", "HDR", "TIFF", "TIF", "AVIF", "JXL", "RGBE"
        };

        /// <summary>
        /// Formats that make the expAnimation expander visible; every other format collapses it.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _animatedFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            "GIF", "APNG", "WEBP"
        };

        /// <summary>
        /// Formats that show chkTransparency. JPEG, JPG and HEIC are absent, so choosing them hides
        /// the checkbox, but its checked state is kept and SaveCurrentOptions still reads it into
        /// EnableTransparency.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _formatsWithTransparency = new(StringComparer.OrdinalIgnoreCase)
        {
            "PNG", "WEBP", "TIFF", "TIF", "GIF", "APNG", "AVIF", "JXL", "ICO", "CUR", "EXR", "HEIF", "TGA", "JP2", "J2K"
        };

        /// <summary>
        /// Formats that show chkPreserveMetadata. Hiding only changes Visibility, so the
        /// PreserveMetadata value is still saved for formats outside this set.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _formatsWithMetadata = new(StringComparer.OrdinalIgnoreCase)
        {
            "JPEG", "JPG", "PNG", "TIFF", "TIF", "WEBP", "AVIF", "JXL", "HEIC", "HEIF", "JP2", "J2K", "EXR"
        };

        /// <summary>
        /// Wires each control's change event to SaveCurrentOptions behind the _isInitializing
        /// guard, reads the license type, and sets the starting UI state. Controls fetched with
        /// FindName are optional: if the name isn't found, that wiring is skipped. Fields such as
        /// rbQualityLow and cbResizeMode are used directly and must exist in the markup.
        /// </summary>
        public ImageConversionOptionsPopup()
        {
            // Must run first, because every FindName lookup and named field below is null until
            // the markup has been loaded.
            InitializeComponent();
            // Attaches the expander animations once the visual tree exists. Any exception is
            // swallowed, so a failure there can't stop the popup from loading. This Loaded handler
            // is separate from ImageConversionOptionsPopup_Loaded, which is added further down.
            Loaded += (s, e) => { try { Selmelia.Utilities.ExpanderAnimations.AttachToDescendants(this); } catch { } };

            // Ensure UI state is normalized when user toggles the compression checkbox directly
            if (FindName("chkUseCustomCompression") is CheckBox uc)
            {
                // Click is raised only by user interaction, not by setting IsChecked in code. So
                // LoadOptions and btnReset_Click don't reach this handler, and they call
                // UpdateCompressionOptimizeExclusivity themselves.
                uc.Click += (s, e) =>
                {
                    // The enabled states are recomputed even during initialization so they always
                    // match the checkboxes; only the save is gated.
                    UpdateCompressionOptimizeExclusivity();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }

            // Wire compression level slider & label updates
            if (FindName("sldCompressionLevel") is Slider sldComp && FindName("lblCompressionLevel") is TextBlock lblComp)
            {
                // The label shows the truncated integer: a value of 62.8 displays as "62%".
                // SaveCurrentOptions truncates the same way, so the stored CompressionLevel
                // matches the label.
                sldComp.ValueChanged += (s, e) =>
                {
                    lblComp.Text = ((int)sldComp.Value).ToString() + "%";
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }

            // Wire target-size optimization checkbox to also update exclusivity
            if (FindName("chkOptimizeTargetSize") is CheckBox chkTarget)
            {
                // Same pattern as the custom compression checkbox. Toggling target-size
                // optimization re-evaluates which of the two checkboxes is enabled, and locks or
                // unlocks the quality presets.
                chkTarget.Click += (s, e) =>
                {
                    UpdateCompressionOptimizeExclusivity();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }

            // Wire allow resize checkbox event
            if (FindName("chkTargetAllowResize") is CheckBox chkTargetAllowResize)
            {
                // SaveCurrentOptions reads this checkbox back as AllowResizeDuringTargetSize.
                chkTargetAllowResize.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }

            // Wire target size text and unit combo events
            if (FindName("txtTargetSizeKB") is TextBox txtTargetSize)
            {
                // The target size is committed on focus loss rather than on each keystroke, so
                // partly typed values aren't saved. If the text can't be parsed, the previous
                // TargetSizeKB is kept when saving.
                txtTargetSize.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
                txtTargetSize.PreviewTextInput += NumericTextBox_PreviewTextInput;
            }
            if (FindName("cbTargetSizeUnit") is ComboBox cbTargetUnit)
            {
                // The selected unit's Content text becomes TargetSizeUnit, and LoadOptions selects
                // the unit by the same text.
                cbTargetUnit.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }

            // Wire resize percentage slider and label updates
            if (FindName("sldResizePercent") is Slider sldPct && FindName("lblResizePercent") is TextBlock lblPct)
            {
                // Same truncation as the compression label: 149.6 shows "149%". SaveCurrentOptions
                // clamps the stored ResizePercentage to 10–200.
                sldPct.ValueChanged += (s, e) =>
                {
                    lblPct.Text = ((int)sldPct.Value).ToString() + "%";
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }

            // Set up license checking
            try
            {
                // Reads the license from the running App. A license that isn't valid is recorded
                // as the localized free label. GetLicenseLevel compares this string only against
                // Pro, Enterprise and Basic.
                LicenseManager licenseManager = ((App)System.Windows.Application.Current).LicenseManager;
                _currentLicenseType = licenseManager.CurrentLicense.IsValid ? licenseManager.CurrentLicense.LicenseType : T("License_Free");
            }
            catch (System.Exception)
            {
                // Any failure reaching the App or its LicenseManager falls back to the free label,
                // so the popup still constructs. One example is Application.Current not being an
                // App, which makes the cast throw.
                _currentLicenseType = T("License_Free");
            }

            // Set up quality controls
            rbQualityLow.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            // Only Checked is handled, so a save happens when a preset becomes selected, not when
            // one is cleared.
            rbQualityMedium.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            rbQualityHigh.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            rbQualityLossless.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // Set up resize controls
            cbResizeMode.SelectionChanged += (s, e) =>
            {
                // The panel switch runs even during initialization, so programmatic SelectedIndex
                // changes in LoadOptions and btnReset_Click also show the matching input panel.
                UpdateResizePanelsVisibility();
                if (!_isInitializing) SaveCurrentOptions();
            };

            // The dimension boxes commit on focus loss. TextBox_KeyDown lets Enter trigger the
            // same commit.
            txtCustomWidth.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtCustomHeight.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtMaxDimension.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // Add KeyDown handlers only for single-line textboxes to prevent Enter from moving to next control
            txtCustomWidth.KeyDown += TextBox_KeyDown;
            txtCustomHeight.KeyDown += TextBox_KeyDown;
            txtMaxDimension.KeyDown += TextBox_KeyDown;

            // Numeric-only input enforcement
            txtCustomWidth.PreviewTextInput += NumericTextBox_PreviewTextInput;
            // Only digits can be typed into these boxes, so negative sizes can't be entered. An
            // empty box still reaches SaveCurrentOptions: width and height become 0 and the
            // maximum dimension becomes 1024.
            txtCustomHeight.PreviewTextInput += NumericTextBox_PreviewTextInput;
            txtMaxDimension.PreviewTextInput += NumericTextBox_PreviewTextInput;

            // Set up color & optimization
            cbColorMode.SelectionChanged += (s, e) => { if (!_isInitializing && cbColorMode.SelectedIndex >= 0) SaveCurrentOptions(); };
            // The SelectedIndex >= 0 check skips the -1 state of a combo with no selection.
            // SaveCurrentOptions casts the index straight to the enum, so the item order must
            // match the enum order.
            cbOptimization.SelectionChanged += (s, e) => { if (!_isInitializing && cbOptimization.SelectedIndex >= 0) SaveCurrentOptions(); };
            chkPreserveMetadata.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkSharpenImage.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkTransparency.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // Hardware acceleration checkbox
            if (FindName("chkGPUAccel") is CheckBox chkGPUAccel)
            {
                chkGPUAccel.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }

            // Resize filter dropdown
            if (FindName("cbResizeFilter") is ComboBox cbScale)
            {
                // On save the filter index is cast to ResizeFilter, with a -1 selection raised to
                // 0.
                cbScale.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }

            // GIF Controls
            if (FindName("cbGifDithering") is ComboBox cbDither)
            {
                cbDither.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }
            if (FindName("txtGifMaxColors") is TextBox txtGifMax)
            {
                txtGifMax.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
                // Digits only. SaveCurrentOptions clamps the colour count to 2–256, so typing 500
                // saves 256 and typing 1 saves 2.
                txtGifMax.PreviewTextInput += NumericTextBox_PreviewTextInput;
            }
            if (FindName("txtGifLoop") is TextBox txtGifLoop)
            {
                txtGifLoop.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
                // The loop count is only floored at 0 on save; no upper bound is applied.
                txtGifLoop.PreviewTextInput += NumericTextBox_PreviewTextInput;
            }

            // APNG control
            if (FindName("txtApngPlays") is TextBox txtApngPlays)
            {
                txtApngPlays.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
                txtApngPlays.PreviewTextInput += NumericTextBox_PreviewTextInput;
            }

            if (FindName("chkHighColorFidelity") is CheckBox chkHighColorFidelity)
            {
                chkHighColorFidelity.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }

            // HDR Controls
            if (FindName("chkEnableHdrPipeline") is CheckBox chkEnableHdrPipeline)
            {
                chkEnableHdrPipeline.Click += (s, e) =>
                {
                    // UpdateHdrSliderLabels reads only the slider values, so calling it on the
                    // toggle keeps the readouts current whatever the sliders hold.
                    UpdateHdrSliderLabels();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }
            if (FindName("cbHdrToneMapping") is ComboBox cbHdrToneMapping)
            {
                cbHdrToneMapping.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }
            if (FindName("cbHdrOutputIntent") is ComboBox cbHdrOutputIntent)
            {
                cbHdrOutputIntent.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }
            if (FindName("sldHdrExposure") is Slider sldHdrExposure)
            {
                // Each HDR slider refreshes all three readouts and then saves. Values are rounded
                // to two decimals when stored.
                sldHdrExposure.ValueChanged += (s, e) =>
                {
                    UpdateHdrSliderLabels();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }
            if (FindName("sldHdrHighlights") is Slider sldHdrHighlights)
            {
                sldHdrHighlights.ValueChanged += (s, e) =>
                {
                    UpdateHdrSliderLabels();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }
            if (FindName("sldHdrGamma") is Slider sldHdrGamma)
            {
                sldHdrGamma.ValueChanged += (s, e) =>
                {
                    UpdateHdrSliderLabels();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }
            if (FindName("chkHdrPrefer16Bit") is CheckBox chkHdrPrefer16Bit)
            {
                chkHdrPrefer16Bit.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }

            // Custom save toggling: when the checkbox is enabled, auto-populate directory from settings if empty
            chkCustomSave.Checked += (s, e) =>
            {
                // Auto-fill directory from settings if the textbox is empty
                SettingsData settings = UserSettings.LoadSettings();
                // Auto-fill happens only when the box is empty and the settings hold a default
                // directory; a path already in the box is never replaced. Settings are reloaded
                // from disk each time the box is checked.
                if (string.IsNullOrEmpty(txtSaveDirectory.Text) && !string.IsNullOrEmpty(settings.DefaultCustomSaveDirectory))
                {
                    txtSaveDirectory.Text = settings.DefaultCustomSaveDirectory;
                }
                // Runs regardless of _isInitializing, so the directory panel also shows or hides
                // to match programmatic changes.
                UpdateCustomSaveState();
                if (!_isInitializing) SaveCurrentOptions();
            };
            // Unchecking hides the panel but keeps the directory text, and SaveCurrentOptions
            // still stores that text as CustomSaveDirectory.
            chkCustomSave.Unchecked += (s, e) => { UpdateCustomSaveState(); if (!_isInitializing) SaveCurrentOptions(); };
            // txtSaveDirectory_TextChanged unchecks the toggle when the text becomes blank, which
            // in turn runs the Unchecked handler above.
            txtSaveDirectory.TextChanged += txtSaveDirectory_TextChanged;
            btnBrowseSaveDirectory.Click += btnBrowseSaveDirectory_Click;

            // Event handlers
            Loaded += ImageConversionOptionsPopup_Loaded;
            
            // Initialize compression/target-size checkbox exclusivity (disable optimizer when using custom compression)
            UpdateCompressionOptimizeExclusivity();
            
            // Initialize slider readout labels
            UpdateHdrSliderLabels();
        }
        
        /// <summary>
        /// Updates UI so Custom Compression and Target Size optimization are mutually exclusive.
        /// When either is active, the respective other options are disabled and the slider panel is adjusted.
        /// </summary>
        private void UpdateCompressionOptimizeExclusivity()
        {
            // Does nothing unless all four core controls are found; the preset radio buttons are
            // optional and each is checked separately below. Trace: custom compression checked
            // with target size unchecked enables the custom checkbox, disables the target
            // checkbox, enables the slider panel and locks the presets. If a loaded options object
            // has both checked, both checkboxes, the slider panel and the presets all end up
            // disabled.
            if (FindName("chkUseCustomCompression") is not CheckBox cc) return;
            if (FindName("sldCompressionLevel") is not Slider sldComp) return;
            if (FindName("chkOptimizeTargetSize") is not CheckBox chkTarget) return;
            if (FindName("spCustomCompressionControls") is not StackPanel spCustom) return;

            var rbLow = FindName("rbQualityLow") as RadioButton;
            var rbMed = FindName("rbQualityMedium") as RadioButton;
            var rbHigh = FindName("rbQualityHigh") as RadioButton;
            var rbLossless = FindName("rbQualityLossless") as RadioButton;

            bool targetOptChecked = chkTarget.IsChecked ?? false;
            bool customCompressionChecked = cc.IsChecked ?? false;
            // lockQuality is true if either path is on. useCustomCompression needs custom on and
            // target off, so the slider is live only in that one combination.
            bool lockQuality = customCompressionChecked || targetOptChecked;
            bool useCustomCompression = customCompressionChecked && !targetOptChecked;

            // Mutual exclusivity:
            // - If Target Size Optimizer is enabled, disable Custom Compression control
            // - If Custom Compression is enabled, disable Target Size Optimizer control
            if (targetOptChecked)
            {
                cc.IsEnabled = false;
            }
            else
            {
                cc.IsEnabled = true;
            }

            // Each checkbox's enabled state depends only on the other one's checked state, and the
            // two rules are applied independently. With neither checked both stay enabled.
            if (customCompressionChecked)
            {
                chkTarget.IsEnabled = false;
            }
            else
            {
                chkTarget.IsEnabled = true;
            }

            // Visual feedback
            cc.Opacity = cc.IsEnabled ? 1.0 : 0.45;
            // Opacity follows IsEnabled: 1.0 when usable and 0.45 when locked. The same dim value
            // is used for the slider panel and the presets.
            chkTarget.Opacity = chkTarget.IsEnabled ? 1.0 : 0.45;

            // Keep quality explicit when either automation path is active.
            sldComp.IsEnabled = useCustomCompression;
            // The panel follows the same flag as the slider, so the dimmed panel and the disabled
            // slider always agree.
            spCustom.IsEnabled = useCustomCompression;
            spCustom.Opacity = useCustomCompression ? 1.0 : 0.45;

            // If Target-size optimizer or Custom Compression is enabled, disable quality preset radios.
            if (rbLow != null) { rbLow.IsEnabled = !lockQuality; rbLow.Opacity = lockQuality ? 0.45 : 1.0; }
            // Locking only disables the presets; their IsChecked values stay, and
            // SaveCurrentOptions still records the selected preset as Quality.
            if (rbMed != null) { rbMed.IsEnabled = !lockQuality; rbMed.Opacity = lockQuality ? 0.45 : 1.0; }
            if (rbHigh != null) { rbHigh.IsEnabled = !lockQuality; rbHigh.Opacity = lockQuality ? 0.45 : 1.0; }
            if (rbLossless != null) { rbLossless.IsEnabled = !lockQuality; rbLossless.Opacity = lockQuality ? 0.45 : 1.0; }
        }


        /// <summary>
        /// Handles updating option availability depending on current input format
        /// </summary>
        private void SetControlVisibility(string controlName, bool isVisible)
        {
            // An unknown name is ignored. Collapsed removes the element from layout, not just from
            // view, so the surrounding panel closes the gap.
            if (FindName(controlName) is UIElement element)
            {
                element.Visibility = isVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        private void SetExpanderVisibility(string expanderName, bool isVisible)
        {
            // Like SetControlVisibility, but acts only on Expander elements; a name that refers to
            // another control type is ignored.
            if (FindName(expanderName) is Expander expander)
            {
                expander.Visibility = isVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Blank input leaves every control as it is. Example: "png" in any case keeps the
        /// compression, transparency and metadata controls, and hides high colour fidelity, HDR
        /// tools and animation. Only visibility changes; checked values and stored options are
        /// untouched.
        /// </summary>
        public void UpdateFormatSupport(string outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat))
            {
                return;
            }

            bool supportsCompression = _compressionFormats.Contains(outputFormat);
            bool supportsChromaSubsampling = _formatsWithChromaSubsampling.Contains(outputFormat);
            bool supportsHdr = _hdrFormats.Contains(outputFormat);
            bool isAnimatedFormat = _animatedFormats.Contains(outputFormat);
            bool supportsTransparency = _formatsWithTransparency.Contains(outputFormat);
            bool supportsMetadata = _formatsWithMetadata.Contains(outputFormat);

            SetControlVisibility("chkUseCustomCompression", supportsCompression);
            SetControlVisibility("spCustomCompressionControls", supportsCompression);
            SetControlVisibility("chkOptimizeTargetSize", supportsCompression);
            SetControlVisibility("spTargetSizeControls", supportsCompression);
            SetControlVisibility("lblQualityHeader", supportsCompression);
            SetControlVisibility("rbQualityLow", supportsCompression);
            SetControlVisibility("rbQualityMedium", supportsCompression);
            SetControlVisibility("rbQualityHigh", supportsCompression);
            SetControlVisibility("rbQualityLossless", supportsCompression);
            SetControlVisibility("chkHighColorFidelity", supportsChromaSubsampling);

            SetExpanderVisibility("expHdrTools", supportsHdr);
            SetExpanderVisibility("expAnimation", isAnimatedFormat);

            SetControlVisibility("chkTransparency", supportsTransparency);
            SetControlVisibility("chkPreserveMetadata", supportsMetadata);

            if (supportsCompression)
            {
                // Exclusivity is recomputed only when the compression controls are shown. For
                // other formats they stay collapsed and keep their earlier enabled state.
                UpdateCompressionOptimizeExclusivity();
            }
        }

        /// <summary>
        /// Helper to fetch localized strings
        /// </summary>
        private string T(string key, params object[] args)
        {
            // Translates the key, then applies string.Format only when arguments are passed. A
            // translation that contains braces is therefore returned unformatted when called
            // without arguments.
            var raw = LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(raw, args) : raw;
        }

        /// <summary>
        /// Gets the numeric level of the current license for feature gating.
        /// 0 = Free, 1 = Basic (Creator), 2 = Pro, 3 = Enterprise.
        /// </summary>
        private int GetLicenseLevel()
        {
            // Matching ignores case: "pro" and "ENTERPRISE" both give 2, "basic" gives 1, and any
            // other text, including the localized free label, gives 0. The highest value returned
            // is 2, so level-2 gates are the top tier checked in this class.
            if (_currentLicenseType.Equals("Pro", StringComparison.OrdinalIgnoreCase) ||
                _currentLicenseType.Equals("Enterprise", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            else if (_currentLicenseType.Equals("Basic", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Gates a UI control element by its license level.
        /// Appends '- Requires [Creator/Pro] License' and disables interaction if level is insufficient.
        /// </summary>
        private void SetControlAvailability(Control control, int requiredLevel, string baseContent)
        {
            // Lock path: the control is disabled, dimmed to 0.6, given the tier tooltip, and, if
            // it is a ContentControl such as a CheckBox, its text becomes baseContent plus the
            // requirement suffix. The text is rebuilt from baseContent on each call, so repeated
            // calls don't stack suffixes. ComboBox is an ItemsControl, not a ContentControl, so
            // for the combos only enabled state, opacity and tooltip change.
            if (GetLicenseLevel() < requiredLevel)
            {
                control.IsEnabled = false;
                control.Opacity = 0.6;
                var requirementText = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
                
                // For ComboBox or ContentControl, replace 'Content'
                if (control is ContentControl cc)
                {
                    cc.Content = baseContent + requirementText;
                }
                control.ToolTip = LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
            }
            else
            {
                // The unlock path mirrors the lock path, so the control ends in the same state
                // whichever state it was in before.
                control.IsEnabled = true;
                control.Opacity = 1.0;
                if (control is ContentControl cc)
                {
                    cc.Content = baseContent;
                }
                control.ToolTip = null;
            }
        }

        /// <summary>
        /// Updates section headers (Label controls) with '- Requires [Level]' suffix.
        /// </summary>
        private void UpdateSectionHeader(TextBlock? label, int requiredLevel)
        {
            if (label == null) return;
            var currentLevel = GetLicenseLevel();

            // The header text without its trailing colon is cached in Tag on the first call, and
            // later calls rebuild from it instead of stacking suffixes. Example: "Resize:" is
            // cached as "Resize". With enough license level the text becomes "Resize:"; otherwise
            // it becomes "Resize", then the requirement suffix, then ":".
            var baseHeader = label.Tag as string;
            if (string.IsNullOrWhiteSpace(baseHeader))
            {
                baseHeader = label.Text ?? string.Empty;
                if (baseHeader.EndsWith(":"))
                {
                    baseHeader = baseHeader.Substring(0, baseHeader.Length - 1);
                }
                label.Tag = baseHeader;
            }

            label.Opacity = currentLevel >= requiredLevel ? 1.0 : 0.6;

            if (currentLevel < requiredLevel)
            {
                label.Text = baseHeader + LicenseTierLocalization.GetRequirementSuffix(requiredLevel) + ":";
            }
            else
            {
                label.Text = baseHeader + ":";
            }
        }

        /// <summary>
        /// Gates an expander header and its section container by tier while preserving user expansion state.
        /// </summary>
        private void ApplyLicenseGateToSection(Expander expander, FrameworkElement sectionContent, int requiredLevel, string fallbackHeader)
        {
            // If either the expander or its content is null, nothing is changed.
            if (expander == null || sectionContent == null) return;

            // Tag caches the plain header, as in UpdateSectionHeader. If the current header is
            // blank, the localized fallback is cached instead. The header is read through
            // ToString, so a non-text header is cached as its ToString result.
            var baseHeader = expander.Tag as string;
            if (baseHeader == null || string.IsNullOrWhiteSpace(baseHeader))
            {
                baseHeader = expander.Header?.ToString();
                if (string.IsNullOrWhiteSpace(baseHeader))
                {
                    baseHeader = fallbackHeader;
                }
                expander.Tag = baseHeader;
            }

            var currentLevel = GetLicenseLevel();
            bool isAccessible = currentLevel >= requiredLevel;
            var suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);

            expander.Header = isAccessible ? baseHeader : baseHeader + suffix;
            // The expander itself always stays enabled, so a locked section can still be expanded
            // and collapsed. Only its content is disabled and dimmed to 0.45, while the header
            // dims to 0.75 and gains the suffix and tooltip.
            expander.IsEnabled = true;
            expander.Opacity = isAccessible ? 1.0 : 0.75;
            expander.ToolTip = isAccessible ? null : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);

            sectionContent.IsEnabled = isAccessible;
            sectionContent.Opacity = isAccessible ? 1.0 : 0.45;
        }

        #region Event Handlers

        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter clears logical focus in the box's focus scope, which raises LostFocus and so
            // runs that box's save handler. Marking the event handled stops Enter from reaching
            // further handlers.
            if (e.Key == Key.Enter)
            {
                // Move focus away from the textbox to end editing
                System.Windows.Input.FocusManager.SetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope((System.Windows.DependencyObject)sender), null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Validates numeric-only text input (prevents non-digit characters from being entered).
        /// </summary>
        private void NumericTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Reject any non-digit characters
            string text = e.Text;
            // Composed text containing any non-digit, such as '-' or '.', is rejected as a whole.
            // Only whole non-negative numbers can be typed this way.
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void UpdateResizePanelsVisibility()
        {
            // Picks the panel from the selected item's displayed text after
            // RemoveRequirementSuffix strips any tier suffix, so a gated label still matches its
            // base name. Text matching none of the three names falls to the last branch and hides
            // all three panels. SaveCurrentOptions instead chooses the mode from SelectedIndex.
            // Afterwards the enclosing expander is refreshed through RefreshParentExpander.
            if (cbResizeMode.SelectedItem == null) return;

            string selectedTag = (cbResizeMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            selectedTag = LicenseTierLocalization.RemoveRequirementSuffix(selectedTag);
            
            if (selectedTag.Equals("Custom Dimensions", StringComparison.OrdinalIgnoreCase))
            {
                gridCustomDimensions.Visibility = System.Windows.Visibility.Visible;
                gridMaxDimension.Visibility = System.Windows.Visibility.Collapsed;
                if (FindName("spResizePercent") is FrameworkElement spResizePercent)
                {
                    spResizePercent.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else if (selectedTag.Equals("Fit to Maximum Dimension", StringComparison.OrdinalIgnoreCase))
            {
                gridCustomDimensions.Visibility = System.Windows.Visibility.Collapsed;
                gridMaxDimension.Visibility = System.Windows.Visibility.Visible;
                if (FindName("spResizePercent") is FrameworkElement spResizePercent)
                {
                    spResizePercent.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else if (selectedTag.Equals("Resize by Percentage", StringComparison.OrdinalIgnoreCase))
            {
                gridCustomDimensions.Visibility = System.Windows.Visibility.Collapsed;
                gridMaxDimension.Visibility = System.Windows.Visibility.Collapsed;
                if (FindName("spResizePercent") is FrameworkElement spResizePercent)
                {
                    spResizePercent.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else // Original Dimensions
            {
                gridCustomDimensions.Visibility = System.Windows.Visibility.Collapsed;
                gridMaxDimension.Visibility = System.Windows.Visibility.Collapsed;
                if (FindName("spResizePercent") is FrameworkElement spResizePercent)
                {
                    spResizePercent.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            
            // Refresh the parent expander header to reflect the selected size mode dynamically
            RefreshParentExpander(cbResizeMode);
        }

        private void UpdateHdrSliderLabels()
        {
            // Each readout updates only if both its slider and its label are found. Examples:
            // exposure 1.5 gives "+1.5 EV", 0 gives "+0.0 EV", -2 gives "-2.0 EV"; highlights 1.2
            // gives "1.2x"; gamma 2.2 gives "2.20". Number formatting uses the current culture's
            // decimal separator.
            if (FindName("sldHdrExposure") is Slider sldHdrExposure)
            {
                if (FindName("lblHdrExposure") is TextBlock lblHdrExposure)
                {
                    string sign = sldHdrExposure.Value >= 0 ? "+" : string.Empty;
                    lblHdrExposure.Text = $"{sign}{sldHdrExposure.Value:0.0} EV";
                }
            }
            if (FindName("sldHdrHighlights") is Slider sldHdrHighlights)
            {
                if (FindName("lblHdrHighlights") is TextBlock lblHdrHighlights)
                {
                    lblHdrHighlights.Text = $"{sldHdrHighlights.Value:0.0}x";
                }
            }
            if (FindName("sldHdrGamma") is Slider sldHdrGamma)
            {
                if (FindName("lblHdrGamma") is TextBlock lblHdrGamma)
                {
                    lblHdrGamma.Text = sldHdrGamma.Value.ToString("0.00");
                }
            }
        }


        /// <summary>
        /// Loaded can be raised more than once, for example each time the control re-enters a
        /// visual tree. Everything here only reassigns properties, so running it again is harmless:
        /// popup placement, license gating and readouts are simply reapplied.
        /// </summary>
        private void ImageConversionOptionsPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // The popup setup is now handled by the parent ConversionWindow
            // to avoid circular references and null reference exceptions during XAML parsing
            
            // Set popup properties safely when the popup becomes available
            if (Parent is System.Windows.Controls.Primitives.Popup popup)
            {
                // StaysOpen keeps the popup open when focus moves elsewhere, such as into the
                // folder browser dialog. The popup is centred over the window that contains this
                // control.
                popup.StaysOpen = true;
                popup.PlacementTarget = System.Windows.Window.GetWindow(this);
                popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            }

            // Enable or disable feature settings according to user license level
            UpdateFeatureAvailability();

            // Refresh slider labels after any deferred layout/binding updates
            UpdateHdrSliderLabels();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Loads options from existing ImageConversionOptions
        /// </summary>
        public void LoadOptions(ImageConversionOptions options)
        {
            // The guard stays raised for the whole load, so each programmatic IsChecked,
            // SelectedIndex, Value and Text change skips SaveCurrentOptions. The finally block
            // clears it even if a step throws. Handler parts that aren't gated still run: panel
            // switching, the custom-save animation, and the slider labels.
            _isInitializing = true;
            try
            {
                // A null argument creates fresh defaults. A non-null one is stored by reference,
                // so later saves write into the caller's object.
                _currentOptions = options ?? new ImageConversionOptions();

                // Load user default settings to fall back on if options are default constructed
                SettingsData settings = UserSettings.LoadSettings();
                if (options == null)
                {
                    // Only freshly created defaults take AllowResizeDuringTargetSize from
                    // settings; a supplied object keeps its own value.
                    _currentOptions.AllowResizeDuringTargetSize = settings.ImageAllowTargetResize;
                }

                // Set quality radio button
                switch (_currentOptions.Quality)
                {
                    // A Quality value not listed here leaves the radio buttons as they were.
                    case ImageConversionOptions.QualityLevel.Low:
                        rbQualityLow.IsChecked = true;
                        break;
                    case ImageConversionOptions.QualityLevel.Medium:
                        rbQualityMedium.IsChecked = true;
                        break;
                    case ImageConversionOptions.QualityLevel.High:
                        rbQualityHigh.IsChecked = true;
                        break;
                    case ImageConversionOptions.QualityLevel.Lossless:
                        rbQualityLossless.IsChecked = true;
                        break;
                }

                // Set resize mode
                switch (_currentOptions.Resize)
                {
                    case ImageConversionOptions.ResizeMode.Original:
                        // Indices 0–3 must follow the item order Original, Custom Dimensions, Fit
                        // to Max, By Percentage. SaveCurrentOptions maps back with the same
                        // indices.
                        cbResizeMode.SelectedIndex = 0;
                        break;
                    case ImageConversionOptions.ResizeMode.CustomDimensions:
                        cbResizeMode.SelectedIndex = 1;
                        // Zero or negative sizes show as an empty box, which SaveCurrentOptions
                        // reads back as 0.
                        txtCustomWidth.Text = _currentOptions.CustomWidth > 0 ? _currentOptions.CustomWidth.ToString() : "";
                        txtCustomHeight.Text = _currentOptions.CustomHeight > 0 ? _currentOptions.CustomHeight.ToString() : "";
                        break;
                    case ImageConversionOptions.ResizeMode.FitToMax:
                        cbResizeMode.SelectedIndex = 2;
                        // A missing maximum dimension shows 1024, the same fallback
                        // SaveCurrentOptions uses.
                        txtMaxDimension.Text = _currentOptions.MaxDimension > 0 ? _currentOptions.MaxDimension.ToString() : "1024";
                        break;
                    case ImageConversionOptions.ResizeMode.ByPercentage:
                        cbResizeMode.SelectedIndex = 3;
                        if (FindName("sldResizePercent") is Slider sldResizePercent)
                        {
                            if (FindName("lblResizePercent") is TextBlock lblResizePercent)
                            {
                                // The percentage is clamped before it is assigned: 5 becomes 10
                                // and 250 becomes 200.
                                sldResizePercent.Value = Math.Max(10, Math.Min(200, _currentOptions.ResizePercentage));
                                lblResizePercent.Text = ((int)sldResizePercent.Value).ToString() + "%";
                            }
                        }
                        break;
                }

                // Color & Optimization options
                cbColorMode.SelectedIndex = (int)_currentOptions.ColorMode;
                cbOptimization.SelectedIndex = (int)_currentOptions.Optimization;
                chkPreserveMetadata.IsChecked = _currentOptions.PreserveMetadata;
                chkSharpenImage.IsChecked = _currentOptions.ApplySharpen;
                chkTransparency.IsChecked = _currentOptions.EnableTransparency;
                chkReplaceOriginal.IsChecked = _currentOptions.ReplaceOriginal;

                // Custom save options
                chkCustomSave.IsChecked = _currentOptions.UseCustomSaveDirectory;
                // Checking chkCustomSave just above may already have auto-filled this box from
                // settings, and this line then overwrites it with the options' directory. If the
                // box held text and the options' directory is empty, TextChanged fires and
                // unchecks the toggle again.
                txtSaveDirectory.Text = string.IsNullOrEmpty(_currentOptions.CustomSaveDirectory) ? "" : _currentOptions.CustomSaveDirectory;

                // Hardware acceleration always follows the user settings
                _currentOptions.UseHardwareAcceleration = UserSettings.LoadSettings().EnableGPUAcceleration;

                // Interpolation filter
                if (FindName("cbResizeFilter") is ComboBox cbFilter)
                {
                    cbFilter.SelectedIndex = (int)_currentOptions.ScaleFilter;
                }

                if (FindName("chkUseCustomCompression") is CheckBox cbCustomComp)
                {
                    cbCustomComp.IsChecked = _currentOptions.UseCustomCompression;
                }
                
                // Compression & Target Size
                if (FindName("sldCompressionLevel") is Slider sldComp)
                {
                    if (FindName("lblCompressionLevel") is TextBlock lblComp)
                    {
                        // Compression level is clamped to 0–100 before it reaches the slider; for
                        // example, 120 loads as 100.
                        sldComp.Value = Math.Max(0, Math.Min(100, _currentOptions.CompressionLevel));
                        lblComp.Text = ((int)sldComp.Value).ToString() + "%";
                    }
                }
                
                if (FindName("chkOptimizeTargetSize") is CheckBox chkTarget)
                {
                    chkTarget.IsChecked = _currentOptions.OptimizeToTargetSize;
                }
                
                // Allow resize during target size optimization
                if (FindName("chkTargetAllowResize") is CheckBox chkTargetAllowResize)
                {
                    chkTargetAllowResize.IsChecked = _currentOptions.AllowResizeDuringTargetSize;
                }
                
                if (FindName("txtTargetSizeKB") is TextBox txtTarget)
                {
                    txtTarget.Text = Math.Max(0, _currentOptions.TargetSizeKB).ToString();
                }
                if (FindName("cbTargetSizeUnit") is ComboBox cbTargetUnit)
                {
                    // A null unit falls back to "MB". Items are matched by exact, case-sensitive
                    // Content text; if none matches, the current selection stays.
                    string unitValue = _currentOptions.TargetSizeUnit ?? "MB";
                    foreach (ComboBoxItem item in cbTargetUnit.Items)
                    {
                        if (item.Content?.ToString() == unitValue)
                        {
                            cbTargetUnit.SelectedItem = item;
                            break;
                        }
                    }
                }
                
                // Keep compression/target-size checkboxes mutually exclusive in the loaded UI state
                UpdateCompressionOptimizeExclusivity();

                // GIF and APNG options
                if (FindName("cbGifDithering") is ComboBox cbDither)
                {
                    cbDither.SelectedIndex = (int)_currentOptions.GifDithering;
                }
                if (FindName("txtGifMaxColors") is TextBox txtGifMax)
                {
                    // The colour count is clamped to 2–256 for display: a stored 0 shows as 2, and
                    // a stored 1000 shows as 256.
                    txtGifMax.Text = Math.Max(2, Math.Min(256, _currentOptions.GifMaxColors)).ToString();
                }
                if (FindName("txtGifLoop") is TextBox txtGifLoop)
                {
                    txtGifLoop.Text = Math.Max(0, _currentOptions.GifLoopCount).ToString();
                }
                if (FindName("txtApngPlays") is TextBox txtApngPlays)
                {
                    txtApngPlays.Text = Math.Max(0, _currentOptions.ApngPlays).ToString();
                }

                if (FindName("chkHighColorFidelity") is CheckBox chkHighColorFidelity)
                {
                    chkHighColorFidelity.IsChecked = _currentOptions.HighColorFidelity;
                }

                if (FindName("chkEnableHdrPipeline") is CheckBox chkEnableHdrPipeline)
                {
                    chkEnableHdrPipeline.IsChecked = _currentOptions.EnableHdrProcessing;
                }

                if (FindName("cbHdrToneMapping") is ComboBox cbHdrToneMapping)
                {
                    cbHdrToneMapping.SelectedIndex = (int)_currentOptions.HdrToneMapping;
                }

                if (FindName("cbHdrOutputIntent") is ComboBox cbHdrOutputIntent)
                {
                    cbHdrOutputIntent.SelectedIndex = (int)_currentOptions.HdrOutput;
                }

                if (FindName("sldHdrExposure") is Slider sldHdrExposure)
                {
                    // The HDR sliders receive clamped values: exposure −5 to 5, highlights 0.2 to
                    // 3, gamma 1.6 to 2.6. For example, a stored gamma of 3.0 loads as 2.6, and
                    // the next save stores 2.6.
                    sldHdrExposure.Value = Math.Clamp(_currentOptions.HdrExposure, -5.0, 5.0);
                }

                if (FindName("sldHdrHighlights") is Slider sldHdrHighlights)
                {
                    sldHdrHighlights.Value = Math.Clamp(_currentOptions.HdrHighlightCompression, 0.2, 3.0);
                }

                if (FindName("sldHdrGamma") is Slider sldHdrGamma)
                {
                    sldHdrGamma.Value = Math.Clamp(_currentOptions.HdrGamma, 1.6, 2.6);
                }

                if (FindName("chkHdrPrefer16Bit") is CheckBox chkHdrPrefer16Bit)
                {
                    chkHdrPrefer16Bit.IsChecked = _currentOptions.HdrPrefer16Bit;
                }

                if (FindName("cbRemBgModel") is ComboBox cbRemBg)
                {
                    // Background-removal and upscale controls are filled from the settings loaded
                    // at the top, not from the options object. The model combos match items by Tag
                    // and default to "Standard" and "GPU".
                    string selectedModel = settings.RemBgModel ?? "Standard";
                    foreach (ComboBoxItem item in cbRemBg.Items)
                    {
                        if (item.Tag?.ToString() == selectedModel)
                        {
                            cbRemBg.SelectedItem = item;
                            break;
                        }
                    }
                }

                if (FindName("chkAutoEdgeRefinement") is CheckBox chkAutoEdgeRefinement)
                {
                    chkAutoEdgeRefinement.IsChecked = settings.RemBgAutoEdgeRefinement;
                }

                // The labels are written here because the sliders' ValueChanged handlers return
                // before updating them while _isInitializing is set.
                if (FindName("sliderFeathering") is Slider sliderFeather)
                {
                    sliderFeather.Value = settings.RemBgEdgeFeathering;
                    if (FindName("txtFeatheringValue") is TextBlock txtFeather)
                    {
                        txtFeather.Text = $"{settings.RemBgEdgeFeathering} px";
                    }
                }

                if (FindName("sliderSharpening") is Slider sliderSharp)
                {
                    sliderSharp.Value = settings.RemBgEdgeSharpening;
                    if (FindName("txtSharpeningValue") is TextBlock txtSharp)
                    {
                        txtSharp.Text = $"{settings.RemBgEdgeSharpening}%";
                    }
                }

                if (FindName("chkEdgeSmoothing") is CheckBox chkEdgeSm)
                {
                    chkEdgeSm.IsChecked = settings.RemBgEdgeSmoothing;
                }

                if (FindName("chkMatteCleanup") is CheckBox chkMatteClean)
                {
                    chkMatteClean.IsChecked = settings.RemBgMatteCleanup;
                }

                if (FindName("cbUpscaleModel") is ComboBox cbUps)
                {
                    string selectedUpscale = settings.UpscaleModelPreference ?? "GPU";
                    foreach (ComboBoxItem item in cbUps.Items)
                    {
                        if (item.Tag?.ToString() == selectedUpscale)
                        {
                            cbUps.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Panels are re-synced explicitly, because SelectionChanged isn't raised when the
                // loaded index equals the current one.
                UpdateResizePanelsVisibility();

                // Finalize gating to ensure overrides any manual option choices
                UpdateFeatureAvailability();

                // Refresh slider labels after options are loaded
                UpdateHdrSliderLabels();
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Disables and visually grays out options that require a higher subscription tier.
        /// </summary>
        private void UpdateFeatureAvailability()
        {
            // Tier map: resize controls are open to all. The colour/optimization section,
            // target-size optimizer, auto edge refinement, edge smoothing, matte cleanup and the
            // feathering and sharpening sliders need level 1. Metadata, transparency, HDR tools
            // and animation need level 2. Gating only disables controls; their values stay and are
            // still read by SaveCurrentOptions.
            int level = GetLicenseLevel();

            // Resize options are available to all users (including Free)
            cbResizeMode.IsEnabled = true;
            cbResizeMode.Opacity = 1.0;
            cbResizeMode.ToolTip = null;

            // Resize custom dimension fields and percentage slider are available to all users
            gridCustomDimensions.IsEnabled = true;
            gridCustomDimensions.Opacity = 1.0;
            gridMaxDimension.IsEnabled = true;
            gridMaxDimension.Opacity = 1.0;

            // Add license locks to section headers
            UpdateSectionHeader(lblResizeHeader, 0);

            // Gate Color & Optimization behind Basic (Creator) level
            ApplyLicenseGateToSection(expColorOptimization, spColorOptimizationContent, 1, T("Color & Optimization"));
            // The base text is the selected item's content, or a localized name if there is no
            // selection.
            SetControlAvailability(cbColorMode, 1, cbColorMode.SelectedItem is ComboBoxItem cm ? cm.Content?.ToString() ?? T("Color Mode") : T("Color Mode"));
            SetControlAvailability(cbOptimization, 1, cbOptimization.SelectedItem is ComboBoxItem cmo ? cmo.Content?.ToString() ?? T("Optimization") : T("Optimization"));

            // Update sub-labels
            UpdateSectionHeader(lblColorModeHeader, 1);
            UpdateSectionHeader(lblOptimizationHeader, 1);

            // Gate Pro/Enterprise Tools behind level 2
            SetControlAvailability(chkPreserveMetadata, 2, T("Preserve Metadata"));
            SetControlAvailability(chkTransparency, 2, T("Transparency"));
            ApplyLicenseGateToSection(expHdrTools, spHdrSection, 2, T("HDRI Tools"));
            ApplyLicenseGateToSection(expAnimation, spAnimationContent, 2, T("Animation"));

            // Gate Smart Compression Optimizer behind Basic (Creator) level
            if (FindName("chkOptimizeTargetSize") is CheckBox chkTarget)
            {
                SetControlAvailability(chkTarget, 1, T("Optimize to Target File Size"));
            }

            // Gate Auto Edge Refinement behind Basic (Creator) level
            if (FindName("chkAutoEdgeRefinement") is CheckBox chkAutoEdgeRefinement)
            {
                SetControlAvailability(chkAutoEdgeRefinement, 1, T("Auto Edge Refinement"));
            }

            // Gate Edge Tools & Preferences fields behind Basic (Creator) level
            if (FindName("sliderFeathering") is Slider sliderFeather)
            {
                // These sliders are gated directly rather than through SetControlAvailability, so
                // they get no tooltip or suffix, only disabled state and 0.6 opacity.
                bool isEnabled = level >= 1;
                sliderFeather.IsEnabled = isEnabled;
                sliderFeather.Opacity = isEnabled ? 1.0 : 0.6;
            }

            if (FindName("sliderSharpening") is Slider sliderSharp)
            {
                bool isEnabled = level >= 1;
                sliderSharp.IsEnabled = isEnabled;
                sliderSharp.Opacity = isEnabled ? 1.0 : 0.6;
            }

            if (FindName("chkEdgeSmoothing") is CheckBox chkEdgeSmoothing)
            {
                SetControlAvailability(chkEdgeSmoothing, 1, T("Edge Smoothing"));
            }

            if (FindName("chkMatteCleanup") is CheckBox chkMatteCleanup)
            {
                SetControlAvailability(chkMatteCleanup, 1, T("Matte Cleanup"));
            }

        }

        /// <summary>
        /// Saves current control values to _currentOptions object
        /// </summary>
        private void SaveCurrentOptions()
        {
            // Reads every control back into _currentOptions, writes defaults to the settings file,
            // then raises OptionsApplied. A null _currentOptions, possible if a change fires
            // before LoadOptions, is first replaced by defaults. If no preset is checked, Quality
            // falls back to High.
            if (_currentOptions == null)
                _currentOptions = new ImageConversionOptions();

            // Save quality setting
            if (rbQualityLow.IsChecked == true)
                _currentOptions.Quality = ImageConversionOptions.QualityLevel.Low;
            else if (rbQualityMedium.IsChecked == true)
                _currentOptions.Quality = ImageConversionOptions.QualityLevel.Medium;
            else if (rbQualityLossless.IsChecked == true)
                _currentOptions.Quality = ImageConversionOptions.QualityLevel.Lossless;
            else
                _currentOptions.Quality = ImageConversionOptions.QualityLevel.High;

            // Save resize mode
            if (cbResizeMode.SelectedIndex == 0)
            {
                _currentOptions.Resize = ImageConversionOptions.ResizeMode.Original;
            }
            else if (cbResizeMode.SelectedIndex == 1)
            {
                _currentOptions.Resize = ImageConversionOptions.ResizeMode.CustomDimensions;
                // Width and height become 0 when empty or unparsable. For example, "" gives 0,
                // "640" gives 640, and an overflowing "99999999999" fails TryParse and gives 0.
                int w = 0;
                if (!string.IsNullOrWhiteSpace(txtCustomWidth.Text) && int.TryParse(txtCustomWidth.Text, out w))
                {
                    _currentOptions.CustomWidth = w;
                }
                else
                {
                    _currentOptions.CustomWidth = 0;
                }
                int h = 0;
                if (!string.IsNullOrWhiteSpace(txtCustomHeight.Text) && int.TryParse(txtCustomHeight.Text, out h))
                {
                    _currentOptions.CustomHeight = h;
                }
                else
                {
                    _currentOptions.CustomHeight = 0;
                }
            }
            else if (cbResizeMode.SelectedIndex == 2)
            {
                _currentOptions.Resize = ImageConversionOptions.ResizeMode.FitToMax;
                // TryParse overwrites dim even when it fails, so the else branch sets 1024
                // explicitly. "0", "" and "abc" all store 1024.
                int dim = 1024;
                if (!string.IsNullOrWhiteSpace(txtMaxDimension.Text) && int.TryParse(txtMaxDimension.Text, out dim) && dim > 0)
                {
                    _currentOptions.MaxDimension = dim;
                }
                else
                {
                    _currentOptions.MaxDimension = 1024;
                }
            }
            else if (cbResizeMode.SelectedIndex == 3)
            {
                _currentOptions.Resize = ImageConversionOptions.ResizeMode.ByPercentage;
                if (FindName("sldResizePercent") is Slider sldResizePercent)
                {
                    // The slider value is clamped and truncated: 149.7 stores 149. Custom sizes
                    // and MaxDimension are only updated in their own modes, so switching modes
                    // keeps the earlier values in the options object.
                    _currentOptions.ResizePercentage = (int)Math.Max(10, Math.Min(200, sldResizePercent.Value));
                }
            }

            // Save color mode
            if (cbColorMode.SelectedIndex >= 0)
            {
                // Index -1 (no selection) keeps the previous enum value.
                _currentOptions.ColorMode = (ImageConversionOptions.ColorHandling)cbColorMode.SelectedIndex;
            }

            // Save optimization
            if (cbOptimization.SelectedIndex >= 0)
            {
                _currentOptions.Optimization = (ImageConversionOptions.CompressionOptimization)cbOptimization.SelectedIndex;
            }

            // Save boolean options
            _currentOptions.PreserveMetadata = chkPreserveMetadata.IsChecked ?? false;
            _currentOptions.ApplySharpen = chkSharpenImage.IsChecked ?? false;
            _currentOptions.EnableTransparency = chkTransparency.IsChecked ?? false;

            // Always enforce hardware acceleration setting from user settings
            _currentOptions.UseHardwareAcceleration = UserSettings.LoadSettings().EnableGPUAcceleration;

            // Save interpolation filter
            if (FindName("cbResizeFilter") is ComboBox cbFilter)
            {
                // Math.Max turns a -1 selection into 0, the first enum value; the same pattern is
                // used for dithering and the HDR combos below.
                _currentOptions.ScaleFilter = (ImageConversionOptions.ResizeFilter)Math.Max(0, cbFilter.SelectedIndex);
            }

            // Save custom compression
            if (FindName("chkUseCustomCompression") is CheckBox cbCustomComp)
            {
                _currentOptions.UseCustomCompression = cbCustomComp.IsChecked ?? false;
            }

            // Save compression level and target size
            if (FindName("sldCompressionLevel") is Slider sldComp)
            {
                _currentOptions.CompressionLevel = (int)Math.Max(0, Math.Min(100, sldComp.Value));
            }
            
            if (FindName("chkOptimizeTargetSize") is CheckBox chkTarget)
            {
                _currentOptions.OptimizeToTargetSize = chkTarget.IsChecked ?? false;
            }
            
            // Text that can't be parsed, such as an empty box, keeps the current TargetSizeKB;
            // negative numbers become 0.
            if (FindName("txtTargetSizeKB") is TextBox txtTarget && int.TryParse(txtTarget.Text, out int targetVal))
            {
                _currentOptions.TargetSizeKB = Math.Max(0, targetVal);
            }
            if (FindName("cbTargetSizeUnit") is ComboBox cbTargetUnit && cbTargetUnit.SelectedItem is ComboBoxItem selectedTargetUnit)
            {
                _currentOptions.TargetSizeUnit = selectedTargetUnit.Content?.ToString() ?? "MB";
            }
            if (FindName("chkTargetAllowResize") is CheckBox chkTargetAllowResize)
            {
                _currentOptions.AllowResizeDuringTargetSize = chkTargetAllowResize.IsChecked ?? false;
            }

            if (FindName("cbGifDithering") is ComboBox cbDither)
            {
                _currentOptions.GifDithering = (ImageConversionOptions.GifDither)Math.Max(0, cbDither.SelectedIndex);
            }
            if (FindName("txtGifMaxColors") is TextBox txtGifMax && int.TryParse(txtGifMax.Text, out int maxColorsVal))
            {
                // Clamped to 2–256 as in LoadOptions: "1" stores 2 and "300" stores 256.
                _currentOptions.GifMaxColors = Math.Max(2, Math.Min(256, maxColorsVal));
            }
            if (FindName("txtGifLoop") is TextBox txtGifLoop && int.TryParse(txtGifLoop.Text, out int loopVal))
            {
                _currentOptions.GifLoopCount = Math.Max(0, loopVal);
            }
            if (FindName("txtApngPlays") is TextBox txtApngPlays && int.TryParse(txtApngPlays.Text, out int apngVal))
            {
                _currentOptions.ApngPlays = Math.Max(0, apngVal);
            }

            if (FindName("chkHighColorFidelity") is CheckBox chkHighColorFidelity)
            {
                _currentOptions.HighColorFidelity = chkHighColorFidelity.IsChecked ?? false;
            }

            if (FindName("chkEnableHdrPipeline") is CheckBox chkEnableHdrPipeline)
            {
                _currentOptions.EnableHdrProcessing = chkEnableHdrPipeline.IsChecked ?? false;
            }

            if (FindName("cbHdrToneMapping") is ComboBox cbHdrToneMapping)
            {
                _currentOptions.HdrToneMapping = (ImageConversionOptions.HdrToneMappingMode)Math.Max(0, cbHdrToneMapping.SelectedIndex);
            }

            if (FindName("cbHdrOutputIntent") is ComboBox cbHdrOutputIntent)
            {
                _currentOptions.HdrOutput = (ImageConversionOptions.HdrOutputIntent)Math.Max(0, cbHdrOutputIntent.SelectedIndex);
            }

            if (FindName("sldHdrExposure") is Slider sldHdrExposure)
            {
                // HDR values are rounded to two decimals: 1.234 stores 1.23.
                _currentOptions.HdrExposure = Math.Round(sldHdrExposure.Value, 2);
            }
            if (FindName("sldHdrHighlights") is Slider sldHdrHighlights)
            {
                _currentOptions.HdrHighlightCompression = Math.Round(sldHdrHighlights.Value, 2);
            }
            if (FindName("sldHdrGamma") is Slider sldHdrGamma)
            {
                _currentOptions.HdrGamma = Math.Round(sldHdrGamma.Value, 2);
            }

            if (FindName("chkHdrPrefer16Bit") is CheckBox chkHdrPrefer16Bit)
            {
                _currentOptions.HdrPrefer16Bit = chkHdrPrefer16Bit.IsChecked ?? false;
            }

            _currentOptions.ReplaceOriginal = chkReplaceOriginal.IsChecked ?? false;
            _currentOptions.UseCustomSaveDirectory = chkCustomSave.IsChecked ?? false;
            // The directory text is stored as typed, even when the toggle is off.
            _currentOptions.CustomSaveDirectory = txtSaveDirectory.Text;

            // Save settings to file as default preferences
            SettingsData settings = UserSettings.LoadSettings();
            // Settings are reloaded and updated field by field, so fields this method doesn't
            // touch, such as the background-removal preferences, keep what is on disk.
            settings.DefaultImageQuality = _currentOptions.Quality.ToString();
            settings.DefaultImageColorMode = _currentOptions.ColorMode.ToString();
            settings.ReplaceOriginalImage = _currentOptions.ReplaceOriginal;
            settings.UseCustomSaveDirectory = _currentOptions.UseCustomSaveDirectory;
            settings.DefaultCustomSaveDirectory = _currentOptions.CustomSaveDirectory;

            int level = GetLicenseLevel();
            // Below level 2, the optimization preset, metadata, sharpen, transparency, custom
            // compression flag and compression level are not written, so their stored defaults
            // keep their earlier values. Resize and target-size fields are written at every level.
            if (level >= 2)
            {
                settings.DefaultImageResizeMode = _currentOptions.Resize.ToString();
                settings.DefaultImageOptimization = _currentOptions.Optimization.ToString();
                settings.PreserveImageMetadata = _currentOptions.PreserveMetadata;
                settings.ApplyImageSharpen = _currentOptions.ApplySharpen;
                settings.EnableImageTransparency = _currentOptions.EnableTransparency;
                settings.ImageCustomWidth = _currentOptions.CustomWidth;
                settings.ImageCustomHeight = _currentOptions.CustomHeight;
                settings.ImageMaxDimension = _currentOptions.MaxDimension;
                settings.UseCustomImageCompression = _currentOptions.UseCustomCompression;
                settings.ImageCompressionLevel = _currentOptions.CompressionLevel;
                settings.ImageResizePercentage = _currentOptions.ResizePercentage;
                settings.ImageOptimizeToTargetSize = _currentOptions.OptimizeToTargetSize;
                settings.ImageAllowTargetResize = _currentOptions.AllowResizeDuringTargetSize;
                settings.ImageTargetSizeKB = _currentOptions.TargetSizeKB;
            }
            else
            {
                settings.DefaultImageResizeMode = _currentOptions.Resize.ToString();
                settings.ImageCustomWidth = _currentOptions.CustomWidth;
                settings.ImageCustomHeight = _currentOptions.CustomHeight;
                settings.ImageMaxDimension = _currentOptions.MaxDimension;
                settings.ImageResizePercentage = _currentOptions.ResizePercentage;
                settings.ImageOptimizeToTargetSize = _currentOptions.OptimizeToTargetSize;
                settings.ImageAllowTargetResize = _currentOptions.AllowResizeDuringTargetSize;
                settings.ImageTargetSizeKB = _currentOptions.TargetSizeKB;
            }

            // Filter, animation and HDR fields are written at every license level.
            settings.ImageResizeFilter = _currentOptions.ScaleFilter.ToString();
            settings.ImageGifDithering = _currentOptions.GifDithering.ToString();
            settings.ImageGifMaxColors = _currentOptions.GifMaxColors;
            settings.ImageGifLoopCount = _currentOptions.GifLoopCount;
            settings.ImageApngPlays = _currentOptions.ApngPlays;
            settings.ImageHighColorFidelity = _currentOptions.HighColorFidelity;
            settings.ImageEnableHdrProcessing = _currentOptions.EnableHdrProcessing;
            settings.ImageHdrToneMapping = _currentOptions.HdrToneMapping.ToString();
            settings.ImageHdrOutputIntent = _currentOptions.HdrOutput.ToString();
            settings.ImageHdrExposure = _currentOptions.HdrExposure;
            settings.ImageHdrHighlightCompression = _currentOptions.HdrHighlightCompression;
            settings.ImageHdrGamma = _currentOptions.HdrGamma;
            settings.ImageHdrPrefer16Bit = _currentOptions.HdrPrefer16Bit;

            try
            {
                // Write failures are swallowed and the event below still fires, so the parent
                // receives the new options even when the defaults weren't saved.
                UserSettings.SaveSettings(settings);
            }
            catch (System.Exception)
            {
                // Fail silently to avoid disrupting the UI if writing config file fails
            }

            // Raise options applied event so parent ConversionWindow can update state in real time
            OptionsApplied?.Invoke(this, new ImageConversionOptionsEventArgs(_currentOptions));
        }

        /// <summary>
        /// Clearing the toggle for a blank path raises its Unchecked handler, which is not gated
        /// here and saves on its own. Together with SaveCurrentOptions and the final Invoke, one
        /// close can raise OptionsApplied up to three times, each carrying the same options object.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // If custom save directory was enabled but the path is empty at close time, reset the toggle
            if (string.IsNullOrWhiteSpace(txtSaveDirectory.Text))
            {
                chkCustomSave.IsChecked = false;
            }

            SaveCurrentOptions();
            
            // Close the popup if possible
            if (this.Parent is System.Windows.Controls.Primitives.Popup popup)
            {
                // The popup is closed only when the direct parent is a Popup; otherwise the method
                // still saves and raises the event.
                popup.IsOpen = false;
            }
            
            // Also raise the event for parent to handle (e.g., from Popup placement mode)
            OptionsApplied?.Invoke(this, new ImageConversionOptionsEventArgs(_currentOptions));
        }
        
        /// <summary>
        /// Shows this control as a standalone dialog window
        /// </summary>
        public static void ShowAsWindow(Window owner, ImageConversionOptions options = null)
        {
            // Wraps a fresh instance in a borderless, transparent window that sizes to its content
            // and centres on the owner. Options are loaded only when given. Otherwise the control
            // keeps the values set in its markup, and _currentOptions stays null until the first
            // save creates one.
            var optionsControl = new ImageConversionOptionsPopup();
            
            // Create a dialog window to host the control
            var dialogWindow = new Window
            {
                Owner = owner,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Topmost = false
            };
            
            if (options != null)
            {
                optionsControl.LoadOptions(options);
            }

            // Re-route button click to close this dialog AND apply update settings
            optionsControl.btnClose.Click -= optionsControl.btnClose_Click; // clear grid popup route
            // The popup close handler is detached and replaced by this one, which saves, closes
            // the dialog window and raises OptionsApplied.
            optionsControl.btnClose.Click += (s, e) =>
            {
                // Save options
                optionsControl.SaveCurrentOptions();
                
                // Close this dialog window
                dialogWindow.Close();
                
                // Trigger event so parent ConversionWindow can also save
                optionsControl.OptionsApplied?.Invoke(optionsControl, new ImageConversionOptionsEventArgs(optionsControl._currentOptions));
            };
            
            dialogWindow.Content = optionsControl;
            // Modal: this call returns only after the window is closed, for example by the
            // rerouted close button.
            dialogWindow.ShowDialog();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Temporarily disable initialization flag so that resetting doesn't temporarily save to config or trigger UI loads incorrectly
            _isInitializing = true;

            // Every control is set to its default while saves are suppressed, then the derived UI
            // is refreshed. Only afterwards is a fresh options object filled by a single
            // SaveCurrentOptions call. Parts of handlers that aren't gated, such as panel
            // switching, the custom-save animation and the slider labels, still run during the
            // reset.
            try
            {
                // Reset to defaults
                rbQualityMedium.IsChecked = true;
                cbResizeMode.SelectedIndex = 0;
                // These width and height values only appear in the boxes. With index 0 (Original)
                // selected, SaveCurrentOptions doesn't read them, so the new options object keeps
                // its own defaults for those fields.
                txtCustomWidth.Text = "1920";
                txtCustomHeight.Text = "1080";
                txtMaxDimension.Text = "1024";
                cbColorMode.SelectedIndex = 0;
                cbOptimization.SelectedIndex = 0;
                chkPreserveMetadata.IsChecked = true;
                chkSharpenImage.IsChecked = false;
                chkTransparency.IsChecked = true;
                chkReplaceOriginal.IsChecked = false;
                chkCustomSave.IsChecked = false;
                txtSaveDirectory.Text = "";
                
                // Reset hardware acceleration
                if (FindName("chkGPUAccel") is CheckBox chkGPUAccel)
                {
                    chkGPUAccel.IsChecked = true;
                }
                
                if (FindName("chkUseCustomCompression") is CheckBox cbCustomComp)
                {
                    cbCustomComp.IsChecked = false;
                }

                if (FindName("sldCompressionLevel") is Slider sldComp && FindName("lblCompressionLevel") is TextBlock lblComp)
                {
                    sldComp.Value = 75;
                    lblComp.Text = "75%";
                }
                
                if (FindName("chkOptimizeTargetSize") is CheckBox chkTarget)
                {
                    chkTarget.IsChecked = false;
                }
                
                if (FindName("txtTargetSizeKB") is TextBox txtTarget)
                {
                    txtTarget.Text = "0";
                }
                
                if (FindName("chkTargetAllowResize") is CheckBox chkTargetAllowResize)
                {
                    chkTargetAllowResize.IsChecked = false;
                }
                
                if (FindName("cbResizeFilter") is ComboBox cbScale)
                {
                    cbScale.SelectedIndex = 0;
                }
                
                if (FindName("sldResizePercent") is Slider sldPct && FindName("lblResizePercent") is TextBlock lblPct)
                {
                    sldPct.Value = 100;
                    lblPct.Text = "100%";
                }

                // Dithering resets to index 1, not 0; the index is turned into GifDither by the
                // same cast used on save.
                if (FindName("cbGifDithering") is ComboBox cbDither) cbDither.SelectedIndex = 1;
                if (FindName("txtGifMaxColors") is TextBox txtGifMax) txtGifMax.Text = "256";
                if (FindName("txtGifLoop") is TextBox txtGifLoop) txtGifLoop.Text = "0";
                if (FindName("txtApngPlays") is TextBox txtApngPlays) txtApngPlays.Text = "0";
                
                if (FindName("chkHighColorFidelity") is CheckBox chkHighColorFidelity)
                {
                    chkHighColorFidelity.IsChecked = false;
                }
                
                if (FindName("chkEnableHdrPipeline") is CheckBox chkEnableHdrPipeline)
                {
                    // HDR defaults: pipeline on, exposure 0, highlights 1.2, gamma 2.2, 16-bit
                    // preferred. The sliders' handlers refresh the readouts but skip saving while
                    // the guard is raised.
                    chkEnableHdrPipeline.IsChecked = true;
                }

                if (FindName("cbHdrToneMapping") is ComboBox cbHdrToneMapping)
                {
                    cbHdrToneMapping.SelectedIndex = 0;
                }

                if (FindName("cbHdrOutputIntent") is ComboBox cbHdrOutputIntent)
                {
                    cbHdrOutputIntent.SelectedIndex = 0;
                }

                if (FindName("sldHdrExposure") is Slider sldHdrExposure)
                {
                    sldHdrExposure.Value = 0.0;
                }

                if (FindName("sldHdrHighlights") is Slider sldHdrHighlights)
                {
                    sldHdrHighlights.Value = 1.2;
                }

                if (FindName("sldHdrGamma") is Slider sldHdrGamma)
                {
                    sldHdrGamma.Value = 2.2;
                }

                if (FindName("chkHdrPrefer16Bit") is CheckBox chkHdrPrefer16Bit)
                {
                    chkHdrPrefer16Bit.IsChecked = true;
                }

                if (FindName("chkAutoEdgeRefinement") is CheckBox chkAutoEdgeRefinement)
                {
                    chkAutoEdgeRefinement.IsChecked = false;
                }

                if (FindName("sliderFeathering") is Slider sliderFeather)
                {
                    // The labels are set here because these sliders' handlers return immediately
                    // while _isInitializing is set.
                    sliderFeather.Value = 0;
                    if (FindName("txtFeatheringValue") is TextBlock txtFeather) txtFeather.Text = "0 px";
                }

                if (FindName("sliderSharpening") is Slider sliderSharp)
                {
                    sliderSharp.Value = 0;
                    if (FindName("txtSharpeningValue") is TextBlock txtSharp) txtSharp.Text = "0%";
                }

                if (FindName("chkEdgeSmoothing") is CheckBox chkEdgeSmoothing)
                {
                    chkEdgeSmoothing.IsChecked = false;
                }

                if (FindName("chkMatteCleanup") is CheckBox chkMatteCleanup)
                {
                    chkMatteCleanup.IsChecked = false;
                }
                
                // Derived state is recomputed explicitly, because the Click-based handlers don't
                // fire for IsChecked changes made in code.
                UpdateCompressionOptimizeExclusivity();
                UpdateResizePanelsVisibility();
                UpdateFeatureAvailability();

                // Refresh slider labels
                UpdateHdrSliderLabels();
            }
            finally
            {
                _isInitializing = false;
            }

            // After resetting, save settings to file
            _currentOptions = new ImageConversionOptions();
            // A new object replaces the old one instead of being changed in place, so an object
            // the caller passed to LoadOptions keeps its pre-reset values. The reset state reaches
            // the parent only through OptionsApplied.
            SaveCurrentOptions();
        }

        private void btnBrowseSaveDirectory_Click(object sender, RoutedEventArgs e)
        {
            // The Windows Forms dialog is disposed by the using block. Cancelling leaves the text
            // unchanged; choosing a folder sets the text and so raises TextChanged.
            using (var folderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtSaveDirectory.Text = folderDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Auto-disable the custom save checkbox when the directory textbox is cleared,
        /// so the tile's save destination doesn't remain blank.
        /// </summary>
        private void txtSaveDirectory_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Whitespace-only text also counts as empty. Unchecking here raises chkCustomSave's
            // Unchecked handler, which hides the panel and saves unless initializing.
            if (string.IsNullOrWhiteSpace(txtSaveDirectory.Text))
            {
                // Tick is off when no directory; auto-disable the toggle to keep arrangement clean
                if (chkCustomSave.IsChecked == true)
                {
                    chkCustomSave.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Animates the custom save directory panel visibility and helper label
        /// when the "Use Custom Save Directory" checkbox is toggled.
        /// </summary>
        private void UpdateCustomSaveState()
        {
            // The animation speed multiplies the duration. Values strictly between 0 and 10 are
            // used as they are; anything else, or missing settings, means 1.0. For example, speed
            // 2 gives 400 ms to show and 300 ms to hide.
            bool show = chkCustomSave.IsChecked == true;
            
            // Check animation settings
            SettingsData currentSettings = UserSettings.LoadSettings();
            bool reduceMotion = currentSettings?.ReduceMotion ?? false;
            double speed = currentSettings?.AnimationSpeed > 0 && currentSettings?.AnimationSpeed < 10 
                ? currentSettings!.AnimationSpeed 
                : 1.0;

            if (show)
            {
                // Animate to visible state
                spCustomSave.Visibility = Visibility.Visible;
                // With reduced motion the panel simply appears at full opacity.
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 1.0;
                }
                else
                {
                    var animation = new DoubleAnimation
                    {
                        From = 0.0,
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(200 * speed),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    spCustomSave.BeginAnimation(OpacityProperty, animation);
                }
            }
            else
            {
                // Animate to hidden state
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 0.0;
                    spCustomSave.Visibility = Visibility.Collapsed;
                }
                else
                {
                    var animation = new DoubleAnimation
                    {
                        From = 1.0,
                        To = 0.0,
                        Duration = TimeSpan.FromMilliseconds(150 * speed),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };
                    // Visibility collapses only after the fade finishes, so the panel keeps its
                    // space during the 150 ms × speed fade-out. The animation holds its end value
                    // of 0 afterwards, and the next show animates from 0 again.
                    animation.Completed += (s, e) =>
                    {
                        spCustomSave.Visibility = Visibility.Collapsed;
                    };
                    spCustomSave.BeginAnimation(OpacityProperty, animation);
                }
            }
        }

        private void cbRemBgModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // These background-removal and upscale handlers bypass _currentOptions. Each one loads
            // settings, changes one field and saves at once, and returns early while
            // _isInitializing is set. Only items that carry a Tag change the model.
            if (_isInitializing) return;
            if (cbRemBgModel.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                settings.RemBgModel = item.Tag.ToString();
                Selmelia.Utilities.UserSettings.SaveSettings(settings);
            }
        }

        private void sliderFeathering_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (txtFeatheringValue != null)
            {
                // The label and stored value are truncated: 3.8 shows "3 px" and stores 3.
                txtFeatheringValue.Text = $"{(int)sliderFeathering.Value} px";
            }
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            settings.RemBgEdgeFeathering = (int)sliderFeathering.Value;
            Selmelia.Utilities.UserSettings.SaveSettings(settings);
        }

        private void sliderSharpening_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (txtSharpeningValue != null)
            {
                // Same truncation as feathering: 42.9 shows "42%" and stores 42.
                txtSharpeningValue.Text = $"{(int)sliderSharpening.Value}%";
            }
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            settings.RemBgEdgeSharpening = (int)sliderSharpening.Value;
            Selmelia.Utilities.UserSettings.SaveSettings(settings);
        }

        private void chkEdgeSmoothing_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            settings.RemBgEdgeSmoothing = chkEdgeSmoothing.IsChecked ?? false;
            Selmelia.Utilities.UserSettings.SaveSettings(settings);
        }

        private void chkMatteCleanup_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            settings.RemBgMatteCleanup = chkMatteCleanup.IsChecked ?? false;
            Selmelia.Utilities.UserSettings.SaveSettings(settings);
        }

        private void chkAutoEdgeRefinement_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            // Settings are written only if the checkbox is found by name; otherwise nothing is
            // saved.
            if (FindName("chkAutoEdgeRefinement") is CheckBox chk)
            {
                settings.RemBgAutoEdgeRefinement = chk.IsChecked ?? false;
                Selmelia.Utilities.UserSettings.SaveSettings(settings);
            }
        }

        private void cbUpscaleModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            // Uses the sender rather than a named field, so it acts on whichever combo raised the
            // event.
            if (sender is ComboBox cb && cb.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                settings.UpscaleModelPreference = item.Tag.ToString();
                Selmelia.Utilities.UserSettings.SaveSettings(settings);
            }
        }

        /// <summary>
        /// Finds the parent Expander control and smoothly refreshes its animated header title
        /// if the child control changes the expander's header state dynamically.
        /// </summary>
        private void RefreshParentExpander(System.Windows.DependencyObject child)
        {
            // Walks up the visual parents of child to the nearest Expander; nothing happens if
            // there is none or it is collapsed. Otherwise the content's MaxHeight and Opacity are
            // animated to 0, those animations are cleared, and the expander is closed. After 80 ms
            // it is reopened, and the nearest ScrollViewer's vertical offset is restored so the
            // view keeps its position.
            var parent = child;
            Expander? expander = null;

            while (parent != null)
            {
                // GetParent returns null at the root, which ends the loop without finding an
                // expander.
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                if (parent is Expander exp)
                {
                    expander = exp;
                    break;
                }
            }

            if (expander != null && expander.IsExpanded)
            {
                var content = expander.Content as FrameworkElement;
                if (content != null)
                {
                    // Locate parent ScrollViewer to preserve scroll position
                    ScrollViewer? parentScroll = null;
                    double savedScrollOffset = 0;
                    DependencyObject? scrollParent = expander;
                    while (scrollParent != null)
                    {
                        scrollParent = System.Windows.Media.VisualTreeHelper.GetParent(scrollParent);
                        if (scrollParent is ScrollViewer sv)
                        {
                            parentScroll = sv;
                            savedScrollOffset = sv.VerticalOffset;
                            break;
                        }
                    }

                    // Animation settings are read defensively; any failure keeps speed 1.0 and
                    // full motion.
                    double speed = 1.0;
                    bool reduceMotion = false;
                    try 
                    { 
                        var settings = UserSettings.LoadSettings();
                        if (settings != null)
                        {
                            if (settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10)
                            {
                                speed = settings.AnimationSpeed;
                            }
                            reduceMotion = settings.ReduceMotion;
                        }
                    } 
                    catch { }

                    if (reduceMotion)
                    {
                        // Reduced motion toggles IsExpanded off and on at once, then restores the
                        // scroll offset immediately.
                        expander.IsExpanded = false;
                        expander.IsExpanded = true;
                        parentScroll?.ScrollToVerticalOffset(savedScrollOffset);
                        return;
                    }

                    // The starting height is ActualHeight, else RenderSize, else 100 when nothing
                    // has been measured. For example, 340 px of content animates from 340 to 0
                    // over 260 ms at speed 1, while its opacity fades over 220 ms.
                    double contentHeight = content.ActualHeight > 0 ? content.ActualHeight : content.RenderSize.Height;
                    if (contentHeight < 1) contentHeight = 100;

                    var heightAnim = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = contentHeight,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(260 * speed),
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                    };

                    var opacityAnim = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1.0,
                        To = 0.0,
                        Duration = TimeSpan.FromMilliseconds(220 * speed),
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                    };

                    heightAnim.Completed += (ts, te) =>
                    {
                        // Passing null to BeginAnimation removes the animations so the local
                        // values set next take effect. Clearing MaxHeight lets the reopened
                        // content size freely.
                        content.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                        content.BeginAnimation(UIElement.OpacityProperty, null);
                        content.ClearValue(FrameworkElement.MaxHeightProperty);
                        content.Opacity = 1.0;

                        expander.IsExpanded = false;

                        // After collapse, reopen the expander using a safe delayed dispatcher timer
                        // to let UI layout processing resolve properly before animating back open.
                        var reopenTimer = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(80)
                        };
                        // The timer stops itself on its first tick, so the expander is reopened
                        // only once.
                        reopenTimer.Tick += (s, e) =>
                        {
                            reopenTimer.Stop();
                            expander.IsExpanded = true;

                            if (parentScroll != null)
                            {
                                // The scroll restore is queued at Loaded priority, so it runs
                                // after the reopened content has been laid out.
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    parentScroll.ScrollToVerticalOffset(savedScrollOffset);
                                }), System.Windows.Threading.DispatcherPriority.Loaded);
                            }
                        };
                        reopenTimer.Start();
                    };

                    // Both animations start together. The collapse and reopen hang on the
                    // Completed event of the longer height animation.
                    content.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                    content.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
                }
            }
        }
    }
    #endregion
}
