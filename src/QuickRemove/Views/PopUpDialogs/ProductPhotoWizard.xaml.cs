/*
 * Renders a caller-supplied subject image onto marketplace presets, previews the first selected
 * preset, and writes one PNG or JPEG per selected preset into a folder the user picks. The list
 * box is filled from the preset list in the same order, so list box indices are used directly as
 * indices into that list. Selection and slider changes re-render the preview on the UI thread.
 * Export awaits a folder dialog, then encodes each preset. Closing fades opacity to zero, raises
 * DialogCompleted, then calls Close, and flags stop deactivation and close requests from starting
 * a second fade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Selmelia.Utilities;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class ProductPhotoWizard : Window
    {
        /// <summary>
        /// Each preview and export renders a new image from this subject and disposes only the
        /// rendered image, never the subject.
        /// </summary>
        private readonly Image<Rgba32> _subject;
        /// <summary>
        /// Position in this list equals item position in lstMarketplaces, because the constructor
        /// adds items in this order.
        /// </summary>
        private readonly List<MarketplacePreset> _presets;
        /// <summary>
        /// Stays null until the folder dialog is confirmed.
        /// </summary>
        private string _outputFolder;
        /// <summary>
        /// True while the fade-out runs, which makes CloseWithAnimation, OnClosing and
        /// OnDeactivated return early.
        /// </summary>
        private bool _isClosingWithAnimation = false;
        /// <summary>
        /// Set when the fade finishes, so the final Close call passes OnClosing instead of being
        /// cancelled and faded again.
        /// </summary>
        private bool _allowImmediateClose = false;
        /// <summary>
        /// Keeps OnDeactivated from closing the window while the save dialog has focus.
        /// </summary>
        private bool _isShowingNativeDialog = false;

        public string OutputFolder => _outputFolder;
        /// <summary>
        /// Reset to 0 at the start of each export and raised once per file written.
        /// </summary>
        public int ExportedCount { get; private set; }
        /// <summary>
        /// Raised once when the fade-out ends, with the value given to CloseWithAnimation, or false
        /// if none was given.
        /// </summary>
        public event Action<bool>? DialogCompleted;

        public ProductPhotoWizard(Image<Rgba32> subject)
        {
            InitializeComponent();

            _subject = subject;
            _presets = MarketplacePresets.GetAll();

            foreach (var preset in _presets)
            {
                // The list shows ToString, while the summary text and file names use Name.
                lstMarketplaces.Items.Add(preset.ToString());
            }

            // Select first item by default
            if (lstMarketplaces.Items.Count > 0)
                lstMarketplaces.SelectedIndex = 0;

            // Register deactivation handler
            this.Deactivated += OnDeactivated;

            // Initial opacity
            this.Opacity = 0;
            // Opacity starts at 0, so without this fade-in the window would stay invisible.
            this.Loaded += (s, e) => {
                var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                this.BeginAnimation(OpacityProperty, anim);
            };
        }

        /// <summary>
        /// Closes only when focus was lost by a click on the owning MainWindow. The cursor position
        /// is converted from device pixels to DIPs and tested against the owner's bounds, so at
        /// 150% scaling device (300,300) becomes (200,200). Without a presentation source, the raw
        /// device position is used.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e)
        {
            if (_isShowingNativeDialog || _isClosingWithAnimation)
                return;

            // Close when the user clicked back onto the main window
            if (!this.IsActive)
            {
                var mainWin = this.Owner as MainWindow;
                if (mainWin != null)
                {
                    var mousePos = System.Windows.Forms.Control.MousePosition;
                    var devicePos = new System.Windows.Point(mousePos.X, mousePos.Y);
                    var dipPos = PresentationSource.FromVisual(mainWin)?.CompositionTarget?.TransformFromDevice.Transform(devicePos) ?? devicePos;
                    var bounds = new System.Drawing.Rectangle((int)mainWin.Left, (int)mainWin.Top, (int)mainWin.ActualWidth, (int)mainWin.ActualHeight);
                    if (bounds.Contains((int)dipPos.X, (int)dipPos.Y))
                    {
                        CloseWithAnimation();
                    }
                }
            }
        }

        /// <summary>
        /// The first close request is cancelled and turned into a fade. The Close at the end of the
        /// fade is let through because _allowImmediateClose is then true.
        /// </summary>
        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowImmediateClose || _isClosingWithAnimation)
                return;

            e.Cancel = true;
            CloseWithAnimation();
        }

        private void CloseWithAnimation(bool? dialogResult = null)
        {
            if (_isClosingWithAnimation) return;
            _isClosingWithAnimation = true;

            // The fade starts from the current opacity, so a close during the fade-in doesn't jump
            // to full opacity first.
            var anim = new DoubleAnimation(this.Opacity, 0, TimeSpan.FromMilliseconds(180));
            anim.Completed += (s, e) =>
            {
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;
                // A null result, as from click-away or window close, is reported as false.
                DialogCompleted?.Invoke(dialogResult ?? false);
                this.Close();
            };
            this.BeginAnimation(OpacityProperty, anim);
        }

        private void lstMarketplaces_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var count = lstMarketplaces.SelectedItems.Count;
            if (count == 0)
            {
                txtSummary.Text = "No marketplaces selected.";
            }
            else
            {
                var selectedNames = new List<string>();
                // The count comes from SelectedItems, while only indices inside the preset range
                // add a name.
                foreach (var idx in lstMarketplaces.SelectedIndices())
                {
                    if (idx >= 0 && idx < _presets.Count)
                        selectedNames.Add(_presets[idx].Name);
                }
                txtSummary.Text = $"{count} selected: {string.Join(", ", selectedNames)}";
            }
            UpdatePreview();
        }

        private void sliderFrameFill_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // txtFrameFillPercent is null if ValueChanged fires before that element is created
            // while the XAML loads.
            if (txtFrameFillPercent == null) return;
            txtFrameFillPercent.Text = $"{(int)sliderFrameFill.Value}%";
            UpdatePreview();
        }

        /// <summary>
        /// Only the first index yielded by SelectedIndices is rendered. No selection or an
        /// out-of-range index leaves the old preview as it is.
        /// </summary>
        private void UpdatePreview()
        {
            if (_subject == null) return;

            var selectedIndices = lstMarketplaces.SelectedIndices().ToList();
            if (selectedIndices.Count == 0) return;

            // Preview the first selected preset
            int previewIdx = selectedIndices[0];
            if (previewIdx < 0 || previewIdx >= _presets.Count) return;
            var preview = _presets[previewIdx];

            // Slider percent becomes a fraction, so 85 becomes 0.85, and 85 is used if the slider
            // doesn't exist yet.
            double fillTarget = (sliderFrameFill?.Value ?? 85) / 100.0;

            // A rendering failure is swallowed and the previous preview stays.
            try
            {
                // The rendered image can be disposed right away because ImageSharpToBitmapSource
                // copies its pixels into a separate array.
                using var productImage = CreateProductImage(_subject, preview, fillTarget);
                if (productImage != null)
                {
                    imgPreview.Source = ImageSharpToBitmapSource(productImage);
                }
            }
            catch { }
        }

        private static Image<Rgba32> CreateProductImage(Image<Rgba32> subject, MarketplacePreset preset, double fillTarget = 0.85)
            => MarketplacePresets.CreateProductImage(subject, preset, fillTarget);

        private async void btnExport_Click(object sender, RoutedEventArgs e)
        {
            var selectedIndices = lstMarketplaces.SelectedIndices().ToList();
            if (selectedIndices.Count == 0)
            {
                MessageBox.Show("Please select at least one marketplace.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Save location
            _isShowingNativeDialog = true;
            try
            {
                var saveDialog = new CustomSaveDialog
                {
                    DefaultFileName = "product_photos",
                    DefaultExtension = "png",
                    DefaultDirectory = "",
                    SourceImageWidth = _subject?.Width ?? 0,
                    SourceImageHeight = _subject?.Height ?? 0,
                    AllowFormatChange = false,
                    Title = LocalizationManager.Instance.Translate("Export Product Photos"),
                    Mode = CustomSaveDialog.SaveMode.FolderBatch,
                    FolderDescription = "Select output folder for product photos",
                    Owner = this
                };

                // Turns the modeless Show into an awaitable result. TrySetResult ignores any later
                // completion.
                var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                saveDialog.DialogCompleted += (confirmed) => tcs.TrySetResult(confirmed);

                saveDialog.Show();

                // Both the event result and Confirmed must be true, otherwise nothing is exported.
                if (!await tcs.Task || !saveDialog.Confirmed)
                    return;

                // Folder is directly in SaveFilePath
                _outputFolder = saveDialog.SaveFilePath;
            }
            finally
            {
                _isShowingNativeDialog = false;
            }

            // Export
            ExportedCount = 0;
            // Read once, so every preset uses the same fill.
            double fillTarget = sliderFrameFill.Value / 100.0;
            try
            {
                foreach (var idx in selectedIndices)
                {
                    if (idx < 0 || idx >= _presets.Count) continue;

                    var preset = _presets[idx];

                    using var productImage = CreateProductImage(_subject, preset, fillTarget);
                    if (productImage == null) continue;

                    // For example, Name "Shop Main", 1000x1000 and Format "png" give
                    // product_shop_main_1000x1000.png.
                    var filename = $"product_{preset.Name.Replace(" ", "_").ToLower()}_{preset.Width}x{preset.Height}.{preset.Format}";
                    var fullPath = Path.Combine(_outputFolder, filename);
                    var safePath = FileNameFormatter.GetUniqueFilePath(fullPath);

                    using var stream = File.Create(safePath);
                    // Only Format exactly "png" uses PngEncoder. Every other value is written as
                    // JPEG with the preset's JpegQuality.
                    if (preset.Format == "png")
                        productImage.Save(stream, new PngEncoder());
                    else
                        productImage.Save(stream, new JpegEncoder { Quality = preset.JpegQuality });

                    ExportedCount++;
                }

                // Reached only when the loop finishes. An exception stops the loop, keeps files
                // already written and counted in ExportedCount, and leaves the window open.
                CloseWithAnimation(true);
            }
            catch (Exception ex)
            {
                ThemedErrorDialog.ShowError(LocalizationManager.Instance.Translate("Error exporting") + ": " + ex.Message, ex.StackTrace, this);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(false);
        }

        /// <summary>
        /// Copies ImageSharp RGBA pixels into a BGRA byte array laid out for WPF Bgra32 at 96 DPI.
        /// The stride is width*4, so a 500-pixel row takes 2000 bytes. Alpha is copied unchanged.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource ImageSharpToBitmapSource(Image<Rgba32> image)
        {
            var width = image.Width;
            var height = image.Height;
            var stride = width * 4;
            var pixels = new byte[height * stride];

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        int offset = y * stride + x * 4;
                        pixels[offset] = row[x].B;
                        pixels[offset + 1] = row[x].G;
                        pixels[offset + 2] = row[x].R;
                        pixels[offset + 3] = row[x].A;
                    }
                }
            });

            var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32,
                null, pixels, stride);
            // Freezing makes the bitmap immutable, so other threads can use it.
            bitmap.Freeze();
            return bitmap;
        }
    }

    internal static class ListBoxExtensions
    {
        /// <summary>
        /// Yields indices lazily in SelectedItems order. IndexOf returns the first equal item, so
        /// items with equal text map to the same index.
        /// </summary>
        public static IEnumerable<int> SelectedIndices(this ListBox listBox)
        {
            foreach (var item in listBox.SelectedItems)
            {
                int idx = listBox.Items.IndexOf(item);
                if (idx >= 0)
                    yield return idx;
            }
        }
    }
}
