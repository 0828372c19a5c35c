/*
 * A modal save dialog that gathers a target file path or folder, an output format, JPEG/WebP
 * quality, an optional resize and an optional 4x upscale choice, and exposes them as result
 * properties once it closes. Callers set the input properties before showing it. OnLoaded then
 * fills the upscale model list, applies the mode and license gating, loads defaults from
 * UserSettings and builds the output summary, while _isInitializing keeps the format-change
 * handler quiet. Handlers for the filename, format, quality, resize and upscale controls recompute
 * the shown full path and the size estimate as the user edits. Save copies control values into the
 * result properties and persists preferences outside FolderBatch mode; Save, Cancel, focus loss
 * and the Closing handler all route through CloseWithAnimation, which raises DialogCompleted
 * before the window really closes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using Forms = System.Windows.Forms;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class CustomSaveDialog : Window
    {
        /// <summary>
        /// Set when the fade-out starts, so later close requests, Deactivated and OnClosing do not
        /// start a second fade.
        /// </summary>
        private bool _isClosingWithAnimation = false;
        /// <summary>
        /// Becomes true only just before DialogCompleted fires and the real Close runs; until then
        /// OnClosing cancels every close and turns it into the animated path.
        /// </summary>
        private bool _allowImmediateClose = false;
        /// <summary>
        /// True while the folder browser is open, because that modal takes activation away and
        /// would otherwise trigger the auto-cancel in OnDeactivated.
        /// </summary>
        private bool _isShowingBrowseDialog = false;

        /// <summary>
        /// When true, editing one resize box rewrites the other from _aspectRatio; flipped by
        /// btnLockAspect_Click.
        /// </summary>
        private bool _lockAspectRatio = true;
        /// <summary>
        /// Re-entry guard: writing the partner box raises its own TextChanged, which must not
        /// recompute the box the user is typing in.
        /// </summary>
        private bool _suppressAspectUpdate = false;
        /// <summary>
        /// True from the start of OnLoaded until defaults are in place, so selections made by
        /// SelectFormat during setup do not animate panels or rewrite the path early.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Remembers whether the quality panel is shown, so AnimateSection runs only when the
        /// jpg/webp need actually flips.
        /// </summary>
        private bool _qualityVisible = false;
        /// <summary>
        /// Source width divided by height; it stays 1.0 when no source size is given, so a locked
        /// resize then keeps both boxes equal.
        /// </summary>
        private double _aspectRatio = 1.0;

        /// <summary>
        /// Raised while UpdateFullPath writes a suffixed name back into txtFileName, so the
        /// TextChanged this causes returns at once instead of looping.
        /// </summary>
        private bool _suppressFileNameUpdate = false;
        private SaveMode _mode = SaveMode.SingleImage;

        // Public properties — set before ShowDialog()
        public string DefaultFileName { get; set; } = "image";
        /// <summary>
        /// Format tag to preselect, with or without a leading dot; if the caller sets it to empty,
        /// the last saved format is used instead.
        /// </summary>
        public string DefaultExtension { get; set; } = "png";
        /// <summary>
        /// Folder the path is built in. Empty at load falls back to the last save folder, then the
        /// Desktop; the Browse button replaces it.
        /// </summary>
        public string DefaultDirectory { get; set; } = "";
        public bool AllowFormatChange { get; set; } = true;
        public string Title { get; set; } = "";
        /// <summary>
        /// When non-empty it wins over DefaultExtension at load, and in TextFile mode it is the
        /// format returned whatever the combo shows.
        /// </summary>
        public string LockedFormat { get; set; } = "";
        public string FolderDescription { get; set; } = "";  // FolderBatch only: shown as OS folder browser label
        /// <summary>
        /// Both dimensions must be positive to seed the resize boxes and the aspect ratio;
        /// otherwise the output line shows only the format.
        /// </summary>
        public int SourceImageWidth { get; set; }
        public int SourceImageHeight { get; set; }
        public SaveMode Mode { get { return _mode; } set { _mode = value; } }
        /// <summary>
        /// When false, Save passes the path through FileNameFormatter.GetUniqueFilePath in every
        /// mode but FolderBatch, and the live preview does so in every mode but FolderBatch and
        /// TextFile.
        /// </summary>
        public bool AllowOverwrite { get; set; } = false;

        // Result properties — read after ShowDialog() returns
        public string SaveFilePath { get; private set; } = "";          // folder path for FolderBatch
        public string SelectedFormat { get; private set; } = "png";
        public int Quality { get; private set; } = 95;
        /// <summary>
        /// Each stays null unless resize is checked and its box holds a positive integer; width and
        /// height are decided independently, so one can be set without the other.
        /// </summary>
        public int? ResizeWidth { get; private set; } = null;
        public int? ResizeHeight { get; private set; } = null;
        public bool ShouldUpscale { get; private set; } = false;
        /// <summary>
        /// Falls back to Quality when no model item is selected.
        /// </summary>
        public RealEsrganProcessor.UpscaleModel SelectedUpscaleModel { get; private set; } = RealEsrganProcessor.UpscaleModel.Quality;
        /// <summary>
        /// True only after Save has passed the empty-name check.
        /// </summary>
        public bool Confirmed { get; private set; } = false;

        /// <summary>
        /// Raised once with the confirmed flag, just before Close: after the fade-out, or at once
        /// under reduce motion.
        /// </summary>
        public event Action<bool>? DialogCompleted;

        /// <summary>
        /// Chosen through Mode; ApplyMode, PopulateUpscaleModels, GetSelectedFormat,
        /// UpdateFullPath, UpdateOutputInfo and btnSave_Click each branch on it.
        /// </summary>
        public enum SaveMode
        {
            SingleImage,   // default: single item save (PNG/JPG/BMP etc.)
            FolderBatch,   // multi-file save: pick a folder, no filename
            AnimatedMedia, // MP4/MOV/WebM/APNG/Animated WebP/AVIF
            TextFile       // CSV/TXT save: format locked, no format combo
        }

        /// <summary>
        /// Starts fully transparent so OnLoaded can fade it in; SizeChanged recentres the window
        /// over its owner whenever its size changes, for instance when a section expands.
        /// </summary>
        public CustomSaveDialog()
        {
            InitializeComponent();
            Opacity = 0;
            Loaded += OnLoaded;
            Deactivated += OnDeactivated;
            SizeChanged += OnSizeChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Order matters: the model list must exist before ApplyMode runs license gating on it,
            // which lets the Basic-tier Fast selection replace the default chosen in
            // PopulateUpscaleModels; the summary comes last because it reads the selected format
            // and sizes.
            _isInitializing = true;
            PopulateUpscaleModels();
            ApplyMode();
            PopulateDefaults();
            UpdateOutputInfo();

            // Set initial panel visibility without animation
            string fmt = GetSelectedFormat();
            // Set directly rather than through AnimateSection so the dialog opens already in its
            // final layout.
            bool showQuality = fmt == "jpg" || fmt == "webp";
            _qualityVisible = showQuality;
            panelQuality.MaxHeight = showQuality ? double.PositiveInfinity : 0;
            panelQuality.Opacity = showQuality ? 1 : 0;

            _isInitializing = false;

            // Fade in (respect reduce motion setting)
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                Opacity = 1;
                return;
            }
            // 200 ms fade from the zero opacity set in the constructor.
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Keeps the dialog centred on its owner by subtracting half its own size from the owner's
        /// centre; for example, an owner at Left 100 with width 1000 has its centre at 600, so a
        /// 400-wide dialog gets Left 400.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Owner == null) return;
            double ownerCenterX = Owner.Left + Owner.ActualWidth / 2;
            double ownerCenterY = Owner.Top + Owner.ActualHeight / 2;
            Left = ownerCenterX - (ActualWidth / 2);
            Top = ownerCenterY - (ActualHeight / 2);
        }

        private void ApplyMode()
        {
            switch (_mode)
            {
                // Only sections are hidden here; the quality panel's visibility is decided in
                // OnLoaded from the locked format.
                case SaveMode.TextFile:
                    // Format and quality are locked — extension already set via DefaultExtension/LockedFormat
                    panelFormat.Visibility = Visibility.Collapsed;
                    panelResize.Visibility = Visibility.Collapsed;
                    panelUpscale.Visibility = Visibility.Collapsed;
                    break;
                case SaveMode.AnimatedMedia:
                    // Show only video formats
                    cmbFormatMp4.Visibility = Visibility.Visible;
                    cmbFormatMov.Visibility = Visibility.Visible;
                    cmbFormatWebm.Visibility = Visibility.Visible;
                    cmbFormatApng.Visibility = Visibility.Visible;
                    cmbFormatAnimWebp.Visibility = Visibility.Visible;
                    cmbFormatAvif.Visibility = Visibility.Visible;
                    cmbFormatGif.Visibility = Visibility.Visible;
                    // Hide still image formats
                    foreach (var item in cmbFormat.Items)
                    {
                        if (item is ComboBoxItem ci)
                        {
                            var tag = ci.Tag?.ToString() ?? "";
                            if (tag == "bmp" || tag == "tiff" || tag == "jpg" || tag == "png")
                                ci.Visibility = Visibility.Collapsed;
                        }
                    }
                    // Hide plain webp (still) — cmbFormatAnimWebp already made visible above.
                    foreach (var item in cmbFormat.Items)
                    {
                        if (item is ComboBoxItem ci)
                        {
                            var tag = ci.Tag?.ToString() ?? "";
                            if (tag == "webp" && ci.Name != "cmbFormatAnimWebp")
                                ci.Visibility = Visibility.Collapsed;
                        }
                    }
                    panelUpscale.Visibility = Visibility.Collapsed;
                    break;
                case SaveMode.FolderBatch:
                    // Adds the "original" choice; UpdateOutputInfo shows its upper-cased tag as
                    // "Original Format".
                    cmbFormatOriginal.Visibility = Visibility.Visible;
                    break;
            }

            // Lock format if needed
            if (!AllowFormatChange)
                cmbFormat.IsEnabled = false;

            // Runs after the mode changes and after the upscale list is filled, so gating can
            // disable and reselect items that now exist.
            ApplyLicenseGating();

            if (!string.IsNullOrEmpty(Title))
                txtHeader.Text = Title;
        }

        /// <summary>
        /// Compares the tier string by exact value. Traced case by case: "Free" limits formats to
        /// png and disables resize and upscale; "Basic" keeps all formats and resize, but only the
        /// Fast model; "Pro" leaves everything open; any other string disables resize only.
        /// </summary>
        private void ApplyLicenseGating()
        {
            var licenseType = LicenseGateHelper.GetCurrentTier();

            // Format gating: Free → PNG only
            if (licenseType == "Free")
            {
                foreach (var item in cmbFormat.Items)
                {
                    if (item is ComboBoxItem ci)
                    {
                        var tag = ci.Tag?.ToString() ?? "";
                        // Non-png items are dimmed and disabled; the suffix is added only when the
                        // label holds no "[" yet, so running this twice does not stack labels.
                        if (tag != "png")
                        {
                            ci.IsEnabled = false;
                            ci.Opacity = 0.5;
                            var cur = ci.Content?.ToString() ?? "";
                            if (!cur.Contains("["))
                                ci.Content = cur + " [Basic]";
                        }
                    }
                }
            }

            // Resize gating: Free → disabled
            if (licenseType != "Basic" && licenseType != "Pro")
            {
                chkResize.IsEnabled = false;
                chkResize.Opacity = 0.5;
                txtResizeLicense.Visibility = Visibility.Visible;
            }

            // Upscale gating: Free → disabled, Basic → toggle on with Fast model only
            if (licenseType == "Free")
            {
                chkUpscale.IsEnabled = false;
                chkUpscale.Opacity = 0.5;
                badgePro.Visibility = Visibility.Visible;
            }
            else if (licenseType == "Basic")
            {
                chkUpscale.IsEnabled = true;

                // Disable Quality model for Basic
                foreach (var item in cmbUpscaleModel.Items)
                {
                    // Items are matched by the enum in Tag, not by their text.
                    if (item is ComboBoxItem ci && ci.Tag is RealEsrganProcessor.UpscaleModel model && model == RealEsrganProcessor.UpscaleModel.Quality)
                    {
                        ci.IsEnabled = false;
                        ci.Opacity = 0.5;
                        var cur = ci.Content?.ToString() ?? "";
                        if (!cur.Contains("["))
                            ci.Content = cur + " [Pro]";
                    }
                }

                // Auto-select Fast model
                foreach (var item in cmbUpscaleModel.Items)
                {
                    if (item is ComboBoxItem ci && ci.Tag is RealEsrganProcessor.UpscaleModel model)
                    {
                        if (model == RealEsrganProcessor.UpscaleModel.Fast)
                        {
                            cmbUpscaleModel.SelectedItem = ci;
                            break;
                        }
                    }
                }
            }

            // Hide upscale section if NO model is available
            if (!RealEsrganProcessor.IsAnyModelAvailable())
            {
                panelUpscale.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fills controls from the input properties and saved settings; called once from OnLoaded
        /// after ApplyMode.
        /// </summary>
        private void PopulateDefaults()
        {
            var settings = UserSettings.LoadSettings();

            // Filename
            txtFileName.Text = DefaultFileName;

            // Fall back to the last used folder, then the Desktop
            if (string.IsNullOrEmpty(DefaultDirectory))
            {
                DefaultDirectory = !string.IsNullOrEmpty(settings.LastSaveDirectory)
                    ? settings.LastSaveDirectory
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // Precedence is LockedFormat, then DefaultExtension, then the last saved format; since
            // DefaultExtension starts as "png", the saved format is used only when a caller clears
            // it.
            var format = !string.IsNullOrEmpty(DefaultExtension)
                ? DefaultExtension
                : settings.LastSaveFormat;
            if (!string.IsNullOrEmpty(LockedFormat))
                format = LockedFormat;

            // The format is selected before the path is built because UpdateFullPath takes its
            // extension from the selection.
            SelectFormat(format);
            UpdateFullPath();

            // Text and hint are written explicitly because ValueChanged does not fire when the
            // stored value equals the slider's current value.
            sliderQuality.Value = settings.LastSaveQuality;
            txtQualityValue.Text = settings.LastSaveQuality.ToString();
            UpdateQualityHint((int)sliderQuality.Value);

            if (SourceImageWidth > 0 && SourceImageHeight > 0)
            {
                // Example: 1920 x 1080 gives 1.777..., later used to link the resize boxes.
                _aspectRatio = (double)SourceImageWidth / SourceImageHeight;
                txtResizeWidth.Text = SourceImageWidth.ToString();
                txtResizeHeight.Text = SourceImageHeight.ToString();
            }

            // Upscale - default OFF
            chkUpscale.IsChecked = false;
        }

        /// <summary>
        /// Rebuilds the model combo from GetAvailableModels, storing each model enum in Tag, where
        /// gating and GetSelectedUpscaleModel read it back.
        /// </summary>
        private void PopulateUpscaleModels()
        {
            cmbUpscaleModel.Items.Clear();

            foreach (var (model, displayName) in RealEsrganProcessor.GetAvailableModels())
            {
                var item = new ComboBoxItem { Content = displayName, Tag = model };
                cmbUpscaleModel.Items.Add(item);
            }

            // Auto-select default based on mode
            var defaultModel = _mode == SaveMode.AnimatedMedia
                ? RealEsrganProcessor.UpscaleModel.Fast
                : RealEsrganProcessor.UpscaleModel.Quality;

            bool modelFound = false;
            foreach (ComboBoxItem item in cmbUpscaleModel.Items)
            {
                if (item.Tag is RealEsrganProcessor.UpscaleModel model)
                {
                    if (model == defaultModel)
                    {
                        cmbUpscaleModel.SelectedItem = item;
                        modelFound = true;
                        break;
                    }
                }
            }

            // Fallback: select first available if default not found
            if (!modelFound && cmbUpscaleModel.Items.Count > 0)
            {
                cmbUpscaleModel.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Normalises the input, so ".JPG" becomes "jpg" and null becomes "png", then matches an
        /// item's tag exactly; hidden or disabled items can still be chosen this way, and no match
        /// selects index 0.
        /// </summary>
        private void SelectFormat(string format)
        {
            format = format?.ToLowerInvariant()?.TrimStart('.') ?? "png";
            foreach (ComboBoxItem item in cmbFormat.Items)
            {
                if (item.Tag?.ToString() == format)
                {
                    cmbFormat.SelectedItem = item;
                    return;
                }
            }
            cmbFormat.SelectedIndex = 0; // fallback to PNG
        }

        /// <summary>
        /// TextFile mode ignores the combo entirely; otherwise it returns the selected tag, or
        /// "png" when nothing is selected or the tag is null.
        /// </summary>
        private string GetSelectedFormat()
        {
            if (_mode == SaveMode.TextFile)
                return LockedFormat;
            if (cmbFormat.SelectedItem is ComboBoxItem item)
                return item.Tag?.ToString() ?? "png";
            return "png";
        }

        /// <summary>
        /// Rebuilds the preview path from the folder, typed name and format. When overwriting is
        /// off and the file exists, the unique path is shown instead, and if rewriteFileName is
        /// true its base name is also written into the textbox. Typing passes false so the user's
        /// text is not rewritten under the caret.
        /// </summary>
        private void UpdateFullPath(bool rewriteFileName = true)
        {
            if (_suppressFileNameUpdate) return;

            // The null-conditional covers calls made before the named controls are connected.
            string fileName = txtFileName?.Text ?? DefaultFileName;
            string ext = GetSelectedFormat();
            string fullPath = Path.Combine(DefaultDirectory, $"{fileName}.{ext}");

            // Auto-increment suffix if file already exists, so the user
            // sees the actual path that will be written — not just their typed base name.
            // FolderBatch and TextFile modes skip this check.
            // AllowOverwrite == true means the user explicitly wants to replace an existing file.
            if (!AllowOverwrite && _mode != SaveMode.FolderBatch && _mode != SaveMode.TextFile)
            {
                string unique = FileNameFormatter.GetUniqueFilePath(fullPath);
                if (unique != fullPath)
                {
                    // Strip the directory + extension back out to get the suffixed base name
                    string uniqueBase = Path.GetFileNameWithoutExtension(unique);
                    // Suppress the TextChanged → UpdateFullPath loop while writing the suffixed name back.
                    fullPath = unique;
                    if (rewriteFileName)
                    {
                        _suppressFileNameUpdate = true;
                        txtFileName.Text = uniqueBase;
                        // The caret moves to the end so further typing continues after the suffix.
                        txtFileName.CaretIndex = uniqueBase.Length;
                        _suppressFileNameUpdate = false;
                    }
                }
            }

            if (txtFullPath != null)
                txtFullPath.Text = fullPath;
        }

        /// <summary>
        /// Shows final size, format and a size estimate. Example: source 1000 x 500, no resize,
        /// upscale on, png gives 4000 x 2000, or 8,000,000 pixels at 1 byte each, shown as "~7.6
        /// MB".
        /// </summary>
        private void UpdateOutputInfo()
        {
            if (txtOutputInfo == null) return;

            int w = SourceImageWidth;
            int h = SourceImageHeight;

            // If resize is enabled, use target dimensions
            if (chkResize?.IsChecked == true)
            {
                // A blank, invalid or non-positive box falls back to the source size for that side
                // only.
                if (int.TryParse(txtResizeWidth?.Text, out int rw) && rw > 0) w = rw;
                if (int.TryParse(txtResizeHeight?.Text, out int rh) && rh > 0) h = rh;
            }

            // If upscale is checked, multiply output dimensions by 4
            if (chkUpscale?.IsChecked == true)
            {
                w = w * 4;
                h = h * 4;
            }

            string format = GetSelectedFormat().ToUpperInvariant();
            // With no usable size, only the format is shown, plus the upscale note when that box
            // is checked.
            if (w <= 0 || h <= 0)
            {
                string displayFormat = format == "ORIGINAL" ? "Original Format" : format;
                txtOutputInfo.Text = $"Output: {displayFormat}";
                if (chkUpscale?.IsChecked == true)
                {
                    txtOutputInfo.Text += "  |  4x Upscale";
                }
                return;
            }

            // Animated output skips the size estimate.
            if (_mode == SaveMode.AnimatedMedia)
            {
                txtOutputInfo.Text = $"Output: {w} x {h} px  |  {format}";
                return;
            }

            string size = EstimateFileSize(w, h, format);
            txtOutputInfo.Text = $"Output: {w} x {h} px  |  {format}  |  ~{size}";
        }

        /// <summary>
        /// Reads the enum from the selected item's Tag; falls back to Quality when nothing is
        /// selected, for example with an empty model list.
        /// </summary>
        private RealEsrganProcessor.UpscaleModel GetSelectedUpscaleModel()
        {
            if (cmbUpscaleModel?.SelectedItem is ComboBoxItem ci && ci.Tag is RealEsrganProcessor.UpscaleModel model)
            {
                return model;
            }
            return RealEsrganProcessor.UpscaleModel.Quality; // Default fallback
        }

        /// <summary>
        /// Rough estimate as pixels times bytes per pixel. Example: 1920 x 1080 JPEG at quality 95
        /// uses 0.08 + 0.95 x 0.7 = 0.745 bpp, so 2,073,600 x 0.745 = 1,544,832 bytes, shown as
        /// "1.5 MB". Tags with no case, such as "original", use 1.5 bpp.
        /// </summary>
        private string EstimateFileSize(int width, int height, string format)
        {
            if (width <= 0 || height <= 0) return "?";

            // The long keeps width x height from overflowing int for large upscaled sizes.
            long pixels = (long)width * height;
            double bytes;
            // Quality is read for every format but only changes the jpg and webp rates.
            int quality = (int)(sliderQuality?.Value ?? 95);

            switch (format.ToLowerInvariant())
            {
                case "jpg":
                case "jpeg":
                    // JPEG: bytes/pixel scales with quality
                    double jpegBpp = 0.08 + (quality / 100.0) * 0.7;
                    bytes = pixels * jpegBpp;
                    break;
                case "webp":
                    // Lossy WebP slightly better than JPEG
                    double webpBpp = 0.05 + (quality / 100.0) * 0.5;
                    bytes = pixels * webpBpp;
                    break;
                case "png":
                    // PNG: ~1 byte/pixel lossless
                    bytes = pixels * 1.0;
                    break;
                case "bmp":
                    // BMP: 4 bytes/pixel uncompressed
                    bytes = pixels * 4;
                    break;
                case "tif":
                case "tiff":
                    // TIFF: ~3.5 bytes/pixel
                    bytes = pixels * 3.5;
                    break;
                case "gif":
                    // GIF: ~0.5 bytes/pixel
                    bytes = pixels * 0.5;
                    break;
                case "mp4":
                case "mov":
                case "webm":
                    // Video - estimate differently
                    return "varies";
                default:
                    bytes = pixels * 1.5;
                    break;
            }

            return FormatBytes(bytes);
        }

        /// <summary>
        /// Steps in powers of 1024: bytes and KB with no decimals, MB with one, GB with two; 1024 *
        /// 1024 * 1024 still fits in an int.
        /// </summary>
        private static string FormatBytes(double bytes)
        {
            if (bytes < 1024) return $"{bytes:F0} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024:F0} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024 * 1024):F1} MB";
            return $"{bytes / (1024 * 1024 * 1024):F2} GB";
        }

        /// <summary>
        /// Bands are 90 and above, 70 to 89, 40 to 69, and below 40.
        /// </summary>
        private void UpdateQualityHint(int quality)
        {
            if (txtQualityHint == null) return;
            if (quality >= 90)
                txtQualityHint.Text = $"{quality} — High quality, larger file";
            else if (quality >= 70)
                txtQualityHint.Text = $"{quality} — Balanced quality and size";
            else if (quality >= 40)
                txtQualityHint.Text = $"{quality} — Smaller file, some quality loss";
            else
                txtQualityHint.Text = $"{quality} — Very small file, noticeable quality loss";
        }

        /// <summary>
        /// Expands or collapses a section through MaxHeight and Opacity. Running animations are
        /// cleared first, because an active animation overrides local values and would hide the new
        /// settings.
        /// </summary>
        private void AnimateSection(FrameworkElement panel, bool show)
        {
            if (panel == null) return;

            // Reduce motion: instant show/hide, no animation
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                panel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                panel.BeginAnimation(UIElement.OpacityProperty, null);
                panel.MaxHeight = show ? double.PositiveInfinity : 0;
                panel.Opacity = show ? 1 : 0;
                return;
            }

            panel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            panel.BeginAnimation(UIElement.OpacityProperty, null);

            var ease = new QuadraticEase();

            if (show)
            {
                ease.EasingMode = EasingMode.EaseOut;
                // The show animation stops at 200, so its Completed handler lifts MaxHeight to
                // infinity; otherwise content taller than 200 would stay clipped.
                var heightAnim = new DoubleAnimation { From = 0, To = 200, Duration = TimeSpan.FromMilliseconds(250), EasingFunction = ease };
                var fadeInAnim = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(250), EasingFunction = ease };
                heightAnim.Completed += (s, e) => { panel.BeginAnimation(FrameworkElement.MaxHeightProperty, null); panel.MaxHeight = double.PositiveInfinity; };
                fadeInAnim.Completed += (s, e) => { panel.BeginAnimation(UIElement.OpacityProperty, null); panel.Opacity = 1; };
                panel.MaxHeight = 0;
                panel.Opacity = 0;
                panel.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                panel.BeginAnimation(UIElement.OpacityProperty, fadeInAnim);
            }
            else
            {
                ease.EasingMode = EasingMode.EaseIn;
                // Collapsing starts from the measured height, or 200 if the panel has not been
                // laid out yet, so there is no jump.
                double currentHeight = panel.ActualHeight > 0 ? panel.ActualHeight : 200;
                var heightAnim = new DoubleAnimation { From = currentHeight, To = 0, Duration = TimeSpan.FromMilliseconds(200), EasingFunction = ease };
                var fadeOutAnim = new DoubleAnimation { From = 1, To = 0, Duration = TimeSpan.FromMilliseconds(200), EasingFunction = ease };
                heightAnim.Completed += (s, e) => { panel.BeginAnimation(FrameworkElement.MaxHeightProperty, null); panel.MaxHeight = 0; };
                fadeOutAnim.Completed += (s, e) => { panel.BeginAnimation(UIElement.OpacityProperty, null); panel.Opacity = 0; };
                panel.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                panel.BeginAnimation(UIElement.OpacityProperty, fadeOutAnim);
            }
        }

        /// <summary>
        /// DragMove is called only while the left button is down, since WPF throws from DragMove
        /// otherwise.
        /// </summary>
        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void txtFileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While the user types, only the shown path takes the suffix; the typed name is left as it is.
            UpdateFullPath(rewriteFileName: false);
        }

        /// <summary>
        /// Ignored during setup; the quality panel animates only when jpg/webp membership actually
        /// changes, then path and summary follow the new extension.
        /// </summary>
        private void cmbFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;

            string format = GetSelectedFormat();
            bool needsQuality = format == "jpg" || format == "webp";

            if (needsQuality != _qualityVisible)
            {
                _qualityVisible = needsQuality;
                AnimateSection(panelQuality, needsQuality);
            }

            UpdateFullPath();
            UpdateOutputInfo();
        }

        private void sliderQuality_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Text and hint writes are guarded or null-safe because ValueChanged can fire while
            // InitializeComponent is still setting the slider.
            int quality = (int)sliderQuality.Value;
            if (txtQualityValue != null)
                txtQualityValue.Text = quality.ToString();
            UpdateQualityHint(quality);
            UpdateOutputInfo();
        }

        private void chkResize_Changed(object sender, RoutedEventArgs e)
        {
            bool isChecked = chkResize.IsChecked == true;
            // Resize and upscale both change the reported dimensions, so each toggle also
            // refreshes the summary.
            AnimateSection(panelResizeInputs, isChecked);
            UpdateOutputInfo();
        }

        private void chkUpscale_Changed(object sender, RoutedEventArgs e)
        {
            bool isChecked = chkUpscale.IsChecked == true;
            AnimateSection(panelUpscaleOptions, isChecked);
            UpdateOutputInfo();
        }

        private void cmbUpscaleModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateOutputInfo();
        }

        private void btnLockAspect_Click(object sender, RoutedEventArgs e)
        {
            // Turning the lock back on does not resync the boxes; the next edit in either box
            // does.
            _lockAspectRatio = !_lockAspectRatio;
            btnLockAspect.Content = _lockAspectRatio ? "\uE72E" : "\uE785"; // Lock / Unlock
            btnLockAspect.Foreground = _lockAspectRatio
                ? (Brush)FindResource("AccentBrush")
                : (Brush)FindResource("SecondaryForegroundBrush");
        }

        /// <summary>
        /// Keeps width and height linked while locked. Example at 1920 x 1080: typing 960 in width
        /// writes round(960 / 1.777...) = 540 into height, and typing 720 in height writes 1280
        /// into width. Unlocked, suppressed or ratio-less edits only refresh the summary.
        /// </summary>
        private void ResizeDimension_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressAspectUpdate || !_lockAspectRatio)
            {
                UpdateOutputInfo();
                return;
            }

            if (_aspectRatio <= 0)
            {
                UpdateOutputInfo();
                return;
            }

            // The flag makes the partner box's TextChanged take the early return; finally clears
            // it even if the write throws.
            _suppressAspectUpdate = true;
            try
            {
                if (sender == txtResizeWidth && int.TryParse(txtResizeWidth.Text, out int newW) && newW > 0)
                {
                    int newH = (int)Math.Round(newW / _aspectRatio);
                    if (newH > 0)
                        txtResizeHeight.Text = newH.ToString();
                }
                else if (sender == txtResizeHeight && int.TryParse(txtResizeHeight.Text, out int newH2) && newH2 > 0)
                {
                    int newW2 = (int)Math.Round(newH2 * _aspectRatio);
                    if (newW2 > 0)
                        txtResizeWidth.Text = newW2.ToString();
                }
            }
            finally
            {
                _suppressAspectUpdate = false;
            }

            UpdateOutputInfo();
        }

        private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that does not parse as an integer, so only digits reach the
            // resize boxes.
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void btnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var folderDialog = new Forms.FolderBrowserDialog())
            {
                // In FolderBatch mode the caller's FolderDescription labels the browser.
                folderDialog.Description = _mode == SaveMode.FolderBatch
                    ? (FolderDescription ?? "Select output folder")
                    : "Select save folder";
                folderDialog.UseDescriptionForTitle = true;

                // The browser is seeded only with a folder that still exists.
                if (!string.IsNullOrEmpty(DefaultDirectory) && Directory.Exists(DefaultDirectory))
                    folderDialog.SelectedPath = DefaultDirectory;

                // The flag stays set while the browser is modal and is cleared in finally, so
                // OnDeactivated ignores the focus change.
                _isShowingBrowseDialog = true;
                try
                {
                    if (folderDialog.ShowDialog() == Forms.DialogResult.OK)
                    {
                        // The chosen folder replaces DefaultDirectory, which the preview, the
                        // returned path and the saved settings all use.
                        DefaultDirectory = folderDialog.SelectedPath;
                        UpdateFullPath();
                    }
                }
                finally
                {
                    _isShowingBrowseDialog = false;
                }
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace name keeps the dialog open with a warning.
            string fileName = txtFileName?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(fileName))
            {
                ThemedErrorDialog.ShowWarning(LocalizationManager.Instance.Translate("Please enter a file name."), this);
                return;
            }

            // Sanitize filename
            foreach (char c in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(c, '_');

            // Read values before closing
            SelectedFormat = GetSelectedFormat();
            Quality = (int)(sliderQuality?.Value ?? 95);
            ShouldUpscale = chkUpscale?.IsChecked == true;
            SelectedUpscaleModel = GetSelectedUpscaleModel();

            // A blank or non-positive box leaves that dimension null.
            if (chkResize?.IsChecked == true)
            {
                if (int.TryParse(txtResizeWidth?.Text, out int w) && w > 0)
                    ResizeWidth = w;
                if (int.TryParse(txtResizeHeight?.Text, out int h) && h > 0)
                    ResizeHeight = h;
            }

            if (_mode == SaveMode.FolderBatch)
            {
                // For batch, return the folder path only
                SaveFilePath = DefaultDirectory;
            }
            else
            {
                // The unique suffix is computed again at click time, so it reflects files that
                // exist at that moment, TextFile mode included.
                string fullPath = Path.Combine(DefaultDirectory, $"{fileName}.{SelectedFormat}");
                // Auto-increment suffix if needed (never overwrite unless allowed).
                SaveFilePath = AllowOverwrite ? fullPath : FileNameFormatter.GetUniqueFilePath(fullPath);
            }

            Confirmed = true;

            // FolderBatch is a per-session context and must not
            // overwrite the user's last single-save preferences.
            if (_mode != SaveMode.FolderBatch)
            {
                // The folder is saved too, so PopulateDefaults offers it next time when no
                // DefaultDirectory is given.
                var settings = UserSettings.LoadSettings();
                settings.LastSaveFormat = SelectedFormat;
                settings.LastSaveQuality = Quality;
                settings.LastSaveUpscale = ShouldUpscale;
                settings.LastSaveDirectory = DefaultDirectory;
                UserSettings.SaveSettings(settings);
            }

            CloseWithAnimation(true);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            CloseWithAnimation(false);
        }

        /// <summary>
        /// Cancels only when the mouse is over the owner at the moment of deactivation; switching
        /// to another app, or an owner that is not MainWindow, leaves the dialog open.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e)
        {
            if (_isShowingBrowseDialog || _isClosingWithAnimation || _allowImmediateClose)
                return;

            // Auto-cancel only when the dialog loses focus to the owner window
            // (the user clicked elsewhere in the app). Switching to another app
            // leaves the dialog open.
            if (Owner is MainWindow owner)
            {
                var pos = System.Windows.Forms.Control.MousePosition;
                var devicePos = new System.Windows.Point(pos.X, pos.Y);
                // The mouse position comes in device pixels and is converted to DIPs to match the
                // owner's Left and Top; at 150% scaling, device (300, 150) becomes (200, 100).
                var dipPos = PresentationSource.FromVisual(owner)?.CompositionTarget?.TransformFromDevice.Transform(devicePos) ?? devicePos;
                var ownerRect = new System.Drawing.Rectangle(
                    (int)owner.Left,
                    (int)owner.Top,
                    (int)owner.ActualWidth,
                    (int)owner.ActualHeight);

                if (ownerRect.Contains((int)dipPos.X, (int)dipPos.Y))
                {
                    Confirmed = false;
                    CloseWithAnimation(false);
                }
            }
        }

        /// <summary>
        /// Cancels the first close request and starts the fade instead; after the fade sets
        /// _allowImmediateClose, the repeated Close passes straight through.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowImmediateClose) return;

            e.Cancel = true;
            if (!_isClosingWithAnimation)
                CloseWithAnimation(false);
        }

        /// <summary>
        /// Runs once. It raises DialogCompleted and then closes, either at once under reduce motion
        /// or after a fade from the current opacity.
        /// </summary>
        private void CloseWithAnimation(bool confirmed)
        {
            if (_isClosingWithAnimation) return;
            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                DialogCompleted?.Invoke(confirmed);
                // Close is queued on the dispatcher rather than called inside the handler that
                // started it.
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }

            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (s, e) =>
            {
                _allowImmediateClose = true;
                DialogCompleted?.Invoke(confirmed);
                Close();
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        // --- Public: show/hide progress bar for batch operations ---

        public void ShowProgress(string status, int percent)
        {
            // Dispatcher.Invoke lets a background batch call this and waits until the UI is
            // updated; Save stays disabled while the bar is shown.
            Dispatcher.Invoke(() =>
            {
                panelProgress.Visibility = Visibility.Visible;
                txtProgressStatus.Text = status;
                progressBar.Value = percent;
                progressBar.Visibility = Visibility.Visible;
                btnSave.IsEnabled = false;
            });
        }

        public void ShowStatusText(string status)
        {
            // Shows a message without the bar and re-enables Save.
            Dispatcher.Invoke(() =>
            {
                panelProgress.Visibility = Visibility.Visible;
                txtProgressStatus.Text = status;
                progressBar.Visibility = Visibility.Collapsed;
                btnSave.IsEnabled = true;
            });
        }

        /// <summary>
        /// Resets the bar to 0 and hides the panel, making Save available again.
        /// </summary>
        public void HideProgress()
        {
            Dispatcher.Invoke(() =>
            {
                panelProgress.Visibility = Visibility.Collapsed;
                progressBar.Visibility = Visibility.Collapsed;
                progressBar.Value = 0;
                btnSave.IsEnabled = true;
            });
        }

        // --- License type helper ---

        private static string GetCurrentLicenseType()
        {
            // Returns the same tier string that ApplyLicenseGating compares.
            return Utilities.LicenseGateHelper.GetCurrentTier();
        }
    }
}
