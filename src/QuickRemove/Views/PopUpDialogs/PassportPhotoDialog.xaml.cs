/*
 * Builds a passport photo from a given RGBA subject image. The user picks a country preset, a
 * background colour, a frame fill and a vertical position, and sees a live preview. Choosing a
 * preset, picking a colour or moving a slider each call UpdatePreview, which renders with
 * PassportPhotoProcessor.CreatePassportPhoto and shows the result as a frozen WPF bitmap. Generate
 * renders the final image with the same settings. Every close goes through CloseWithAnimation,
 * which fades out, raises DialogCompleted and then closes; OnClosing cancels other closes while no
 * fade has started and sends them there instead.
 */
using Selmelia.Utilities;
using ImageSharp = SixLabors.ImageSharp;
using ImageSharpPixelFormats = SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfImage = System.Windows.Controls.Image;
using WpfColors = System.Windows.Media.Colors;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class PassportPhotoDialog : Window
    {
        /// <summary>
        /// Only read here, never disposed by this dialog.
        /// </summary>
        private readonly ImageSharp.Image<ImageSharpPixelFormats.Rgba32> _subject;
        private readonly List<PassportPreset> _presets;
        /// <summary>
        /// Set only by Generate and exposed through GeneratedPhoto; this dialog does not dispose
        /// it.
        /// </summary>
        private ImageSharp.Image<ImageSharpPixelFormats.Rgba32>? _generatedPhoto;
        /// <summary>
        /// True while the fade-out runs; it blocks a second fade and keeps OnClosing from
        /// cancelling a close.
        /// </summary>
        private bool _isClosingWithAnimation;
        /// <summary>
        /// Set just before the final Close so that OnClosing lets that call through.
        /// </summary>
        private bool _allowImmediateClose;
        /// <summary>
        /// Stops OnDeactivated from closing the dialog while the colour picker has focus.
        /// </summary>
        private bool _isShowingColorPicker;
        
        public ImageSharp.Image<ImageSharpPixelFormats.Rgba32>? GeneratedPhoto => _generatedPhoto;
        public event Action<bool>? DialogCompleted;
        /// <summary>
        /// Starts as white; it is replaced by the preset's colour on selection or by the picker's
        /// result.
        /// </summary>
        private string _backgroundColorHex = "#FFFFFF";

        public PassportPhotoDialog(ImageSharp.Image<ImageSharpPixelFormats.Rgba32> subject)
        {
            InitializeComponent();
            _subject = subject;
            // The combo box entries are added in list order, so a combo index can be used directly
            // as an index into _presets.
            _presets = PassportPhotoProcessor.GetPresets();

            foreach (var preset in _presets)
            {
                cmbCountry.Items.Add(preset.ToString());
            }

            if (cmbCountry.Items.Count > 0)
            {
                // Selecting the first entry gives the dialog a starting preset. With no presets
                // nothing is selected, and UpdatePreview and Generate then return early.
                cmbCountry.SelectedIndex = 0;
            }
            
            // Attach deactivated event
            Deactivated += OnDeactivated;
            
            // Start invisible and fade in once loaded
            Opacity = 0;
            // Opacity is set to 0 first so the window never shows fully opaque before the fade-in
            // starts.
            Loaded += (s, e) =>
            {
                // Fast fade-in animation when window is loaded
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                BeginAnimation(Window.OpacityProperty, fadeIn);
            };
        }

        /// <summary>
        /// Closes the dialog when focus moves away because the user clicked inside the owning
        /// MainWindow; focus moving to any other window leaves it open.
        /// </summary>
        private void OnDeactivated(object? sender, EventArgs e)
        {
            // Don't close if color picker is showing or if we're already closing
            if (_isShowingColorPicker || _isClosingWithAnimation)
                return;
            
            // If dialog is not active and main window is still active, close
            if (!IsActive)
            {
                if (Owner is MainWindow mainWindow)
                {
                    // Check if click was inside the main window bounds
                    var screenPos = System.Windows.Forms.Control.MousePosition;
                    // Forms MousePosition gives device pixels, while Left/Top are
                    // device-independent units. For example, at 150% scaling a cursor at 300,150
                    // maps to 200,100. Identity is used when the window has no presentation
                    // source.
                    var fromDevice = PresentationSource.FromVisual(mainWindow)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                    var mousePos = fromDevice.Transform(new Point(screenPos.X, screenPos.Y));
                    var rect = new Rect(
                        mainWindow.Left,
                        mainWindow.Top,
                        mainWindow.ActualWidth,
                        mainWindow.ActualHeight);
                    
                    if (rect.Contains(mousePos))
                    {
                        // A null result reaches DialogCompleted as false.
                        CloseWithAnimation(null);
                    }
                }
            }
        }
        
        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel any immediate close
            if (!_allowImmediateClose && !_isClosingWithAnimation)
            {
                // A close from the title bar or Alt+F4 is cancelled here and replayed as the
                // fade-out.
                e.Cancel = true;
                CloseWithAnimation(null);
            }
        }
        
        private void CloseWithAnimation(bool? dialogResult)
        {
            if (_isClosingWithAnimation) return;
            
            _isClosingWithAnimation = true;
            
            // Quick fade-out animation
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            // Order matters here. _allowImmediateClose must be true before Close runs, because
            // Close re-enters OnClosing; otherwise that close would be cancelled and a new fade
            // would start.
            fadeOut.Completed += (s, e) =>
            {
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;
                DialogCompleted?.Invoke(dialogResult ?? false);
                Close();
            };
            BeginAnimation(Window.OpacityProperty, fadeOut);
        }

        private void cmbCountry_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cmbCountry.SelectedIndex < 0 || cmbCountry.SelectedIndex >= _presets.Count) return;

            var preset = _presets[cmbCountry.SelectedIndex];
            txtDimensions.Text = $"{preset.WidthPx} x {preset.HeightPx} px";

            _backgroundColorHex = preset.BackgroundHex;
            // If the preset's hex does not parse, the swatch and label fall back to white, but
            // _backgroundColorHex keeps the preset string.
            try
            {
                var color = (WpfColor)WpfColorConverter.ConvertFromString(_backgroundColorHex);
                bgColorPreview.Background = new WpfSolidColorBrush(color);
                txtBgColor.Text = _backgroundColorHex;
            }
            catch
            {
                bgColorPreview.Background = Brushes.White;
                txtBgColor.Text = "#FFFFFF";
            }

            UpdatePreview();
        }

        private void bgColorPreview_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Prevent dialog from closing when color picker opens
                _isShowingColorPicker = true;
                
                // Open custom color picker dialog
                var colorDialog = new ColorPickerDialog(
                    (WpfColor)WpfColorConverter.ConvertFromString(_backgroundColorHex))
                {
                    Owner = this
                };

                if (colorDialog.ShowDialog() == true)
                {
                    var wpfColor = colorDialog.SelectedColor;
                    // Alpha is dropped. For example, R=255, G=128, B=0 gives "#FF8000".
                    _backgroundColorHex = $"#{wpfColor.R:X2}{wpfColor.G:X2}{wpfColor.B:X2}";
                    bgColorPreview.Background = new WpfSolidColorBrush(wpfColor);
                    txtBgColor.Text = _backgroundColorHex;
                    UpdatePreview();
                }
            }
            catch
            {
                // Ignore color dialog errors
            }
            finally
            {
                _isShowingColorPicker = false;
            }
        }

        private void sliderFrameFill_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while the XAML is still loading, before the label exists.
            if (txtFrameFill == null) return;
            txtFrameFill.Text = $"{(int)sliderFrameFill.Value}%";
            UpdatePreview();
        }

        private void sliderVerticalPos_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtVerticalPos == null) return;
            txtVerticalPos.Text = ((int)sliderVerticalPos.Value).ToString();
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            if (_subject == null || cmbCountry.SelectedIndex < 0) return;

            try
            {
                var preset = _presets[cmbCountry.SelectedIndex];
                // Slider percentages become fractions, for example 95 becomes 0.95. The defaults
                // apply only when a slider is null.
                double frameFill = (sliderFrameFill?.Value ?? 95) / 100.0;
                double verticalPos = (sliderVerticalPos?.Value ?? 0) / 100.0;
                // Disposing the preview at the end of this scope is fine, because
                // ImageSharpToBitmapSource copies the pixels into its own array.
                using var preview = PassportPhotoProcessor.CreatePassportPhoto(_subject, preset, _backgroundColorHex, frameFill, verticalPos);

                if (preview != null)
                {
                    imgPreview.Source = ImageSharpToBitmapSource(preview);
                }
            }
            catch
            {
                // Silently fail preview update
            }
        }

        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            if (_subject == null || cmbCountry.SelectedIndex < 0)
                return;

            var preset = _presets[cmbCountry.SelectedIndex];
            double frameFill = (sliderFrameFill?.Value ?? 95) / 100.0;
            double verticalPos = (sliderVerticalPos?.Value ?? 0) / 100.0;
            // Unlike the preview, this call is not wrapped in try, so an exception from it
            // propagates out of the click handler.
            _generatedPhoto = PassportPhotoProcessor.CreatePassportPhoto(_subject, preset, _backgroundColorHex, frameFill, verticalPos);
            CloseWithAnimation(true);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(false);
        }

        private static BitmapSource ImageSharpToBitmapSource(ImageSharp.Image<Rgba32> image)
        {
            int width = image.Width;
            int height = image.Height;
            // Uses 4 bytes per pixel with no row padding. A 600x800 image gives stride 2400 and
            // 1,920,000 bytes.
            int stride = width * 4;
            var pixels = new byte[height * stride];

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    var rowSpan = accessor.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        int idx = y * stride + x * 4;
                        // Bytes are written in B, G, R, A order to match the Bgra32 format passed
                        // to BitmapSource.Create.
                        pixels[idx] = rowSpan[x].B;           // Blue
                        pixels[idx + 1] = rowSpan[x].G;       // Green
                        pixels[idx + 2] = rowSpan[x].R;       // Red
                        pixels[idx + 3] = rowSpan[x].A;       // Alpha
                    }
                }
            });

            var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32,
                null, pixels, stride);
            // Freezing makes the bitmap immutable, so WPF can use it across threads.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
