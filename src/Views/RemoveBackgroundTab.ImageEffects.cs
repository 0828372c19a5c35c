/*
 * Part of the background-removal tab: it applies image effects to a subject image and handles the
 * option controls that switch those effects on and off. Each bitmap effect converts a WPF
 * `BitmapSource` to an ImageSharp `Rgba32` image and mutates it, or passes it to a shadow,
 * reflection or outline processor. It then converts the result back to a frozen BGRA32
 * `BitmapSource` at 96 DPI. When a processor returns null, the unmodified image is converted
 * instead. Option handlers call `RunPostProcessingPipeline` when `_rawResultImage` exists and
 * record a labelled state through `SaveCurrentState`, except while `_isRestoringState` is set; the
 * animation helpers jump straight to their end values when the `ReduceMotion` setting is on.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Net.Http;
using Selmelia.Utilities;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaGradientStop = System.Windows.Media.GradientStop;
using MediaLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using DrawingImage = System.Windows.Media.DrawingImage;
using DrawingBrush = System.Windows.Media.DrawingBrush;
using DrawingGroup = System.Windows.Media.DrawingGroup;
using DrawingVisual = System.Windows.Media.DrawingVisual;
using GeometryDrawing = System.Windows.Media.GeometryDrawing;
using ImageDrawing = System.Windows.Media.ImageDrawing;
using MediaGeometry = System.Windows.Media.Geometry;
using RectangleGeometry = System.Windows.Media.RectangleGeometry;
using MediaImageBrush = System.Windows.Media.ImageBrush;
using MediaPen = System.Windows.Media.Pen;
using TransformedBitmap = System.Windows.Media.Imaging.TransformedBitmap;
using System.Drawing;
using WpfPoint = System.Windows.Point;

using WpfSize = System.Windows.Size;
using WpfStretch = System.Windows.Media.Stretch;
using MediaPixelFormat = System.Windows.Media.PixelFormat;
using WpfRect = System.Windows.Rect;
using RectF = System.Drawing.RectangleF;
using RectI = System.Drawing.Rectangle;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using PngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfImage = System.Windows.Controls.Image;
using WpfColor = System.Windows.Media.Color;
using SharpCompress.Archives;
using SharpCompress.Common;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Png;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;
using IODirectory = System.IO.Directory;
using WpfPixelFormat = System.Windows.Media.PixelFormat;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : UserControl
    {
        #region Animation & Motion Helpers

        /// <summary>
        /// Returns early for null or non-visible elements, so an element that is already collapsed
        /// or hidden is not animated again. Settings are reloaded from `UserSettings` on every
        /// call, so a change to `ReduceMotion` takes effect immediately.
        /// </summary>
        private void FadeOutElement(UIElement element, int durationMs = 200)
        {
            if (element == null || element.Visibility != Visibility.Visible)
                return;

            var settings = UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                // With reduced motion the element collapses at once, and opacity is reset to 1 so
                // it is fully opaque the next time it is made visible.
                element.Visibility = Visibility.Collapsed;
                element.Opacity = 1.0;
                return;
            }

            // The animation starts from the current opacity rather than 1.0, so an element that is
            // already partly transparent fades on without a visible jump.
            var animation = new System.Windows.Media.Animation.DoubleAnimation(element.Opacity, 0.0, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            };

            animation.Completed += (s, e) =>
            {
                // Removing the animation drops its held end value of 0 on `OpacityProperty`;
                // without this, the local `Opacity = 1.0` assignment below would stay masked by
                // the animation.
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Visibility = Visibility.Collapsed;
                element.Opacity = 1.0;
            };

            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>
        /// The text changes in two stages, each lasting `durationMs`: a fade-out, a text swap while
        /// invisible, then a fade-in. The default 150 ms gives a 300 ms transition in total.
        /// </summary>
        private void FadeTransitionButtonText(TextBlock textBlock, string newText, int durationMs = 150)
        {
            if (textBlock == null) return;

            var settings = UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                textBlock.Text = newText;
                return;
            }

            // The fade-out always starts at 1.0, so a call made while an earlier transition is
            // still running snaps the text back to full opacity before fading it.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(
                1.0, 0.0, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            };

            fadeOut.Completed += (s, e) =>
            {
                // The animation is released and opacity is set to 0 locally before the text swap,
                // so the new text never appears at full opacity ahead of its fade-in.
                textBlock.BeginAnimation(UIElement.OpacityProperty, null);
                textBlock.Opacity = 0.0;
                textBlock.Text = newText;

                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(
                    0.0, 1.0, TimeSpan.FromMilliseconds(durationMs))
                {
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };

                fadeIn.Completed += (s2, e2) =>
                {
                    // Clearing the fade-in leaves opacity as a plain local value of 1.0, so later
                    // direct assignments to `Opacity` take effect.
                    textBlock.BeginAnimation(UIElement.OpacityProperty, null);
                    textBlock.Opacity = 1.0;
                };

                textBlock.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };

            textBlock.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        #endregion

        // ── BitmapSource cloning / proxy ──

        /// <summary>Create a detached copy of a BitmapSource by converting to Bgra32 and copying pixels.</summary>
        private static BitmapSource CloneBitmapSource(BitmapSource source)
        {
            // Null passes straight through to the caller.
            if (source == null) return null;
            // Normalising to `Bgra32` fixes the layout at 4 bytes per pixel, so the row stride is
            // `w * 4`; for example, an 800-pixel-wide image gives 3200 bytes per row.
            var converted = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = converted.PixelWidth, h = converted.PixelHeight;
            int stride = w * 4;
            byte[] pixels = new byte[stride * h];
            converted.CopyPixels(pixels, stride, 0);
            // Unlike `ImageSharpToBitmapSource`, which always uses 96 DPI, the clone keeps the
            // source DPI. Freezing makes it immutable and usable from other threads.
            var clone = BitmapSource.Create(w, h, source.DpiX, source.DpiY, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
            clone.Freeze();
            return clone;
        }

        /// <summary>Create a ~2MP preview proxy from a full-resolution BitmapSource using TransformedBitmap.</summary>
        private static BitmapSource CreateDisplayProxy(BitmapSource fullRes)
        {
            if (fullRes == null) return null;
            // The pixel count is computed as a `long` because width times height can exceed
            // `int.MaxValue`; a 50000×50000 image has 2.5 billion pixels.
            long pixels = (long)fullRes.PixelWidth * fullRes.PixelHeight;
            const long targetPixels = 1920L * 1080L;
            // Images at or below 1920×1080 (2,073,600 pixels) get null rather than the source
            // itself, so callers must read null as "display the full-resolution image".
            if (pixels <= targetPixels) return null; // no proxy needed

            // The scale is the square root of the area ratio, so both axes shrink equally and the
            // area lands on the target. For example, 4000×3000 (12,000,000 pixels) gives a scale
            // of about 0.4157, which is roughly 1663×1247.
            double scale = Math.Sqrt((double)targetPixels / pixels);
            var transform = new TransformedBitmap(fullRes, new ScaleTransform(scale, scale));
            transform.Freeze();
            return transform;
        }

        /// <summary>Auto-enhance: ImageSharp Contrast(1.05) + Saturate(1.03).</summary>
        private static BitmapSource ApplyAutoEnhanceBitmap(BitmapSource source)
        {
            // The ImageSharp copy is disposed at the end of the method; the returned bitmap holds
            // its own copy of the pixels.
            using var image = BitmapSourceToImageSharp(source);
            // Both factors are just above 1, so contrast rises by 5% and saturation by 3%.
            image.Mutate(ctx => ctx.Contrast(1.05f).Saturate(1.03f));
            var result = ImageSharpToBitmapSource(image);
            result.Freeze();
            return result;
        }

        /// <summary>Smart crop: ImageSharp alpha scan + crop. Uses padding parameter.</summary>
        private static BitmapSource ApplySmartCropBitmap(BitmapSource source, int padding = 10)
        {
            using var image = BitmapSourceToImageSharp(source);
            // The bounds start inverted (minimum at full size, maximum at 0), so the first opaque
            // pixel found sets all four edges.
            int minX = image.Width, minY = image.Height, maxX = 0, maxY = 0;
            bool foundContent = false;
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < row.Length; x++)
                    {
                        // Pixels with alpha of 10 or less count as background, so a faint residual
                        // halo does not enlarge the crop box.
                        if (row[x].A > 10)
                        {
                            foundContent = true;
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }
            });
            // A fully transparent image is returned uncropped, avoiding a crop to an empty
            // rectangle. It is still rebuilt at 96 DPI.
            if (!foundContent)
            {
                var unmodified = ImageSharpToBitmapSource(image);
                unmodified.Freeze();
                return unmodified;
            }
            // Padding is clamped to the image edges, and the width and height get +1 because the
            // maxima are inclusive. For example, content at x 100–299 in a 400-pixel-wide image
            // with padding 10 becomes x 90–309, a width of 220.
            minX = Math.Max(0, minX - padding);
            minY = Math.Max(0, minY - padding);
            maxX = Math.Min(image.Width - 1, maxX + padding);
            maxY = Math.Min(image.Height - 1, maxY + padding);
            image.Mutate(ctx => ctx.Crop(new SixLabors.ImageSharp.Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1)));
            var result = ImageSharpToBitmapSource(image);
            result.Freeze();
            return result;
        }

        /// <summary>Drop shadow using ShadowProcessor with the given offset, blur and opacity.</summary>
        internal static BitmapSource ApplyShadowBitmap(BitmapSource source, float offsetX, float offsetY, float blur, float opacity)
        {
            using var image = BitmapSourceToImageSharp(source);
            // The mask stores each pixel's alpha as a grey level, so the shadow follows the
            // subject's silhouette whatever its colours are. It is created at the source size,
            // which the two-image row loop below relies on.
            using var alphaMask = new Image<L8>(image.Width, image.Height);
            image.ProcessPixelRows(alphaMask, (srcAcc, maskAcc) =>
            {
                for (int y = 0; y < srcAcc.Height; y++)
                {
                    var srcRow = srcAcc.GetRowSpan(y);
                    var maskRow = maskAcc.GetRowSpan(y);
                    for (int x = 0; x < srcRow.Length; x++)
                    {
                        maskRow[x] = new L8(srcRow[x].A);
                    }
                }
            });
            // The shadow colour is fixed to black here, while offset, blur and opacity come from
            // the caller.
            var settings = new ShadowProcessor.ShadowSettings
            {
                Mode = ShadowProcessor.ShadowMode.GenerateDropShadow,
                OffsetX = offsetX,
                OffsetY = offsetY,
                Blur = blur,
                Opacity = opacity,
                ShadowColor = SixLabors.ImageSharp.Color.Black
            };
            using var shadowLayer = ShadowProcessor.GenerateDropShadow(alphaMask, settings);
            // If either shadow generation or compositing returns null, the subject is returned
            // without a shadow.
            if (shadowLayer != null)
            {
                using var composited = ShadowProcessor.CompositeWithShadow(image, shadowLayer);
                if (composited != null)
                {
                    var result = ImageSharpToBitmapSource(composited);
                    result.Freeze();
                    return result;
                }
            }
            var fallback = ImageSharpToBitmapSource(image);
            fallback.Freeze();
            return fallback;
        }

        /// <summary>Subject adjustments: Brightness, Contrast, Saturation.</summary>
        private static BitmapSource ApplySubjectAdjustments(BitmapSource source, float brightness, float contrast, float saturation)
        {
            using var image = BitmapSourceToImageSharp(source);
            // Slider values are treated as percentage changes, where 0 maps to a factor of 1. For
            // example, brightness 20 gives 1.2, contrast -30 gives 0.7, and -100 gives 0.
            float brightFactor = 1.0f + brightness / 100f;
            float contrastFactor = 1.0f + contrast / 100f;
            float satFactor = 1.0f + saturation / 100f;
            image.Mutate(ctx =>
            {
                // Factors of exactly 1 are skipped, so an operation is added only for a slider
                // that has moved. Brightness is applied first, then contrast, then saturation.
                if (brightFactor != 1.0f) ctx.Brightness(brightFactor);
                if (contrastFactor != 1.0f) ctx.Contrast(contrastFactor);
                if (satFactor != 1.0f) ctx.Saturate(satFactor);
            });
            var result = ImageSharpToBitmapSource(image);
            result.Freeze();
            return result;
        }

        /// <summary>Contact shadow using ShadowProcessor defaults.</summary>
        private static BitmapSource ApplyContactShadowBitmap(BitmapSource source)
        {
            using var image = BitmapSourceToImageSharp(source);
            // The processor's output image replaces the source entirely; on null, the unmodified
            // subject is returned instead.
            using var contactLayer = ShadowProcessor.ApplyContactShadow(image, 0.35f, 1.0f);
            if (contactLayer != null)
            {
                var result = ImageSharpToBitmapSource(contactLayer);
                result.Freeze();
                return result;
            }
            var fallback = ImageSharpToBitmapSource(image);
            fallback.Freeze();
            return fallback;
        }

        /// <summary>Reflection using ReflectionProcessor with the given opacity and offset.</summary>
        internal static BitmapSource ApplyReflectionBitmap(BitmapSource source, float opacity, int offset = 0)
        {
            using var image = BitmapSourceToImageSharp(source);
            // The third argument to `ReflectionProcessor` is fixed at 0.30 here, while opacity and
            // offset are passed through from the caller.
            using var reflected = ReflectionProcessor.ApplyReflection(image, opacity, 0.30f, offset);
            if (reflected != null)
            {
                var result = ImageSharpToBitmapSource(reflected);
                result.Freeze();
                return result;
            }
            var fallback = ImageSharpToBitmapSource(image);
            fallback.Freeze();
            return fallback;
        }

        /// <summary>Outline using OutlineProcessor with the given thickness, color and opacity.</summary>
        internal static BitmapSource ApplyOutlineBitmap(BitmapSource source, int thickness, MediaColor wpfColor, float opacity, int smoothRadius = 0)
        {
            using var image = BitmapSourceToImageSharp(source);
            // All four WPF channels are copied, including alpha, so the colour's own transparency
            // reaches `OutlineProcessor` alongside the separate `opacity` argument.
            var color = SixLabors.ImageSharp.Color.FromRgba(wpfColor.R, wpfColor.G, wpfColor.B, wpfColor.A);
            using var outlined = OutlineProcessor.ApplyOutline(image, thickness, color, opacity, smoothRadius);
            if (outlined != null)
            {
                var result = ImageSharpToBitmapSource(outlined);
                result.Freeze();
                return result;
            }
            var fallback = ImageSharpToBitmapSource(image);
            fallback.Freeze();
            return fallback;
        }

        /// <summary>Convert a WPF BitmapSource (converted to BGRA32) to an ImageSharp Image&lt;Rgba32&gt;.</summary>
        internal static Image<Rgba32> BitmapSourceToImageSharp(BitmapSource source)
        {
            // Any input pixel format is normalised to `Bgra32` first, so the byte loop below can
            // assume 4 bytes per pixel in B, G, R, A order.
            var converted = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = converted.PixelWidth, h = converted.PixelHeight;
            int stride = w * 4;
            byte[] pixels = new byte[h * stride];
            converted.CopyPixels(pixels, stride, 0);
            // Swapping bytes 0 and 2 of each pixel turns B, G, R, A into R, G, B, A to match
            // `Rgba32`. For example, pure blue `FF,00,00,FF` becomes `00,00,FF,FF`, which is
            // `Rgba32(0,0,255,255)`.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte tmp = pixels[i]; pixels[i] = pixels[i + 2]; pixels[i + 2] = tmp;
            }
            // Only pixels cross over to the ImageSharp image; the source DPI is dropped.
            return SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(pixels, w, h);
        }

        /// <summary>Convert an ImageSharp Image&lt;Rgba32&gt; back to a WPF BitmapSource (BGRA32).</summary>
        internal static BitmapSource ImageSharpToBitmapSource(Image<Rgba32> image)
        {
            // Reverses `BitmapSourceToImageSharp`: each `Rgba32` pixel is written back as B, G, R,
            // A at offset `y * stride + x * 4`.
            int width = image.Width;
            int height = image.Height;
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        int off = y * stride + x * 4;
                        var p = row[x];
                        pixels[off]     = p.B;
                        pixels[off + 1] = p.G;
                        pixels[off + 2] = p.R;
                        pixels[off + 3] = p.A;
                    }
                }
            });

            // DPI is always 96, so a bitmap that goes through any ImageSharp effect loses its
            // original DPI, which affects its size in device-independent units.
            var bitmap = BitmapSource.Create(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// The radio buttons are checked in order: Contain first, then Stretch. Anything else,
        /// including neither being checked or the controls being null, yields Fill.
        /// </summary>
        private BackgroundCompositor.ImageFitMode GetSelectedImageFitMode()
        {
            if (rbFitContain?.IsChecked == true)
                return BackgroundCompositor.ImageFitMode.Fit;
            if (rbFitStretch?.IsChecked == true)
                return BackgroundCompositor.ImageFitMode.Stretch;

            return BackgroundCompositor.ImageFitMode.Fill;
        }

        private void chkAutoEnhance_Changed(object sender, RoutedEventArgs e)
        {
            // The licence gate applies only when the box is on and no state restore is running;
            // restoring a saved state with enhance on skips the check. On failure the box is
            // unchecked before the upgrade prompt appears.
            if (chkAutoEnhance?.IsChecked == true && !_isRestoringState && !LicenseGateHelper.IsBasicOrHigher())
            {
                chkAutoEnhance.IsChecked = false;
                LicenseGateHelper.ShowUpgradePrompt("Auto-Enhance Subject", "Basic", Window.GetWindow(this));
                return;
            }

            // The pipeline only runs when a raw result exists; before that, the toggle just
            // records the option.
            if (_rawResultImage != null)
                RunPostProcessingPipeline(false, false, true);
            // States are not saved while restoring, so applying a saved state does not record new
            // entries.
            if (!_isRestoringState) SaveCurrentState("Toggle Enhance");
        }

        private void chkHairRefinement_Changed(object sender, RoutedEventArgs e)
        {
            // This option is persisted to `UserSettings` straight away instead of rerunning the
            // pipeline. Skipping it during restore keeps restored values from overwriting the
            // saved preference.
            if (_isRestoringState) return;
            var settings = UserSettings.LoadSettings();
            settings.RemBgHairRefinement = chkHairRefinement?.IsChecked == true;
            UserSettings.SaveSettings(settings);
        }

        private void chkSmartCrop_Changed(object sender, RoutedEventArgs e)
        {
            bool show = chkSmartCrop?.IsChecked == true;
            // The padding sliders are shown or hidden first, then the crop is re-applied when
            // there is a result.
            AnimateCropPaddingSliders(show);

            if (_rawResultImage != null)
                RunPostProcessingPipeline(false, false, true);
            if (!_isRestoringState) SaveCurrentState("Toggle Smart Crop");
        }

        private void chkTemporalSmoothing_Changed(object sender, RoutedEventArgs e)
        {
            // Like the hair refinement option, this persists directly to `UserSettings` and is
            // skipped during restore.
            if (_isRestoringState) return;
            var settings = UserSettings.LoadSettings();
            settings.EnableTemporalSmoothing = chkTemporalSmoothing?.IsChecked == true;
            UserSettings.SaveSettings(settings);
        }

        private void chkWatermark_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRestoringState) return;
            // Watermark removal requires Pro license
            if (chkWatermark?.IsChecked != true && !LicenseGateHelper.IsProOrHigher())
            {
                chkWatermark.IsChecked = true; // Revert
                LicenseGateHelper.ShowUpgradePrompt("Remove Watermark", "Pro", Window.GetWindow(this));
                return;
            }
        }

        private void AnimateCropPaddingSliders(bool show)
        {
            if (cropPaddingSlidersPanel == null)
                return;

            // Under reduced motion, running animations are cleared first and then the end values
            // are set directly; otherwise the animations' held values would mask the assignments.
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                cropPaddingSlidersPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                cropPaddingSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                // `PositiveInfinity` removes the height limit, so the panel takes its natural
                // height.
                cropPaddingSlidersPanel.MaxHeight = show ? double.PositiveInfinity : 0;
                cropPaddingSlidersPanel.Opacity = show ? 1 : 0;
                return;
            }

            cropPaddingSlidersPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            cropPaddingSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (show)
            {
                // When showing, the height is restored at once and only opacity animates from 0 to
                // 1 over 250 ms.
                cropPaddingSlidersPanel.MaxHeight = double.PositiveInfinity;
                cropPaddingSlidersPanel.Opacity = 0;

                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0.0,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                fadeIn.Completed += (s, ev) =>
                {
                    cropPaddingSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    cropPaddingSlidersPanel.Opacity = 1.0;
                };
                cropPaddingSlidersPanel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                // When hiding, the panel keeps its height for the 200 ms fade and only collapses
                // to `MaxHeight` 0 once the fade completes.
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                };
                fadeOut.Completed += (s, ev) =>
                {
                    cropPaddingSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    cropPaddingSlidersPanel.Opacity = 0;
                    cropPaddingSlidersPanel.MaxHeight = 0;
                };
                cropPaddingSlidersPanel.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// The label updates on every change and truncates toward zero, so 12.7 shows as "12".
        /// </summary>
        private void CropPaddingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtCropPadding != null)
                txtCropPadding.Text = ((int)e.NewValue).ToString();

            // Without a result, or with smart crop off, there is nothing to re-crop, so only the
            // label changes.
            if (_rawResultImage == null || chkSmartCrop?.IsChecked != true)
                return;

            // The timer is created once and reused. Each slider change restarts its 80 ms
            // countdown, so a drag triggers a single pipeline run and a single saved state 80 ms
            // after the last movement.
            if (_cropPaddingDebounceTimer == null)
            {
                _cropPaddingDebounceTimer = new DispatcherTimer();
                _cropPaddingDebounceTimer.Interval = TimeSpan.FromMilliseconds(80);
                _cropPaddingDebounceTimer.Tick += (s, args) =>
                {
                    // Stopping first makes the timer fire once per burst of changes instead of
                    // repeating every 80 ms.
                    _cropPaddingDebounceTimer.Stop();
                    RunPostProcessingPipeline(false, false, true);
                    if (!_isRestoringState) SaveCurrentState("Adjust Crop Padding");
                };
            }
            _cropPaddingDebounceTimer.Stop();
            _cropPaddingDebounceTimer.Start();
        }

        private void chkAddShadow_Changed(object sender, RoutedEventArgs e)
        {
            // Follows the same order as smart crop: the sliders are animated first, then the image
            // is reprocessed if a result exists, then the labelled state is saved unless a restore
            // is running.
            bool show = chkAddShadow?.IsChecked == true;
            AnimateShadowSliders(show);

            if (_rawResultImage != null)
                RunPostProcessingPipeline(false, false, true);
            if (!_isRestoringState) SaveCurrentState("Toggle Shadow");
        }
    }
}
