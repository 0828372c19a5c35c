using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Views.PopUpDialogs;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Selmelia.Utilities;
using CancellationToken = System.Threading.CancellationToken;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Linq;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using FontFamily = System.Windows.Media.FontFamily;
using Brush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using SysDrawingColor = System.Drawing.Color;
using SixLabors.ImageSharp.Formats.Webp;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : UserControl
    {
        private async void btnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (_isExportingAnimatedMedia)
            {
                _cancellationTokenSource?.Cancel();
                return;
            }


            if (_isAnimatedMedia && _animatedMediaInfo != null)
            {
                await SaveAnimatedMediaAsync();
                return;
            }


            if (string.IsNullOrEmpty(_currentOutputPath) || !File.Exists(_currentOutputPath))
            {
                ThemedErrorDialog.ShowWarning(T("No processed image to save."), Window.GetWindow(this));
                return;
            }


            var selectedPreset = cmbOutputPreset.SelectedItem?.ToString();
            if (!string.IsNullOrEmpty(selectedPreset) && selectedPreset != "None")
            {
                var preset = OutputPresetManager.GetAllPresets().Find(p => p.Name == selectedPreset);
                if (preset != null)
                {
                    SaveWithPreset(preset);
                    return;
                }
            }


            var settings = UserSettings.LoadSettings();


            bool hasAutoSave = !string.IsNullOrEmpty(_autoSavedOutputPath) && File.Exists(_autoSavedOutputPath);
            string defaultName;
            if (hasAutoSave)
            {

                defaultName = Path.GetFileNameWithoutExtension(_autoSavedOutputPath);
            }
            else
            {

                defaultName = Selmelia.Utilities.FileNameFormatter.Format(
                    settings.OutputFilePattern,
                    _currentInputPath,
                    1, 0, 0);
            }

            if (_resultImage != null)
            {
                using var image = BitmapSourceToImageSharp(_resultImage);
                await SaveImageWithDialog(image, defaultName, T("Save Image"), CustomSaveDialog.SaveMode.SingleImage, allowAutoApply: hasAutoSave);
            }
            else if (!string.IsNullOrEmpty(_currentOutputPath) && File.Exists(_currentOutputPath))
            {
                using var image = await Task.Run(() => SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(_currentOutputPath));
                await SaveImageWithDialog(image, defaultName, T("Save Image"), CustomSaveDialog.SaveMode.SingleImage, allowAutoApply: hasAutoSave);
            }
        }

        private async void btnSaveFrame_Click(object sender, RoutedEventArgs e)
        {
            if (_resultImage == null)
            {
                ThemedErrorDialog.ShowWarning(T("No processed frame to save."), Window.GetWindow(this));
                return;
            }

            var baseName = Path.GetFileNameWithoutExtension(_currentInputPath ?? "frame");
            var frameNumber = _animatedMediaInfo != null ? _currentPreviewFrameIndex + 1 : 1;
            var suggestedName = $"{baseName}_frame{frameNumber}";

            using var image = BitmapSourceToImageSharp(_resultImage);
            await SaveImageWithDialog(image, suggestedName, T("Save Frame"), CustomSaveDialog.SaveMode.SingleImage);
        }

        private async void btnSaveAllImages_Click(object sender, RoutedEventArgs e)
        {

            if (!LicenseGateHelper.IsBasicOrHigher())
            {
                LicenseGateHelper.ShowUpgradePrompt("Batch Save", "Basic", Window.GetWindow(this));
                return;
            }


            if (lvImageFiles.SelectedItem is ImageFileItem item)
            {

                SaveSidebarToOverrides(item);
            }


            await ReExportBatch();
        }







        private async Task ReExportBatch()
        {
            var doneItems = _imageFiles.Where(f => f.Status == ImageFileStatus.Done).ToList();
            var savedItems = _imageFiles.Where(f => f.Status == ImageFileStatus.Saved).ToList();
            var allDoneItems = doneItems.Concat(savedItems).ToList();

            if (allDoneItems.Count == 0)
            {
                ShowThemedWarning(T("No processed files to re-export."));
                return;
            }


            var batchMainWindow = Window.GetWindow(this) as MainWindow;
            var batchSaveDialog = new CustomSaveDialog
            {
                DefaultFileName = "batch_export",
                DefaultExtension = "png",
                DefaultDirectory = _batchOutputDirectory ?? Path.GetDirectoryName(_imageFiles[0].FilePath) ?? "",
                SourceImageWidth = 0,
                SourceImageHeight = 0,
                AllowFormatChange = true,
                Title = T("Re-Export All Files"),
                Mode = CustomSaveDialog.SaveMode.FolderBatch,
                FolderDescription = T("Select output folder for batch export")
            };

            if (batchMainWindow != null)
                batchSaveDialog.Owner = batchMainWindow;

            batchMainWindow?.ApplyPopupBlur();
            batchSaveDialog.Closed += (s, ev) => batchMainWindow?.RemovePopupBlur();

            var batchTcs = new TaskCompletionSource<bool>();
            batchSaveDialog.DialogCompleted += confirmed => batchTcs.TrySetResult(confirmed);
            batchSaveDialog.Show();

            bool batchConfirmed = await batchTcs.Task;
            if (!batchConfirmed || !batchSaveDialog.Confirmed)
                return;

            string outputDir = batchSaveDialog.SaveFilePath;
            if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
            {
                outputDir = GetBatchOutputDirectory();
            }
            _batchOutputDirectory = outputDir;

            string batchFormat = batchSaveDialog.SelectedFormat;
            int batchQuality = batchSaveDialog.Quality;
            bool batchUpscale = batchSaveDialog.ShouldUpscale;
            RealEsrganProcessor.UpscaleModel batchUpscaleModel = batchSaveDialog.SelectedUpscaleModel;
            int? batchResizeW = batchSaveDialog.ResizeWidth;
            int? batchResizeH = batchSaveDialog.ResizeHeight;


            ShowProgressSection(true);
            btnSaveAllImages.IsEnabled = false;

            if (batchUpscale && _upscaler == null)
                _upscaler = new RealEsrganProcessor();

            int total = allDoneItems.Count;
            int completed = 0;


            AnimatedMediaProcessor.FrameProcessingSettings? reExportFrameSettings = null;
            for (int i = 0; i < allDoneItems.Count; i++)
            {
                var item = allDoneItems[i];
                int pct = (int)((i / (double)total) * 100);
                UpdateProcessingProgress(pct, T("Saving...") + $" {pct}%");

                bool isVideo = AnimatedMediaInfo.IsVideoExtension(item.FilePath);
                bool isAnimatedGif = AnimatedMediaInfo.IsGifExtension(item.FilePath) && GifFrameProcessor.IsAnimatedGif(item.FilePath);


                if (isVideo || isAnimatedGif)
                {
                    try
                    {

                        if (reExportFrameSettings == null)
                            reExportFrameSettings = CaptureFrameProcessingSettings();
                        var frameSettings = reExportFrameSettings;

                        string ext = Path.GetExtension(item.FilePath);
                        string baseName = Path.GetFileNameWithoutExtension(item.FilePath);
                        string relDir = GetRelativeSubdirectory(item);
                        string fileOutputDir = string.IsNullOrEmpty(relDir) ? outputDir : Path.Combine(outputDir, relDir);
                        Directory.CreateDirectory(fileOutputDir);

                        string videoSavePath = Path.Combine(fileOutputDir, $"{baseName}{ext}");
                        if (isVideo && frameSettings.BackgroundType == BackgroundType.Transparent)
                            videoSavePath = Path.ChangeExtension(videoSavePath, ".gif");
                        videoSavePath = FileNameFormatter.GetUniqueFilePath(videoSavePath);

                        using var reExportMediaProcessor = new AnimatedMediaProcessor(_processor!);
                        var mediaInfo = await reExportMediaProcessor.LoadMediaAsync(item.FilePath);
                        if (mediaInfo != null && mediaInfo.FrameCount > 1)
                        {
                            long lastVideoProgressTick = 0;
                            var videoProgress = new Progress<AnimatedMediaProcessor.FrameProgressInfo>(p =>
                            {
                                long now = Environment.TickCount64;
                                if (now - lastVideoProgressTick < ProgressThrottleMs) return;
                                lastVideoProgressTick = now;
                                double overallProgress = (i + p.PercentComplete / 100.0) / total * 100;
                                UpdateProcessingProgress(overallProgress);
                            });

                            await reExportMediaProcessor.ProcessAllFramesAsync(mediaInfo, frameSettings, videoSavePath, videoProgress);
                            completed++;
                        }


                        continue;
                    }
                    catch (Exception) { continue; }
                }

                try
                {
                    var processed = await Task.Run(() => GetOrRestitchResult(item));




                    var ov = item.OverrideSettings ?? new ImageOverrideSettings();


                    var itemFeather = ov.FeatherRadius ?? 0;
                    if (itemFeather > 0)
                        processed = await Task.Run(() => _processor!.ApplyGaussianBlur(processed, itemFeather));

                    var itemSmooth = ov.SmoothAmount ?? 0;
                    if (itemSmooth > 0)
                        processed = await Task.Run(() => _processor!.ApplyMorphologicalSmoothing(processed, itemSmooth));

                    if (ov.AutoEnhance == true)
                        processed = await Task.Run(() => ImageEnhancer.AutoEnhance(processed));

                    var brightness = (ov.Brightness ?? 0f) * 10f;
                    var contrast = (ov.Contrast ?? 0f) * 10f;
                    var saturation = (ov.Saturation ?? 0f) * 10f;
                    if (brightness != 0 || contrast != 0 || saturation != 0)
                        processed = await Task.Run(() => ImageEnhancer.AdjustManual(processed, brightness, contrast, saturation));

                    if (ov.SmartCrop == true)
                        processed = await Task.Run(() => SmartCropper.AutoTrim(processed, 10, SmartCropper.TrimMode.Transparent));

                    if (ov.AddShadow == true)
                        processed = await Task.Run(() => BackgroundCompositor.AddDropShadow(processed));

                    if (ov.AddOutline == true)
                        processed = await Task.Run(() => BackgroundCompositor.AddOutline(processed));

                    if (ov.AddReflection == true)
                        processed = await Task.Run(() => BackgroundCompositor.AddReflection(processed));


                    processed = await Task.Run(() => ApplyBackgroundFromOverrides(processed, ov));

                    using var imageSharp = BitmapSourceToImageSharp(processed);


                    if (batchResizeW.HasValue && batchResizeH.HasValue)
                    {
                        imageSharp.Mutate(x => x.Resize(batchResizeW.Value, batchResizeH.Value));
                    }

                    Image<Rgba32>? resultForBatch = null;
                    if (batchUpscale && _upscaler != null)
                    {
                        resultForBatch = await _upscaler.UpscaleAsync(imageSharp, batchUpscaleModel);
                        var toSave = resultForBatch;

                        {

                            string fmt = batchFormat;
                            if (batchFormat == "original")
                            {
                                string origExt = Path.GetExtension(item.FilePath)?.TrimStart('.').ToLowerInvariant() ?? "png";
                                if (origExt == "heic" || origExt == "heif" || origExt == "avif")
                                    origExt = "png";
                                fmt = origExt;
                            }
                            string baseName = Path.GetFileNameWithoutExtension(item.OutputPath ?? item.FileName);
                            string relDir = GetRelativeSubdirectory(item);
                            string fileOutputDir = string.IsNullOrEmpty(relDir) ? outputDir : Path.Combine(outputDir, relDir);
                            Directory.CreateDirectory(fileOutputDir);
                            string savePath = Path.Combine(fileOutputDir, $"{baseName}.{fmt}");
                            savePath = FileNameFormatter.GetUniqueFilePath(savePath);
                            using var fs = File.Create(savePath);
                            switch (fmt)
                            {
                                case "jpg":
                                case "jpeg":
                                    toSave.Save(fs, new JpegEncoder { Quality = batchQuality });
                                    break;
                                case "webp":
                                    toSave.Save(fs, new WebpEncoder { Quality = batchQuality });
                                    break;
                                case "bmp":
                                    toSave.Save(fs, new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder());
                                    break;
                                case "tif":
                                case "tiff":
                                    toSave.Save(fs, new SixLabors.ImageSharp.Formats.Tiff.TiffEncoder());
                                    break;
                                case "gif":
                                    toSave.Save(fs, new SixLabors.ImageSharp.Formats.Gif.GifEncoder());
                                    break;
                                default:
                                    toSave.Save(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                                    break;
                            }
                        }
                        resultForBatch?.Dispose();
                        completed++;
                    }
                    else
                    {

                        {

                            string fmt = batchFormat;
                            if (batchFormat == "original")
                            {
                                string origExt = Path.GetExtension(item.FilePath)?.TrimStart('.').ToLowerInvariant() ?? "png";
                                if (origExt == "heic" || origExt == "heif" || origExt == "avif")
                                    origExt = "png";
                                fmt = origExt;
                            }
                            string baseName = Path.GetFileNameWithoutExtension(item.OutputPath ?? item.FileName);
                            string relDir = GetRelativeSubdirectory(item);
                            string fileOutputDir = string.IsNullOrEmpty(relDir) ? outputDir : Path.Combine(outputDir, relDir);
                            Directory.CreateDirectory(fileOutputDir);
                            string savePath = Path.Combine(fileOutputDir, $"{baseName}.{fmt}");
                            savePath = FileNameFormatter.GetUniqueFilePath(savePath);
                            using var fs = File.Create(savePath);
                            switch (fmt)
                            {
                                case "jpg":
                                case "jpeg":
                                    imageSharp.Save(fs, new JpegEncoder { Quality = batchQuality });
                                    break;
                                case "webp":
                                    imageSharp.Save(fs, new WebpEncoder { Quality = batchQuality });
                                    break;
                                case "bmp":
                                    imageSharp.Save(fs, new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder());
                                    break;
                                case "tif":
                                case "tiff":
                                    imageSharp.Save(fs, new SixLabors.ImageSharp.Formats.Tiff.TiffEncoder());
                                    break;
                                case "gif":
                                    imageSharp.Save(fs, new SixLabors.ImageSharp.Formats.Gif.GifEncoder());
                                    break;
                                default:
                                    imageSharp.Save(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                                    break;
                            }
                        }
                        completed++;
                    }
                }
                catch (Exception)
                {

                }
            }

            UpdateProcessingProgress(100, T("Complete!"));
            HideProgressAfterDelay();
            btnSaveAllImages.IsEnabled = true;

            if (completed > 0)
            {
                var dialog = new ThemedConfirmationDialog(
                    T("Export Complete"),
                    $"{T("Backgrounds removed successfully.")} {T("Open output folder?")}",
                    "\uE8B7");
                var batchOwner = Window.GetWindow(this);
                if (batchOwner != null) dialog.Owner = batchOwner;
                if (dialog.ShowDialog() == true)
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{outputDir}\"");
            }
        }



        private static BitmapSource ApplyBackgroundFromOverrides(BitmapSource processed, ImageOverrideSettings ov)
        {

            if (ov == null || string.IsNullOrEmpty(ov.BackgroundType) || ov.BackgroundType == "Transparent")
                return processed;

            switch (ov.BackgroundType)
            {
                case "SolidColor":
                    {
                        var color = ov.BackgroundColor ?? WpfColor.FromRgb(255, 255, 255);
                        return BackgroundCompositor.CompositeWithSolidColor(processed, color);
                    }
                case "GreenScreen":
                    {
                        return BackgroundCompositor.CompositeWithSolidColor(processed,
                            WpfColor.FromRgb(0, 255, 0));
                    }
                case "Gradient":
                    {
                        var gradientSettings = new BackgroundCompositor.GradientSettings
                        {
                            StartColor = ov.GradientStartColor ?? WpfColor.FromRgb(255, 255, 255),
                            EndColor = ov.GradientEndColor ?? WpfColor.FromRgb(0, 0, 0),
                            Angle = ov.GradientAngle ?? 45.0
                        };
                        return BackgroundCompositor.CompositeWithGradient(processed, gradientSettings);
                    }
                case "Image":
                    {
                        if (!string.IsNullOrEmpty(ov.BackgroundImagePath) && File.Exists(ov.BackgroundImagePath))
                        {
                            var fitMode = ov.ImageFitMode switch
                            {
                                "Fit" => BackgroundCompositor.ImageFitMode.Fit,
                                "Stretch" => BackgroundCompositor.ImageFitMode.Stretch,
                                _ => BackgroundCompositor.ImageFitMode.Fill
                            };
                            return BackgroundCompositor.CompositeWithImage(processed,
                                ov.BackgroundImagePath, fitMode, ov.BackgroundBlurPercent ?? 0);
                        }
                        return processed;
                    }
                default:
                    return processed;
            }
        }

        private void SaveAsWebP(string inputPath, string outputPath)
        {
            using var inputStream = File.OpenRead(inputPath);
            using var image = SixLabors.ImageSharp.Image.Load(inputStream);
            using var outputStream = File.Create(outputPath);

            image.Save(outputStream, new SixLabors.ImageSharp.Formats.Webp.WebpEncoder());
        }


        private async void btnExportMask_Click(object sender, RoutedEventArgs e)
        {
            if (_rawResultImage == null)
            {
                ShowThemedWarning(T("No processed image to export mask from."));
                return;
            }

            var maskMainWindow = Window.GetWindow(this) as MainWindow;
            var saveDialog = new CustomSaveDialog
            {
                DefaultFileName = Path.GetFileNameWithoutExtension(_currentInputPath) + "_mask",
                DefaultExtension = "png",
                DefaultDirectory = Path.GetDirectoryName(_currentInputPath) ?? "",
                SourceImageWidth = _rawResultImage.PixelWidth,
                SourceImageHeight = _rawResultImage.PixelHeight,
                AllowFormatChange = false,
                Title = T("Export Alpha Mask"),
                Mode = CustomSaveDialog.SaveMode.SingleImage,
                LockedFormat = "png"
            };

            if (maskMainWindow != null)
                saveDialog.Owner = maskMainWindow;

            maskMainWindow?.ApplyPopupBlur();
            saveDialog.Closed += (s, ev) => maskMainWindow?.RemovePopupBlur();

            var maskTcs = new TaskCompletionSource<bool>();
            saveDialog.DialogCompleted += confirmed => maskTcs.TrySetResult(confirmed);
            saveDialog.Show();

            bool maskConfirmed = await maskTcs.Task;
            if (!maskConfirmed || !saveDialog.Confirmed)
                return;

            try
            {

                var bitmapSource = _rawResultImage;
                int width = bitmapSource.PixelWidth;
                int height = bitmapSource.PixelHeight;
                int stride = width * 4;
                byte[] pixels = new byte[stride * height];
                bitmapSource.CopyPixels(pixels, stride, 0);

                using var maskImage = new Image<L8>(width, height);
                maskImage.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < height; y++)
                    {
                        var rowSpan = accessor.GetRowSpan(y);
                        for (int x = 0; x < width; x++)
                        {
                            byte alpha = pixels[y * stride + x * 4 + 3];
                            rowSpan[x] = new L8(alpha);
                        }
                    }
                });


                var outputPath = saveDialog.SaveFilePath;
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                using var fs = File.Create(outputPath);
                maskImage.Save(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                txtProgress.Text = T("Mask exported!") + $" {Path.GetFileName(outputPath)}";
            }
            catch (Exception ex)
            {
                ThemedErrorDialog.ShowError($"{T("Error exporting mask")}: {ex.Message}", ex.StackTrace, Window.GetWindow(this));
            }
        }


        private void btnExportSticker_Click(object sender, RoutedEventArgs e)
        {
            var source = _resultImage ?? _rawResultImage;
            if (source == null)
            {
                ShowThemedWarning(T("No processed image to export as sticker."));
                return;
            }

            var image = BitmapSourceToImageSharp(source);
            var stickerDialog = new StickerExportDialog(image);
            var mainWindow = Window.GetWindow(this) as MainWindow;
            stickerDialog.Owner = mainWindow;

            mainWindow?.ApplyPopupBlur();

            stickerDialog.Closed += (s, ev) =>
            {
                mainWindow?.RemovePopupBlur();
                image?.Dispose();
            };
            stickerDialog.DialogCompleted += async success =>
            {
                if (success && stickerDialog.GeneratedSticker != null)
                {
                    var defaultName = Path.GetFileNameWithoutExtension(_currentInputPath) + "_sticker";
                    await SaveImageWithDialog(stickerDialog.GeneratedSticker, defaultName,
                        T("Export as Sticker"), CustomSaveDialog.SaveMode.SingleImage, "png");
                    stickerDialog.GeneratedSticker.Dispose();
                }
            };
            stickerDialog.Show();
        }


        private void btnCopyClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (_resultImage == null)
            {
                ShowThemedWarning(T("No processed image to copy."));
                return;
            }

            try
            {

                var dataObject = new DataObject();


                using (var stream = new MemoryStream())
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(_resultImage));
                    encoder.Save(stream);

                    var pngStream = new MemoryStream(stream.ToArray());
                    dataObject.SetData("PNG", pngStream, false);
                }


                dataObject.SetImage(_resultImage);


                Clipboard.SetDataObject(dataObject, true);

                ShowClipboardStatus(T("Image copied to clipboard!"));
            }
            catch (Exception ex)
            {
                ShowThemedError($"{T("Error copying")}: {ex.Message}");
            }
        }

        private void ShowClipboardStatus(string message)
        {
            ShowBottomBarToast(message, 2000);
        }



    }
}
