/*
 * Saves and exports the background-removal result: the current cut-out comes from the in-memory
 * WPF BitmapSource or from the processed output file on disk, is converted to an ImageSharp image,
 * then resized, upscaled and encoded as chosen in a CustomSaveDialog. Every dialog here is shown
 * modelessly over a blurred main window and awaited through a TaskCompletionSource completed by
 * its DialogCompleted event. The Save As click dispatches to animated export, a marketplace preset
 * or a plain save. Batch re-export replays each finished item's per-item override settings before
 * encoding. Each written file is recorded in the conversion history, and the sidebar can be
 * snapshotted and restored around output presets.
 */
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
        /// <summary>The user's own file behind the result (not the temporary PNG of a HEIC/AVIF file).</summary>
        private string SourceFilePath => (lvImageFiles.SelectedItem as ImageFileItem ?? _imageFiles[0]).FilePath;

        /// <summary>
        /// Checks run in a fixed order: an export already running turns the click into a cancel;
        /// animated media goes to its own exporter; without an output file on disk nothing can be
        /// saved; a chosen marketplace preset replaces the ordinary dialog; otherwise the plain
        /// save dialog runs.
        /// </summary>
        private async void btnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            // While an animated export runs, the same button acts as its cancel button, so a
            // second click stops the export rather than starting another save.
            if (_isExportingAnimatedMedia)
            {
                _cancellationTokenSource?.Cancel();
                return;
            }


            // Animated media is exported frame by frame by SaveAnimatedMediaAsync, so the
            // single-image checks below never see it.
            if (_isAnimatedMedia && _animatedMediaInfo != null)
            {
                await SaveAnimatedMediaAsync();
                return;
            }


            // The output file must exist even when _resultImage is set, so a result that exists
            // only in memory is refused here with a warning.
            if (string.IsNullOrEmpty(_currentOutputPath) || !File.Exists(_currentOutputPath))
            {
                ThemedErrorDialog.ShowWarning(T("No processed image to save."), Window.GetWindow(this));
                return;
            }


            // "None" and an empty selection mean no preset. A name that
            // MarketplacePresets.GetAll() does not contain also falls through to the ordinary
            // save.
            var selectedPreset = cmbOutputPreset.SelectedItem?.ToString();
            if (!string.IsNullOrEmpty(selectedPreset) && selectedPreset != "None")
            {
                var preset = MarketplacePresets.GetAll().Find(p => p.Name == selectedPreset);
                if (preset != null)
                {
                    // The preset path builds its own product image and save dialog, so the handler
                    // stops here.
                    SaveWithPreset(preset);
                    return;
                }
            }


            var settings = UserSettings.LoadSettings();


            // When the result was already auto-saved, the dialog suggests that file's name, opens
            // in its folder and may overwrite it (allowAutoApply); otherwise a name is built from
            // the user's output pattern.
            bool hasAutoSave = !string.IsNullOrEmpty(_autoSavedOutputPath) && File.Exists(_autoSavedOutputPath);
            string defaultName;
            if (hasAutoSave)
            {

                defaultName = Path.GetFileNameWithoutExtension(_autoSavedOutputPath);
            }
            else
            {

                // The source file, not a temporary converted copy, feeds the pattern, with 1 as
                // the numeric argument because a single image is being saved.
                defaultName = Selmelia.Utilities.FileNameFormatter.Format(
                    settings.OutputFilePattern,
                    SourceFilePath,
                    1);
            }

            // The in-memory result, which carries the sidebar's post-processing, is preferred; the
            // file on disk is the fallback. Either image is disposed only after the awaited dialog
            // and write have finished.
            if (_resultImage != null)
            {
                using var image = BitmapSourceToImageSharp(_resultImage);
                await SaveImageWithDialog(image, defaultName, T("Save Image"), CustomSaveDialog.SaveMode.SingleImage, allowAutoApply: hasAutoSave);
            }
            else if (!string.IsNullOrEmpty(_currentOutputPath) && File.Exists(_currentOutputPath))
            {
                // Decoding runs on a worker thread so the UI thread stays responsive for large
                // files.
                using var image = await Task.Run(() => SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(_currentOutputPath));
                await SaveImageWithDialog(image, defaultName, T("Save Image"), CustomSaveDialog.SaveMode.SingleImage, allowAutoApply: hasAutoSave);
            }
        }

        /// <summary>
        /// Saves only the currently previewed result. The frame number shown to the user is
        /// one-based: for "clip.mp4" with preview index 4 the suggestion is "clip_frame5"; without
        /// animated media it is always "_frame1".
        /// </summary>
        private async void btnSaveFrame_Click(object sender, RoutedEventArgs e)
        {
            if (_resultImage == null)
            {
                ThemedErrorDialog.ShowWarning(T("No processed frame to save."), Window.GetWindow(this));
                return;
            }

            var baseName = Path.GetFileNameWithoutExtension(SourceFilePath);
            var frameNumber = _animatedMediaInfo != null ? _currentPreviewFrameIndex + 1 : 1;
            var suggestedName = $"{baseName}_frame{frameNumber}";

            using var image = BitmapSourceToImageSharp(_resultImage);
            await SaveImageWithDialog(image, suggestedName, T("Save Frame"), CustomSaveDialog.SaveMode.SingleImage);
        }

        /// <summary>
        /// Batch saving needs at least the Basic licence. The selected item's sidebar values are
        /// written into its overrides first, because ReExportBatch reads each item's
        /// OverrideSettings and would otherwise miss edits not yet committed.
        /// </summary>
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







        /// <summary>
        /// Re-encodes every finished item into one chosen folder with one format, quality, resize
        /// and upscale choice. Video and animated GIF items are re-run through
        /// AnimatedMediaProcessor. Still items are rebuilt from their stitched result plus their
        /// own override settings. A failure in one item is counted and the loop goes on. Progress
        /// is shown as a percentage of items started, and a summary follows at the end.
        /// </summary>
        private async Task ReExportBatch()
        {
            // Items are processed with all Done items first and then all Saved items, not in the
            // list's own order; any other status is skipped.
            var doneItems = _imageFiles.Where(f => f.Status == ImageFileStatus.Done).ToList();
            var savedItems = _imageFiles.Where(f => f.Status == ImageFileStatus.Saved).ToList();
            var allDoneItems = doneItems.Concat(savedItems).ToList();

            if (allDoneItems.Count == 0)
            {
                ThemedErrorDialog.ShowWarning(T("No processed files to re-export."), Window.GetWindow(this));
                return;
            }


            var batchMainWindow = Window.GetWindow(this) as MainWindow;
            // Sizes differ per file, so no source size is given (0 x 0). The folder defaults to
            // the last batch folder, else to the first file's folder.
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
            // The blur is removed whenever the dialog closes, whether or not it was confirmed.
            batchSaveDialog.Closed += (s, ev) => batchMainWindow?.RemovePopupBlur();

            // The dialog is modeless, so its completion event is turned into an awaitable task;
            // TrySetResult ignores any later firing.
            var batchTcs = new TaskCompletionSource<bool>();
            batchSaveDialog.DialogCompleted += confirmed => batchTcs.TrySetResult(confirmed);
            batchSaveDialog.Show();

            bool batchConfirmed = await batchTcs.Task;
            // Both the event argument and the dialog's Confirmed property must be true to go on.
            if (!batchConfirmed || !batchSaveDialog.Confirmed)
                return;

            string outputDir = batchSaveDialog.SaveFilePath;
            // An empty or missing folder falls back to GetBatchOutputDirectory; the folder
            // actually used is remembered as the next default.
            if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
            {
                outputDir = GetBatchOutputDirectory();
            }
            _batchOutputDirectory = outputDir;

            // The dialog choices are read once and applied to every item alike.
            string batchFormat = batchSaveDialog.SelectedFormat;
            int batchQuality = batchSaveDialog.Quality;
            bool batchUpscale = batchSaveDialog.ShouldUpscale;
            RealEsrganProcessor.UpscaleModel batchUpscaleModel = batchSaveDialog.SelectedUpscaleModel;
            int? batchResizeW = batchSaveDialog.ResizeWidth;
            int? batchResizeH = batchSaveDialog.ResizeHeight;


            ShowProgressSection(true);
            btnSaveAllImages.IsEnabled = false;

            // The upscaler is created lazily and kept in the field, so later single saves reuse
            // it.
            if (batchUpscale && _upscaler == null)
                _upscaler = new RealEsrganProcessor();

            int total = allDoneItems.Count;
            int completed = 0;
            int failed = 0;


            AnimatedMediaProcessor.FrameProcessingSettings? reExportFrameSettings = null;
            for (int i = 0; i < allDoneItems.Count; i++)
            {
                var item = allDoneItems[i];
                // The percentage counts items started, not finished: with 4 items, the second item
                // (i = 1) shows 25%.
                int pct = (int)((i / (double)total) * 100);
                UpdateProcessingProgress(pct, T("Saving...") + $" {pct}%");

                bool isVideo = AnimatedMediaInfo.IsVideoExtension(item.FilePath);
                // A GIF takes the animated path only when GifFrameProcessor reports it as
                // animated; a still GIF is saved like any other image.
                bool isAnimatedGif = AnimatedMediaInfo.IsGifExtension(item.FilePath) && GifFrameProcessor.IsAnimatedGif(item.FilePath);


                if (isVideo || isAnimatedGif)
                {
                    try
                    {

                        // Frame settings come from the current sidebar, captured once for all
                        // animated items, not from each item's overrides.
                        if (reExportFrameSettings == null)
                            reExportFrameSettings = CaptureFrameProcessingSettings();
                        var frameSettings = reExportFrameSettings;

                        string ext = Path.GetExtension(item.FilePath);
                        string baseName = Path.GetFileNameWithoutExtension(item.FilePath);
                        // The item's relative subfolder is recreated under the output folder, so
                        // the source folder layout is kept.
                        string relDir = GetRelativeSubdirectory(item);
                        string fileOutputDir = string.IsNullOrEmpty(relDir) ? outputDir : Path.Combine(outputDir, relDir);
                        Directory.CreateDirectory(fileOutputDir);

                        string videoSavePath = Path.Combine(fileOutputDir, $"{baseName}{ext}");
                        // With a transparent background a video is written as a GIF: "clip.mp4"
                        // becomes "clip.gif". Other animated items keep their own extension.
                        if (isVideo && frameSettings.BackgroundType == BackgroundCompositor.BackgroundType.Transparent)
                            videoSavePath = Path.ChangeExtension(videoSavePath, ".gif");
                        videoSavePath = FileNameFormatter.GetUniqueFilePath(videoSavePath);

                        using var reExportMediaProcessor = new AnimatedMediaProcessor(_processor!);
                        var mediaInfo = await reExportMediaProcessor.LoadMediaAsync(item.FilePath);
                        // Media that fails to load, or has a single frame, writes nothing and is
                        // counted neither as completed nor as failed.
                        if (mediaInfo != null && mediaInfo.FrameCount > 1)
                        {
                            // Progress reports are dropped if they arrive within
                            // ProgressThrottleMs of the last one. The overall value blends item
                            // index and frame progress: item i = 1 of 4 at 50% gives (1 + 0.5) / 4
                            // * 100 = 37.5, shown as 37.
                            long lastVideoProgressTick = 0;
                            var videoProgress = new Progress<AnimatedMediaProcessor.FrameProgressInfo>(p =>
                            {
                                long now = Environment.TickCount64;
                                if (now - lastVideoProgressTick < ProgressThrottleMs) return;
                                lastVideoProgressTick = now;
                                double overallProgress = (i + p.PercentComplete / 100.0) / total * 100;
                                UpdateProcessingProgress((int)overallProgress);
                            });

                            await reExportMediaProcessor.ProcessAllFramesAsync(mediaInfo, frameSettings, videoSavePath, videoProgress);
                            AddSavedResultToHistory(item.FilePath, videoSavePath);
                            completed++;
                        }


                        // Animated items never fall through to the still-image path below, even
                        // when nothing was written.
                        continue;
                    }
                    catch (Exception) { failed++; continue; }
                }

                try
                {
                    // The item's cut-out is fetched or rebuilt on a worker thread; every later
                    // step also runs via Task.Run and replaces processed with a new bitmap.
                    var processed = await Task.Run(() => GetOrRestitchResult(item));




                    // An item without overrides gets a fresh settings object, and the ?? fallbacks
                    // below treat each unset value as off or zero.
                    var ov = item.OverrideSettings ?? new ImageOverrideSettings();


                    // The steps keep a fixed order: edge feather and smooth on the raw cut-out,
                    // then enhance, colour adjustments, crop, shadow, outline and reflection, and
                    // the background last, over the result of all earlier steps.
                    var itemFeather = ov.FeatherRadius ?? 0;
                    if (itemFeather > 0)
                        processed = await Task.Run(() => ApplyEdgeFeather(processed, itemFeather));

                    var itemSmooth = ov.SmoothAmount ?? 0;
                    if (itemSmooth > 0)
                        processed = await Task.Run(() => ApplyEdgeSmooth(processed, itemSmooth));

                    if (ov.AutoEnhance == true)
                        processed = await Task.Run(() => ApplyAutoEnhanceBitmap(processed));

                    var brightness = ov.Brightness ?? 0f;
                    var contrast = ov.Contrast ?? 0f;
                    var saturation = ov.Saturation ?? 0f;
                    // Adjustments run only if at least one of brightness, contrast or saturation
                    // is non-zero.
                    if (brightness != 0 || contrast != 0 || saturation != 0)
                        processed = await Task.Run(() => ApplySubjectAdjustments(processed, brightness, contrast, saturation));

                    if (ov.SmartCrop == true)
                        processed = await Task.Run(() => ApplySmartCropBitmap(processed, 10));

                    if (ov.AddShadow == true)
                        processed = await Task.Run(() => BackgroundCompositor.AddDropShadow(processed));

                    if (ov.AddOutline == true)
                        processed = await Task.Run(() => BackgroundCompositor.AddOutline(processed));

                    if (ov.AddReflection == true)
                        processed = await Task.Run(() => BackgroundCompositor.AddReflection(processed));


                    // With no background type, or "Transparent", the bitmap passes through
                    // unchanged.
                    processed = await Task.Run(() => ApplyBackgroundFromOverrides(processed, ov));

                    using var imageSharp = BitmapSourceToImageSharp(processed);


                    // ImageSharp's Resize with both sizes set gives exactly that size, so the
                    // aspect ratio can change. Resizing happens before upscaling, so the upscaled
                    // file is a multiple of the resized size.
                    if (batchResizeW.HasValue && batchResizeH.HasValue)
                    {
                        imageSharp.Mutate(x => x.Resize(batchResizeW.Value, batchResizeH.Value));
                    }

                    Image<Rgba32>? resultForBatch = null;
                    // The two branches write the file the same way and differ only in which image
                    // is encoded: the upscaled copy or the processed image itself.
                    if (batchUpscale && _upscaler != null)
                    {
                        resultForBatch = await _upscaler.UpscaleAsync(imageSharp, batchUpscaleModel);
                        var toSave = resultForBatch;

                        {

                            string fmt = batchFormat;
                            // "original" keeps the source extension in lower case ("Shot.JPG"
                            // gives "jpg"), except that HEIC, HEIF and AVIF sources are written as
                            // PNG.
                            if (batchFormat == "original")
                            {
                                string origExt = Path.GetExtension(item.FilePath)?.TrimStart('.').ToLowerInvariant() ?? "png";
                                if (origExt == "heic" || origExt == "heif" || origExt == "avif")
                                    origExt = "png";
                                fmt = origExt;
                            }
                            // The output name comes from the item's earlier output path when it
                            // has one, else from its file name.
                            string baseName = Path.GetFileNameWithoutExtension(item.OutputPath ?? item.FileName);
                            string relDir = GetRelativeSubdirectory(item);
                            string fileOutputDir = string.IsNullOrEmpty(relDir) ? outputDir : Path.Combine(outputDir, relDir);
                            Directory.CreateDirectory(fileOutputDir);
                            string savePath = Path.Combine(fileOutputDir, $"{baseName}.{fmt}");
                            savePath = FileNameFormatter.GetUniqueFilePath(savePath);
                            using var fs = File.Create(savePath);
                            // Quality applies only to JPEG and WebP. Any format value not listed,
                            // including an unlisted source extension, is written with the PNG
                            // encoder under that extension.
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
                            // The stream is closed before the history entry is made, because
                            // AddSavedResultToHistory reads the output file's length.
                            fs.Close();
                            AddSavedResultToHistory(item.FilePath, savePath);
                        }
                        // Only the upscaled copy is disposed here; imageSharp is released by its
                        // using declaration.
                        resultForBatch?.Dispose();
                        completed++;
                    }
                    else
                    {

                        {

                            // The same naming and encoding as the upscale branch, applied to the
                            // processed image itself.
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
                            fs.Close();
                            AddSavedResultToHistory(item.FilePath, savePath);
                        }
                        completed++;
                    }
                }
                catch (Exception)
                {
                    failed++;
                }
            }

            // The bar reads 100% even when some items failed or were skipped.
            UpdateProcessingProgress(100, T("Complete!"));
            HideProgressAfterDelay();
            btnSaveAllImages.IsEnabled = true;

            // Failures are reported as a count only; the exceptions themselves are discarded.
            if (failed > 0)
                ThemedErrorDialog.ShowWarning($"{failed} {T("file(s) could not be exported.")}", Window.GetWindow(this));

            if (completed > 0)
            {
                // The folder prompt appears only if at least one file was written.
                var dialog = new ThemedConfirmationDialog(
                    T("Export Complete"),
                    $"{T("Backgrounds removed successfully.")} {T("Open output folder?")}",
                    "\uE8B7");
                var batchOwner = Window.GetWindow(this);
                if (batchOwner != null) dialog.Owner = batchOwner;
                // The folder path is quoted so Explorer receives a path with spaces as one
                // argument.
                if (dialog.ShowDialog() == true)
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{outputDir}\"");
            }
        }



        /// <summary>
        /// Static and free of UI state, so it can run inside Task.Run. It maps the override's
        /// background type string to a compositor call. Defaults: solid colour white; gradient
        /// white to black at 45 degrees; image blur 0. An image background whose file is missing,
        /// and any unknown type, return the bitmap unchanged.
        /// </summary>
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
                        // Green screen ignores the item's chosen colour and always uses pure green
                        // (0, 255, 0).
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
                            // Only "Fit" and "Stretch" are recognised; any other value, including
                            // null, means Fill.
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

        /// <summary>
        /// Decodes the input file in whatever format ImageSharp detects and re-encodes it as WebP
        /// with the encoder's default settings.
        /// </summary>
        private void SaveAsWebP(string inputPath, string outputPath)
        {
            using var inputStream = File.OpenRead(inputPath);
            using var image = SixLabors.ImageSharp.Image.Load(inputStream);
            using var outputStream = File.Create(outputPath);

            image.Save(outputStream, new SixLabors.ImageSharp.Formats.Webp.WebpEncoder());
        }


        /// <summary>
        /// Exports the alpha channel of _rawResultImage, not of _resultImage, as a greyscale PNG
        /// whose format cannot be changed in the dialog.
        /// </summary>
        private async void btnExportMask_Click(object sender, RoutedEventArgs e)
        {
            if (_rawResultImage == null)
            {
                ThemedErrorDialog.ShowWarning(T("No processed image to export mask from."), Window.GetWindow(this));
                return;
            }

            var maskMainWindow = Window.GetWindow(this) as MainWindow;
            var saveDialog = new CustomSaveDialog
            {
                DefaultFileName = Path.GetFileNameWithoutExtension(SourceFilePath) + "_mask",
                DefaultExtension = "png",
                DefaultDirectory = Path.GetDirectoryName(SourceFilePath) ?? "",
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
                // A layout of 4 bytes per pixel is assumed, with alpha in the fourth byte. For
                // width 100, pixel (2, 1) has its alpha at 1 * 400 + 2 * 4 + 3 = 411.
                int stride = width * 4;
                byte[] pixels = new byte[stride * height];
                bitmapSource.CopyPixels(pixels, stride, 0);

                // In the L8 mask an alpha of 255 (opaque subject) becomes white and 0 (removed
                // background) becomes black; partial alpha keeps its grey level.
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
                // A folder typed into the dialog that does not exist yet is created before
                // writing.
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                // The stream is closed before the history entry because the entry reads the file's
                // size.
                using var fs = File.Create(outputPath);
                maskImage.Save(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                fs.Close();
                AddSavedResultToHistory(SourceFilePath, outputPath);
                txtProgress.Text = T("Mask exported!") + $" {Path.GetFileName(outputPath)}";
            }
            catch (Exception ex)
            {
                ThemedErrorDialog.ShowError($"{T("Error exporting mask")}: {ex.Message}", ex.StackTrace, Window.GetWindow(this));
            }
        }


        /// <summary>
        /// The sticker dialog works on its own copy of the cut-out. On success the generated
        /// sticker is saved as PNG only and disposed once that save has finished.
        /// </summary>
        private void btnExportSticker_Click(object sender, RoutedEventArgs e)
        {
            var stickerDialog = CreateCutoutDialog(image => new StickerExportDialog(image), "No processed image to export as sticker.");
            if (stickerDialog == null) return;
            stickerDialog.DialogCompleted += async success =>
            {
                if (success && stickerDialog.GeneratedSticker != null)
                {
                    var defaultName = Path.GetFileNameWithoutExtension(SourceFilePath) + "_sticker";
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
                ThemedErrorDialog.ShowWarning(T("No processed image to copy."), Window.GetWindow(this));
                return;
            }

            try
            {

                // Two formats are offered: a "PNG" stream that keeps transparency for applications
                // reading that format, and the standard bitmap image.
                var dataObject = new DataObject();


                using (var stream = new MemoryStream())
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(_resultImage));
                    encoder.Save(stream);

                    // The bytes are copied into a fresh stream because the encoding stream is
                    // disposed when its using block ends, while the clipboard keeps using
                    // pngStream.
                    var pngStream = new MemoryStream(stream.ToArray());
                    dataObject.SetData("PNG", pngStream, false);
                }


                dataObject.SetImage(_resultImage);


                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(dataObject, true);

                ShowClipboardStatus(T("Image copied to clipboard!"));
            }
            catch (Exception ex)
            {
                ThemedErrorDialog.ShowError($"{T("Error copying")}: {ex.Message}", ex.StackTrace, Window.GetWindow(this));
            }
        }

        private void ShowClipboardStatus(string message)
        {
            // Clipboard messages stay up for 2000 ms, shorter than the 3000 ms save toasts.
            ShowBottomBarToast(message, 2000);
        }

        /// <summary>
        /// Asks where and how to save (CustomSaveDialog: format, resize, upscale) and writes the image there.
        /// A given format is locked in the dialog. allowAutoApply offers the auto-saved file for overwriting.
        /// </summary>
        private async Task SaveImageWithDialog(Image<Rgba32> image, string name, string title,
            CustomSaveDialog.SaveMode mode, string? format = null, bool allowAutoApply = false)
        {
            // A given format locks the dialog to it; with allowAutoApply the dialog opens in the
            // auto-saved file's folder and allows overwriting, otherwise it opens next to the
            // source file.
            var saveDialog = new CustomSaveDialog
            {
                DefaultFileName = name,
                DefaultExtension = format ?? "png",
                DefaultDirectory = allowAutoApply
                    ? (Path.GetDirectoryName(_autoSavedOutputPath) ?? "")
                    : (Path.GetDirectoryName(SourceFilePath) ?? ""),
                SourceImageWidth = image.Width,
                SourceImageHeight = image.Height,
                AllowFormatChange = format == null,
                AllowOverwrite = allowAutoApply,
                Title = title,
                Mode = mode,
                LockedFormat = format ?? ""
            };

            var saveMainWindow = Window.GetWindow(this) as MainWindow;
            if (saveMainWindow != null) saveDialog.Owner = saveMainWindow;
            saveMainWindow?.ApplyPopupBlur();
            saveDialog.Closed += (_, __) => saveMainWindow?.RemovePopupBlur();

            var tcs = new TaskCompletionSource<bool>();
            saveDialog.DialogCompleted += confirmed => tcs.TrySetResult(confirmed);
            saveDialog.Show();
            // Nothing is written unless both the completion argument and Confirmed are true.
            if (!await tcs.Task || !saveDialog.Confirmed)
                return;

            string outputPath = saveDialog.SaveFilePath;
            Image<Rgba32>? upscaled = null;
            try
            {
                // Mutate changes the caller's image in place, so the caller's copy holds the
                // resized pixels afterwards; the caller still owns and disposes it.
                if (saveDialog.ResizeWidth.HasValue && saveDialog.ResizeHeight.HasValue)
                    image.Mutate(x => x.Resize(saveDialog.ResizeWidth.Value, saveDialog.ResizeHeight.Value));

                if (saveDialog.ShouldUpscale)
                {
                    // The upscaler is shared with batch re-export and created only on first use.
                    _upscaler ??= new RealEsrganProcessor();
                    upscaled = await _upscaler.UpscaleAsync(image, saveDialog.SelectedUpscaleModel);
                }

                int quality = saveDialog.Quality;
                // This is the same format-to-encoder mapping as batch re-export: quality only for
                // JPEG and WebP, PNG for anything unlisted.
                SixLabors.ImageSharp.Formats.IImageEncoder encoder = saveDialog.SelectedFormat switch
                {
                    "jpg" or "jpeg" => new JpegEncoder { Quality = quality },
                    "webp" => new WebpEncoder { Quality = quality },
                    "bmp" => new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder(),
                    "tif" or "tiff" => new SixLabors.ImageSharp.Formats.Tiff.TiffEncoder(),
                    "gif" => new SixLabors.ImageSharp.Formats.Gif.GifEncoder(),
                    _ => new SixLabors.ImageSharp.Formats.Png.PngEncoder()
                };
                // The upscaled copy is written when one was made; otherwise the (possibly resized)
                // input image is written.
                await (upscaled ?? image).SaveAsync(outputPath, encoder);

                AddSavedResultToHistory(SourceFilePath, outputPath);
                ShowBottomBarToast(T("Saved to") + " " + Path.GetFileName(outputPath), 3000);
            }
            catch (Exception ex)
            {
                ThemedErrorDialog.ShowError($"{T("Error saving")}: {ex.Message}", ex.StackTrace, Window.GetWindow(this));
            }
            finally
            {
                // Only the upscaled copy made here is disposed; the input image belongs to the
                // caller.
                upscaled?.Dispose();
            }
        }

        /// <summary>Saves the result as the marketplace preset's product photo (its size, fill and background).</summary>
        private async Task SaveWithPreset(MarketplacePreset preset)
        {
            // The subject is the in-memory result when present, else the output file decoded on a
            // worker thread.
            using var subject = _resultImage != null
                ? BitmapSourceToImageSharp(_resultImage)
                : await Task.Run(() => SixLabors.ImageSharp.Image.Load<Rgba32>(_currentOutputPath));
            // The minimum fill is passed as a fraction: MinFillPercent 90 gives 0.9, and zero or
            // less falls back to 0.85.
            using var productImage = MarketplacePresets.CreateProductImage(subject, preset,
                preset.MinFillPercent > 0 ? preset.MinFillPercent / 100.0 : 0.85);

            // Spaces in the preset name become underscores, in lower case: source "cat.png" with
            // preset "Main Image" suggests "cat_main_image".
            var defaultName = Path.GetFileNameWithoutExtension(SourceFilePath) + "_" + preset.Name.Replace(" ", "_").ToLower();
            // Free saves PNG only (CustomSaveDialog's licence gate)
            string format = LicenseGateHelper.IsBasicOrHigher() ? preset.Format : "png";
            // The format is passed in, so the dialog locks it and the user cannot switch.
            await SaveImageWithDialog(productImage, defaultName, T("Save Image"), CustomSaveDialog.SaveMode.SingleImage, format);
        }

        /// <summary>A saved result is a conversion: record it in the conversion history.</summary>
        private static void AddSavedResultToHistory(string? inputPath, string outputPath)
        {
            // Must be called after the output file is written and closed, since its length is
            // read. A missing input records size 0, and a null input records an empty source
            // format. Only outputs with a video extension are typed "Video", so a transparent
            // video re-exported as GIF counts as "Image".
            ConversionHistory.AddHistoryItem(new ConversionHistoryItem
            {
                FileName = Path.GetFileName(outputPath),
                OriginalPath = inputPath,
                OutputPath = outputPath,
                OriginalSize = File.Exists(inputPath) ? new FileInfo(inputPath).Length : 0,
                NewSize = new FileInfo(outputPath).Length,
                TimeStamp = DateTime.Now,
                ConversionType = AnimatedMediaInfo.IsVideoExtension(outputPath) ? "Video" : "Image",
                FromFormat = Path.GetExtension(inputPath ?? "").TrimStart('.').ToUpperInvariant(),
                ToFormat = Path.GetExtension(outputPath).TrimStart('.').ToUpperInvariant(),
                Status = "Success"
            });
        }

        /// <summary>
        /// Makes a dialog over the current cut-out (an ImageSharp copy, disposed when the dialog closes),
        /// with the main window blurred meanwhile; null, after a warning, when there is no result.
        /// </summary>
        private TDialog? CreateCutoutDialog<TDialog>(Func<Image<Rgba32>, TDialog> create, string noImageMessage) where TDialog : Window
        {
            // The post-processed result is preferred; the raw cut-out is used when no processed
            // result exists.
            var source = _resultImage ?? _rawResultImage;
            if (source == null)
            {
                ThemedErrorDialog.ShowWarning(T(noImageMessage), Window.GetWindow(this));
                return null;
            }

            // The dialog gets its own ImageSharp copy, which is disposed together with the blur
            // removal when the dialog closes, whether or not it succeeded.
            var image = BitmapSourceToImageSharp(source);
            var dialog = create(image);
            var mainWindow = Window.GetWindow(this) as MainWindow;
            dialog.Owner = mainWindow;

            mainWindow?.ApplyPopupBlur();

            dialog.Closed += (s, ev) =>
            {
                mainWindow?.RemovePopupBlur();
                image?.Dispose();
            };
            return dialog;
        }

        /// <summary>Opens the ID/passport photo dialog with the current cut-out and saves the photo it makes.</summary>
        private void OpenPassportPhotoDialog()
        {
            // On success the generated photo goes through the normal save dialog with a free
            // format choice and is disposed after that save finishes.
            var passportDialog = CreateCutoutDialog(image => new PassportPhotoDialog(image), "No processed image to save.");
            if (passportDialog == null) return;
            passportDialog.DialogCompleted += async success =>
            {
                if (success && passportDialog.GeneratedPhoto != null)
                {
                    var defaultName = Path.GetFileNameWithoutExtension(SourceFilePath) + "_passport";
                    await SaveImageWithDialog(passportDialog.GeneratedPhoto, defaultName,
                        T("Save Passport Photo"), CustomSaveDialog.SaveMode.SingleImage);
                    passportDialog.GeneratedPhoto.Dispose();
                }
            };
            passportDialog.Show();
        }

        /// <summary>Opens the Product Photo Wizard with the current cut-out; it exports to the folder the user picks.</summary>
        private void OpenProductPhotoWizard()
        {
            // The wizard writes its own files, so only a toast with its output folder follows, and
            // only when at least one file was exported.
            var wizard = CreateCutoutDialog(image => new ProductPhotoWizard(image), "No processed image to save.");
            if (wizard == null) return;
            wizard.DialogCompleted += success =>
            {
                if (success && wizard.ExportedCount > 0)
                    ShowBottomBarToast(T("Saved to") + " " + wizard.OutputFolder, 3000);
            };
            wizard.Show();
        }

        /// <summary>
        /// Effect presets of the output preset box: a plain background (white, or the marketplace's colour)
        /// with the subject trimmed; Product Showcase adds a shadow and a reflection.
        /// </summary>
        private void ApplyEffectPreset(string presetName)
        {
            // A marketplace preset sets its own background colour from its hex value; any other
            // name gets white. "Product Showcase" also adds a shadow, and adds a reflection only
            // with a Pro licence.
            var marketplace = MarketplacePresets.GetAll().Find(p => p.Name == presetName);
            bool showcase = presetName == "Product Showcase";

            // The flag is set while the controls change and the pipeline runs, and the finally
            // block clears it even if the colour parse or the pipeline throws; SaveCurrentState
            // then records a single "Apply Preset" step.
            _isRestoringState = true;
            try
            {
                _backgroundColor = marketplace != null
                    ? (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(marketplace.BackgroundHex)
                    : System.Windows.Media.Colors.White;
                if (colorPreview != null) colorPreview.Background = new System.Windows.Media.SolidColorBrush(_backgroundColor);
                if (rbSolidColor != null) rbSolidColor.IsChecked = true;
                if (chkSmartCrop != null) chkSmartCrop.IsChecked = true;
                if (chkAddShadow != null) chkAddShadow.IsChecked = showcase;
                if (chkAddReflection != null) chkAddReflection.IsChecked = showcase && LicenseGateHelper.IsProOrHigher();
                RunPostProcessingPipeline();
            }
            finally
            {
                _isRestoringState = false;
            }
            SaveCurrentState("Apply Preset");
        }

        /// <summary>Snapshot of the sidebar, restored when the output preset goes back to "None".</summary>
        private SidebarState CaptureCurrentSettings()
        {
            // Controls that do not exist yet yield null through the ?. operators, so the snapshot
            // can be taken before the sidebar is built. Slider values for outline thickness,
            // feather, smooth and crop padding are truncated to whole numbers.
            return new SidebarState
            {
                IsTransparent = rbTransparent?.IsChecked,
                IsSolidColor = rbSolidColor?.IsChecked,
                IsGradient = rbGradient?.IsChecked,
                IsImage = rbImage?.IsChecked,
                BackgroundColor = _backgroundColor,
                GradientStartColor = _gradientStartColor,
                GradientEndColor = _gradientEndColor,
                GradientAngle = _gradientAngle,
                BackgroundImagePath = _backgroundImagePath,
                AddShadow = chkAddShadow?.IsChecked,
                AddOutline = chkAddOutline?.IsChecked,
                AddReflection = chkAddReflection?.IsChecked,
                AddEcho = chkAddEcho?.IsChecked,
                ShadowBlur = sliderShadowBlur?.Value,
                ShadowOpacity = sliderShadowOpacity?.Value,
                OutlineThickness = (int?)sliderOutlineThickness?.Value,
                OutlineOpacity = sliderOutlineOpacity?.Value,
                ReflectionOpacity = sliderReflectionOpacity?.Value,
                OutlineColor = _outlineColor,
                AutoEnhance = chkAutoEnhance?.IsChecked,
                SmartCrop = chkSmartCrop?.IsChecked,
                Brightness = sliderBrightness?.Value,
                Contrast = sliderContrast?.Value,
                Saturation = sliderSaturation?.Value,
                EdgeFeather = (int?)sliderEdgeFeather?.Value,
                EdgeSmooth = (int?)sliderEdgeSmooth?.Value,
                CropPadding = (int?)sliderCropPadding?.Value
            };
        }

        /// <summary>Puts a CaptureCurrentSettings snapshot back into the sidebar.</summary>
        private void RestoreUserSettings(SidebarState state)
        {
            // Colours and the gradient angle are restored only when the snapshot holds them, and
            // each colour's preview swatch is refreshed with it.
            if (state.BackgroundColor.HasValue)
            {
                _backgroundColor = state.BackgroundColor.Value;
                if (colorPreview != null) colorPreview.Background = new System.Windows.Media.SolidColorBrush(_backgroundColor);
            }
            if (state.GradientStartColor.HasValue)
            {
                _gradientStartColor = state.GradientStartColor.Value;
                if (gradientStartPreview != null) gradientStartPreview.Background = new System.Windows.Media.SolidColorBrush(_gradientStartColor);
            }
            if (state.GradientEndColor.HasValue)
            {
                _gradientEndColor = state.GradientEndColor.Value;
                if (gradientEndPreview != null) gradientEndPreview.Background = new System.Windows.Media.SolidColorBrush(_gradientEndColor);
            }
            if (state.GradientAngle.HasValue) _gradientAngle = state.GradientAngle.Value;
            // The background image path is always assigned, so a snapshot taken without one clears
            // the current path.
            _backgroundImagePath = state.BackgroundImagePath;
            if (state.OutlineColor.HasValue)
            {
                _outlineColor = state.OutlineColor.Value;
                if (outlineColorPreview != null) outlineColorPreview.Background = new System.Windows.Media.SolidColorBrush(_outlineColor);
            }

            // Only a radio button stored as checked is set; the radio group unchecks the others.
            if (state.IsTransparent == true && rbTransparent != null) rbTransparent.IsChecked = true;
            if (state.IsSolidColor == true && rbSolidColor != null) rbSolidColor.IsChecked = true;
            if (state.IsGradient == true && rbGradient != null) rbGradient.IsChecked = true;
            if (state.IsImage == true && rbImage != null) rbImage.IsChecked = true;

            // Checkboxes take the stored value directly, so a null from a control that was missing
            // at capture time leaves the box indeterminate.
            if (chkAddShadow != null) chkAddShadow.IsChecked = state.AddShadow;
            if (chkAddOutline != null) chkAddOutline.IsChecked = state.AddOutline;
            if (chkAddReflection != null) chkAddReflection.IsChecked = state.AddReflection;
            if (chkAddEcho != null) chkAddEcho.IsChecked = state.AddEcho;
            if (chkAutoEnhance != null) chkAutoEnhance.IsChecked = state.AutoEnhance;
            if (chkSmartCrop != null) chkSmartCrop.IsChecked = state.SmartCrop;

            // Sliders change only when the snapshot holds a value, so missing values keep the
            // current slider positions.
            if (state.ShadowBlur.HasValue && sliderShadowBlur != null) sliderShadowBlur.Value = state.ShadowBlur.Value;
            if (state.ShadowOpacity.HasValue && sliderShadowOpacity != null) sliderShadowOpacity.Value = state.ShadowOpacity.Value;
            if (state.OutlineThickness.HasValue && sliderOutlineThickness != null) sliderOutlineThickness.Value = state.OutlineThickness.Value;
            if (state.OutlineOpacity.HasValue && sliderOutlineOpacity != null) sliderOutlineOpacity.Value = state.OutlineOpacity.Value;
            if (state.ReflectionOpacity.HasValue && sliderReflectionOpacity != null) sliderReflectionOpacity.Value = state.ReflectionOpacity.Value;
            if (state.Brightness.HasValue && sliderBrightness != null) sliderBrightness.Value = state.Brightness.Value;
            if (state.Contrast.HasValue && sliderContrast != null) sliderContrast.Value = state.Contrast.Value;
            if (state.Saturation.HasValue && sliderSaturation != null) sliderSaturation.Value = state.Saturation.Value;
            if (state.EdgeFeather.HasValue && sliderEdgeFeather != null) sliderEdgeFeather.Value = state.EdgeFeather.Value;
            if (state.EdgeSmooth.HasValue && sliderEdgeSmooth != null) sliderEdgeSmooth.Value = state.EdgeSmooth.Value;
            if (state.CropPadding.HasValue && sliderCropPadding != null) sliderCropPadding.Value = state.CropPadding.Value;
        }



    }
}
