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
        private readonly Image<Rgba32> _subject;
        private readonly List<MarketplacePreset> _presets;
        private string _outputFolder;
        private bool _isClosingWithAnimation = false;
        private bool _allowImmediateClose = false;
        private bool _isShowingNativeDialog = false;

        public string OutputFolder => _outputFolder;
        public int ExportedCount { get; private set; }
        public event Action<bool>? DialogCompleted;

        public ProductPhotoWizard(Image<Rgba32> subject)
        {
            InitializeComponent();

            _subject = subject;
            _presets = MarketplacePresets.GetAll();

            foreach (var preset in _presets)
            {
                lstMarketplaces.Items.Add(preset.ToString());
            }

            // Select first item by default
            if (lstMarketplaces.Items.Count > 0)
                lstMarketplaces.SelectedIndex = 0;

            // Register deactivation handler
            this.Deactivated += OnDeactivated;

            // Initial opacity
            this.Opacity = 0;
            this.Loaded += (s, e) => {
                var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                this.BeginAnimation(OpacityProperty, anim);
            };
        }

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
                    var bounds = new System.Drawing.Rectangle((int)mainWin.Left, (int)mainWin.Top, (int)mainWin.ActualWidth, (int)mainWin.ActualHeight);
                    if (bounds.Contains(mousePos))
                    {
                        CloseWithAnimation();
                    }
                }
            }
        }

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

            var anim = new DoubleAnimation(this.Opacity, 0, TimeSpan.FromMilliseconds(180));
            anim.Completed += (s, e) =>
            {
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;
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
            if (txtFrameFillPercent == null) return;
            txtFrameFillPercent.Text = $"{(int)sliderFrameFill.Value}%";
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            if (_subject == null) return;

            var selectedIndices = lstMarketplaces.SelectedIndices().ToList();
            if (selectedIndices.Count == 0) return;

            // Preview the first selected preset
            int previewIdx = selectedIndices[0];
            if (previewIdx < 0 || previewIdx >= _presets.Count) return;
            var preview = _presets[previewIdx];

            double fillTarget = (sliderFrameFill?.Value ?? 85) / 100.0;

            try
            {
                using var productImage = CreateProductImage(_subject, preview, fillTarget);
                if (productImage != null)
                {
                    imgPreview.Source = ImageSharpToBitmapSource(productImage);
                }
            }
            catch { }
        }

        private static Image<Rgba32> CreateProductImage(Image<Rgba32> subject, MarketplacePreset preset, double fillTarget = 0.85)
        {
            int targetW = preset.Width, targetH = preset.Height;

            // First, compute tight bounding box around non-transparent pixels
            int minX = subject.Width, maxX = 0, minY = subject.Height, maxY = 0;
            subject.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < row.Length; x++)
                    {
                        if (row[x].A > 10) // threshold for anti-aliased edges
                        {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }
            });

            // If image is fully transparent, fallback
            if (minX >= maxX || minY >= maxY)
            {
                return subject.Clone();
            }

            int subjectW = maxX - minX + 1;
            int subjectH = maxY - minY + 1;

            // Crop the image to just the subject
            using var cropped = subject.Clone(ctx => ctx.Crop(new Rectangle(minX, minY, subjectW, subjectH)));

            // Scale subject to occupy fillTarget% of the canvas (maintaining aspect ratio)
            double scaleW = (double)(targetW * fillTarget) / cropped.Width;
            double scaleH = (double)(targetH * fillTarget) / cropped.Height;
            double scale = Math.Min(scaleW, scaleH);

            int scaledW = Math.Max(1, (int)(cropped.Width * scale));
            int scaledH = Math.Max(1, (int)(cropped.Height * scale));

            cropped.Mutate(ctx => ctx.Resize(scaledW, scaledH));

            // Parse background color
            var bg = SixLabors.ImageSharp.Color.ParseHex(preset.BackgroundHex);

            // Create canvas
            var canvas = new Image<Rgba32>(targetW, targetH);

            // Fill background
            var bgPixel = bg.ToPixel<Rgba32>();
            canvas.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < targetH; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < targetW; x++)
                    {
                        row[x] = bgPixel;
                    }
                }
            });

            // Center the subject on the canvas
            int offsetX = (targetW - scaledW) / 2;
            int offsetY = (targetH - scaledH) / 2;

            // Blend the subject onto the canvas pixel by pixel
            canvas.ProcessPixelRows(cropped, (dstAccessor, srcAccessor) =>
            {
                for (int sy = 0; sy < scaledH; sy++)
                {
                    int dy = sy + offsetY;
                    if (dy < 0 || dy >= targetH) continue;

                    var dstRow = dstAccessor.GetRowSpan(dy);
                    var srcRow = srcAccessor.GetRowSpan(sy);

                    for (int sx = 0; sx < scaledW; sx++)
                    {
                        int dx = sx + offsetX;
                        if (dx < 0 || dx >= targetW) continue;

                        var srcPixel = srcRow[sx];
                        if (srcPixel.A == 255)
                        {
                            // Fully opaque — replace
                            dstRow[dx] = srcPixel;
                        }
                        else if (srcPixel.A > 0)
                        {
                            // Alpha blend with destination
                            float alpha = srcPixel.A / 255f;
                            float invAlpha = 1f - alpha;
                            var dstPixel = dstRow[dx];
                            dstRow[dx] = new Rgba32(
                                (byte)(srcPixel.R * alpha + dstPixel.R * invAlpha),
                                (byte)(srcPixel.G * alpha + dstPixel.G * invAlpha),
                                (byte)(srcPixel.B * alpha + dstPixel.B * invAlpha),
                                255);
                        }
                        // Skip fully transparent pixels
                    }
                }
            });

            return canvas;
        }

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

                var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                saveDialog.DialogCompleted += (confirmed) => tcs.TrySetResult(confirmed);

                saveDialog.Show();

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
            double fillTarget = sliderFrameFill.Value / 100.0;
            try
            {
                foreach (var idx in selectedIndices)
                {
                    if (idx < 0 || idx >= _presets.Count) continue;

                    var preset = _presets[idx];

                    using var productImage = CreateProductImage(_subject, preset, fillTarget);
                    if (productImage == null) continue;

                    var filename = $"product_{preset.Name.Replace(" ", "_").ToLower()}_{preset.Width}x{preset.Height}.{preset.Format}";
                    var fullPath = Path.Combine(_outputFolder, filename);
                    var safePath = FileNameFormatter.GetUniqueFilePath(fullPath);

                    using var stream = File.Create(safePath);
                    if (preset.Format == "png")
                        productImage.Save(stream, new PngEncoder());
                    else
                        productImage.Save(stream, new JpegEncoder { Quality = preset.JpegQuality });

                    ExportedCount++;
                }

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
            bitmap.Freeze();
            return bitmap;
        }
    }

    internal static class ListBoxExtensions
    {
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
