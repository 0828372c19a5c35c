/*
 * Builds an outlined sticker from a caller-supplied subject image, using a thickness slider and an
 * outline colour chosen in a modal picker. Thickness changes are debounced through a timer before
 * the preview is re-rendered at 512 on a worker thread. Export renders at the subject's larger
 * dimension on the UI thread, stores the result in GeneratedSticker, and closes with true. Closing
 * uses the same fade-out, DialogCompleted and Close order, guarded by flags.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using RgbaColor = SixLabors.ImageSharp.Color;
using Selmelia.Utilities;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class StickerExportDialog : Window
    {
        private readonly Image<Rgba32> _subject;
        /// <summary>
        /// Kept as "#RRGGBB". The WPF ColorConverter reads it for the picker and ImageSharp
        /// ParseHex reads it for rendering, and any alpha is dropped.
        /// </summary>
        private string _outlineColorHex = "#FFFFFF";
        private bool _isClosingWithAnimation = false;
        private bool _allowImmediateClose = false;
        /// <summary>
        /// Keeps OnDeactivated from closing the dialog while the modal colour picker has focus.
        /// </summary>
        private bool _isShowingColorPicker = false;
        /// <summary>
        /// Created on the first slider change and reused afterwards.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _previewDebounceTimer;

        /// <summary>
        /// Set only by Export before closing, so it stays null after cancel or click-away.
        /// </summary>
        public Image<Rgba32>? GeneratedSticker { get; private set; }
        public event Action<bool>? DialogCompleted;

        public StickerExportDialog(Image<Rgba32> subject)
        {
            InitializeComponent();
            _subject = subject;

            this.Deactivated += OnDeactivated;
            
            // Add closing interceptor for animation
            this.Closing += OnClosing;

            // Initial opacity
            this.Opacity = 0;
            this.Loaded += (s, e) => {
                var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                this.BeginAnimation(OpacityProperty, anim);
            };

            // Renders an initial preview, with thickness 5 used if the slider isn't created yet.
            UpdatePreview();
        }

        /// <summary>
        /// Fades out only when focus went to a click inside the owning MainWindow. The cursor is
        /// converted from device pixels to DIPs and tested against the owner's Left, Top,
        /// ActualWidth and ActualHeight.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e)
        {
            if (_isShowingColorPicker || _isClosingWithAnimation)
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

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowImmediateClose || _isClosingWithAnimation)
                return;

            // The first close request is cancelled into a fade, and the Close after the fade
            // passes because _allowImmediateClose is set.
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
                // A null result, as from click-away or window close, is reported as false.
                DialogCompleted?.Invoke(dialogResult ?? false);
                this.Close();
            };
            this.BeginAnimation(OpacityProperty, anim);
        }

        private void sliderThickness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // txtThicknessValue is null if ValueChanged fires while the XAML is still loading.
            if (txtThicknessValue == null) return;
            txtThicknessValue.Text = $"{(int)sliderThickness.Value}";
            
            if (_previewDebounceTimer == null)
            {
                _previewDebounceTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                _previewDebounceTimer.Tick += (s, args) =>
                {
                    // Stopping makes each restart fire only once.
                    _previewDebounceTimer.Stop();
                    UpdatePreview();
                };
            }
            
            // Restarting on each change renders once, 100 ms after the last move. Dragging through
            // 3, 4, 5 and 6 within 100 ms gives one render at 6.
            _previewDebounceTimer.Stop();
            _previewDebounceTimer.Start();
        }

        private void outlineColorPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                _isShowingColorPicker = true;
                // Any failure here, such as an unparsable hex value, is swallowed, and finally
                // still clears the flag.
                var picker = new ColorPickerDialog((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_outlineColorHex))
                {
                    Owner = this
                };
                
                if (picker.ShowDialog() == true)
                {
                    var c = picker.SelectedColor;
                    // X2 gives two upper-case hex digits per channel, so R=255, G=128, B=0 becomes
                    // #FF8000.
                    _outlineColorHex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    outlineColorPreview.Background = new SolidColorBrush(c);
                    txtOutlineColor.Text = _outlineColorHex;
                    UpdatePreview();
                }
            }
            catch { }
            finally { _isShowingColorPicker = false; }
        }

        private async void UpdatePreview()
        {
            if (_subject == null) return;

            try
            {
                // Thickness and colour are read on the UI thread before Task.Run, because WPF
                // controls can't be read from the worker.
                int thicknessPercent = (int)(sliderThickness?.Value ?? 5);
                string colorHex = _outlineColorHex;

                var bitmap = await System.Threading.Tasks.Task.Run(() =>
                {
                    var outlineColor = RgbaColor.ParseHex(colorHex);
                    // The rendered sticker is disposed once it has been converted to a bitmap.
                    using var sticker = StickerExporter.CreateStickerCustom(_subject, thicknessPercent, outlineColor, 512, 0);
                    return sticker != null ? ImageSharpToBitmapSource(sticker) : null;
                });

                if (bitmap != null)
                {
                    // Works across threads only because ImageSharpToBitmapSource freezes the
                    // bitmap.
                    imgPreview.Source = bitmap;
                }
            }
            catch { }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_subject == null) return;

            int thicknessPercent = (int)sliderThickness.Value;
            var outlineColor = RgbaColor.ParseHex(_outlineColorHex);

            // Auto-detect best output size from the subject image
            int maxDim = Math.Max(_subject.Width, _subject.Height);
            GeneratedSticker = StickerExporter.CreateStickerCustom(_subject, thicknessPercent, outlineColor, maxDim, 0);

            // GeneratedSticker is already set when DialogCompleted(true) fires after the fade.
            CloseWithAnimation(true);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(false);
        }

        // ─── Helpers ────────────────────────────────────────────────────
        private static System.Windows.Media.Imaging.BitmapSource ImageSharpToBitmapSource(Image<Rgba32> image)
        {
            // Swaps ImageSharp RGBA into WPF Bgra32 byte order, with a stride of width*4. Freezing
            // at the end lets a bitmap built on the preview worker thread be set as the source on
            // the UI thread.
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
}
