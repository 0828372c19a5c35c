/*
 * Takes dropped or picked paths and turns them into entries in the tab's file list, applying
 * license tier limits along the way. AddPaths expands folders recursively and extracts archives
 * into temp folders. It then hands a lone AVIF, video or animated file to dedicated loaders and
 * sends everything else through batch-size and dimension checks before adding items. When FFmpeg
 * is needed but absent, the FFmpeg helpers set it up asynchronously and then resume the same
 * route. UpdateUIForFileCount is the shared step after every change to _imageFiles: it switches
 * between empty, single and multi-file layouts, syncs _currentInputPath and may queue automatic
 * background removal, while tier flags such as _isFreeAnimatedMedia and _isFreeResolutionLimited
 * are set here for later processing.
 */
using Selmelia.Utilities;
using Microsoft.Win32;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SharpCompress.Archives;
using SharpCompress.Archives.GZip;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : UserControl
    {
        /// <summary>
        /// Each path may be a folder, an archive or a single supported image; any other path is
        /// skipped silently. Entries pair the full path with a path relative to the dropped folder
        /// or extraction root, or null for a loose file, and that value becomes the item's
        /// RelativePath.
        /// </summary>
        private void AddPaths(string[] paths)
        {
            var filesToAdd = new List<(string fullPath, string? relativePath)>();

            foreach (var path in paths)
            {
                // On a single-file tier, a folder or archive shows the upgrade prompt and returns
                // at once, so nothing gathered from earlier paths in the same drop is added.
                if (Directory.Exists(path))
                {
                    // Folder: scan recursively for supported image files
                    if (!CanAddMultipleFiles()) { LicenseGateHelper.ShowUpgradePrompt("Folder Processing", "Basic"); return; }
                    // Extensions are lowercased before lookup, so "trip\Photo.PNG" matches as
                    // ".png"; "*.*" with AllDirectories walks every subfolder.
                    var imageFiles = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories)
                        .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .ToList();

                    foreach (var file in imageFiles)
                    {
                        // Dropping C:\pics that contains C:\pics\trip\1.jpg yields the relative
                        // path "trip\1.jpg".
                        var relativePath = Path.GetRelativePath(path, file);
                        filesToAdd.Add((file, relativePath));
                    }
                }
                else if (File.Exists(path))
                {
                    if (IsArchiveFile(path))
                    {
                        // Archive: extract and add
                        if (!CanAddMultipleFiles()) { LicenseGateHelper.ShowUpgradePrompt("Archive Processing", "Basic"); return; }
                        try
                        {
                            // The folder name is the archive name without extension plus the first
                            // 8 hex characters of a new GUID, so "photos.zip" extracted twice
                            // lands in two different folders under QuickRemove_Zip.
                            var extractDir = Path.Combine(Path.GetTempPath(), "QuickRemove_Zip", $"{Path.GetFileNameWithoutExtension(path)}_{Guid.NewGuid().ToString("N")[..8]}");
                            Directory.CreateDirectory(extractDir);
                            ExtractArchive(path, extractDir);
                            _tempZipExtractDirs.Add(extractDir);
                            // When several archives are dropped together, only the last one
                            // extracted remains in _archiveSourcePath.
                            _archiveSourcePath = path;

                            var extractedFiles = Directory.GetFiles(extractDir, "*.*", SearchOption.AllDirectories)
                                .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                .ToList();

                            foreach (var file in extractedFiles)
                            {
                                var relativePath = Path.GetRelativePath(extractDir, file);
                                filesToAdd.Add((file, relativePath));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed extraction shows an error but does not stop the loop; the
                            // remaining paths are still processed.
                            ThemedErrorDialog.ShowError(T("Failed to extract archive."), ex.Message, Window.GetWindow(this));
                        }
                    }
                    else if (IsSupportedImage(path))
                    {
                        filesToAdd.Add((path, null));
                    }
                }
            }

            // Reached when nothing qualified, e.g. a drop of only text files or of an archive that
            // failed to extract.
            if (filesToAdd.Count == 0)
            {
                ThemedErrorDialog.ShowWarning(T("No supported image files found."), Window.GetWindow(this));
                return;
            }

            // The first collected entry alone decides the single-media routes below; its position
            // follows the order of the dropped paths and of Directory.GetFiles.
            var firstPath = filesToAdd[0].fullPath;

            // Detect animated media files that should be handled specially
            bool firstIsVideo = AnimatedMediaInfo.IsVideoExtension(firstPath);
            // A .gif is opened to test for animation because a single-frame GIF is handled as an
            // ordinary still image.
            bool firstIsAnimatedGif = AnimatedMediaInfo.IsGifExtension(firstPath) && GifFrameProcessor.IsAnimatedGif(firstPath);
            bool firstIsAnimatedWebP = AnimatedMediaInfo.IsAnimatedWebP(firstPath);
            bool firstIsAvif = AnimatedMediaInfo.IsAvifExtension(firstPath);

            bool anyVideoOrAnimated = firstIsVideo || firstIsAnimatedGif || firstIsAnimatedWebP;

            // Handle AVIF files - can be static or animated
            if (firstIsAvif && filesToAdd.Count == 1 && _imageFiles.Count == 0)
            {
                // A lone AVIF dropped onto an empty list is handed off entirely to the AVIF
                // loader, which probes it with FFmpeg to choose between the animated and static
                // routes. The tasks are not awaited, so AddPaths returns to the UI thread
                // immediately.
                if (!FFmpegProcessor.IsAvailable())
                {
                    _ = ExtractFFmpegThenLoadAvifAsync(firstPath);
                    return;
                }
                _ = LoadAvifFileAsync(firstPath);
                return;
            }

            // Handle animated media (video, GIF, WebP)
            if (filesToAdd.Count == 1 && _imageFiles.Count == 0 && anyVideoOrAnimated)
            {
                // The flag is reset first so a previous file's value cannot carry over. Video and
                // animated WebP are flagged on any tier but Pro, animated GIF only on Free: Basic
                // with a GIF gives false, Basic with an MP4 gives true.
                string licenseType = GetCurrentLicenseType();
                _isFreeAnimatedMedia = false;
                if ((firstIsVideo || firstIsAnimatedWebP) && licenseType != "Pro")
                {
                    _isFreeAnimatedMedia = true;
                }
                if (firstIsAnimatedGif && licenseType == "Free")
                {
                    _isFreeAnimatedMedia = true;
                }

                // Only video and animated WebP need FFmpeg here; GIFs are decoded without it.
                if ((firstIsVideo || firstIsAnimatedWebP) && !FFmpegProcessor.IsAvailable())
                {
                    _ = ExtractFFmpegThenLoadVideoAsync(firstPath);
                    return;
                }
                // Add the item directly to the collection so LoadAnimatedMediaAsync
                // can find it via _imageFiles.FirstOrDefault lookup.
                _imageFiles.Clear();
                _imageFiles.Add(new ImageFileItem
                {
                    FilePath = firstPath,
                    FileName = Path.GetFileName(firstPath),
                    FileSize = FormatFileSize(new FileInfo(firstPath).Length),
                    Status = "Pending"
                });
                // With one item the layout skips the still preview for video files;
                // LoadAnimatedMediaAsync then supplies a frame preview.
                UpdateUIForFileCount();
                _ = LoadAnimatedMediaAsync(firstPath);
                return;
            }

            // Handle mixed batch containing animated files - check if FFmpeg is needed
            bool hasAnimatedInBatch = filesToAdd.Any(f => AnimatedMediaInfo.IsGifExtension(f.fullPath) && GifFrameProcessor.IsAnimatedGif(f.fullPath));
            // Every entry is scanned, and each .gif is opened to test for animation, so large
            // batches of GIFs cost one file read each here.
            bool hasVideoInBatch = filesToAdd.Any(f => AnimatedMediaInfo.IsVideoExtension(f.fullPath) || AnimatedMediaInfo.IsAnimatedWebP(f.fullPath));
            
            if (hasAnimatedInBatch || hasVideoInBatch)
            {
                // Unlike the single-file case, the flag covers the whole batch. Any video or
                // animated WebP flags a non-Pro tier, and any animated GIF flags Free.
                string licenseType = GetCurrentLicenseType();
                _isFreeAnimatedMedia = false;
                if (hasVideoInBatch && licenseType != "Pro")
                    _isFreeAnimatedMedia = true;
                if (hasAnimatedInBatch && licenseType == "Free")
                    _isFreeAnimatedMedia = true;
                
                // FFmpeg needed for video/animated WebP files (GIFs use ImageSharp)
                if (hasVideoInBatch && !FFmpegProcessor.IsAvailable())
                {
                    // Need to extract FFmpeg before processing video files
                    _ = ExtractFFmpegThenAddPathsAsync(filesToAdd.Select(f => f.fullPath).ToArray());
                    return;
                }
            }

            // Pro returns int.MaxValue, so with a non-negative count slotsAvailable stays large
            // and the first branch never trims. Basic worked case: 25 allowed, 20 present, 5
            // slots; dropping 8 shows the prompt and keeps the first 5.
            int maxAllowed = GetMaxBatchSize();
            int currentCount = _imageFiles.Count;
            int slotsAvailable = maxAllowed - currentCount;

            // Tier limit enforcement
            if (filesToAdd.Count > slotsAvailable && maxAllowed > 1)
            {
                // Batch limit for Basic tier
                LicenseGateHelper.ShowUpgradePrompt("Unlimited Batch Processing", "Pro");
                // Entries are kept in collection order, so files later in the drop or deeper in
                // the folder walk are the ones dropped.
                filesToAdd = filesToAdd.Take(slotsAvailable).ToList();
            }
            else if (!CanAddMultipleFiles())
            {
                // Free tier: 1 file at a time
                if (filesToAdd.Count > 1)
                    LicenseGateHelper.ShowUpgradePrompt("Batch Processing", "Basic");
                // Free has maxAllowed 1, so the first branch is skipped and control lands here.
                // The first entry replaces whatever was in the list, and the prompt appears only
                // when more than one file was offered.
                filesToAdd = filesToAdd.Take(1).ToList();
                _imageFiles.Clear();
            }

            // Dimension enforcement — skip oversized files
            var filesToFinalize = new List<(string fullPath, string? relativePath)>();
            // CheckImageDimensions runs per file and overwrites _isFreeResolutionLimited each
            // time, so in a batch the value left afterwards comes from the last file checked.
            foreach (var file in filesToAdd)
            {
                // Only Basic can reject here (over 3840x2160), with an upgrade prompt per rejected
                // file; Free and Pro always pass.
                if (!CheckImageDimensions(file.fullPath)) continue; // skip oversized
                filesToFinalize.Add(file);
            }
            // When every file was rejected, the list and layout stay as they were.
            if (filesToFinalize.Count == 0) return;

            // Silently populate file list — all files are already on disk from a local source.
            foreach (var (fullPath, relativePath) in filesToFinalize)
            {
                // Duplicates are detected by exact FilePath string; since C# string equality is
                // ordinal, paths differing only in letter case are both added.
                if (!_imageFiles.Any(f => f.FilePath == fullPath))
                {
                    _imageFiles.Add(new ImageFileItem
                    {
                        FilePath = fullPath,
                        FileName = Path.GetFileName(fullPath),
                        FileSize = FormatFileSize(new FileInfo(fullPath).Length),
                        Status = "Pending",
                        RelativePath = relativePath
                    });
                }
            }

            // Called once after the whole batch is added, so the layout and any auto-removal see
            // the final count.
            UpdateUIForFileCount();

            // Show resolution-limited notice if Free tier and image exceeds the cap
            if (_isFreeResolutionLimited)
            {
                // Queued at Background priority so the prompt comes after pending layout and
                // rendering of the newly added files.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    LicenseGateHelper.ShowUpgradePrompt("Higher Resolution Images", "Basic");
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Used for loose files; folder scans and archive extraction apply the same lowercase
        /// extension filter inline.
        /// </summary>
        private bool IsSupportedImage(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return SupportedExtensions.Contains(ext);
        }

        /// <summary>
        /// Decides by file name only, never by content. Path.GetExtension("a.tar.gz") is ".gz",
        /// which is also listed, so tarball names return true through either test.
        /// </summary>
        private static bool IsArchiveFile(string path)
        {
            var name = Path.GetFileName(path).ToLowerInvariant();
            if (name.EndsWith(".tar.gz") || name.EndsWith(".tar.bz2") || name.EndsWith(".tar.xz"))
                return true;
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".tgz" or ".bz2" or ".xz";
        }

        private static void ExtractArchive(string archivePath, string outputDir)
        {
            // Exceptions from the helper propagate to the try block in AddPaths, which reports
            // them.
            ArchiveHelper.ExtractArchive(archivePath, outputDir);
        }



        // ── FFmpeg on-the-fly extraction helpers ──────────────────────────

        /// <summary>
        /// Extract FFmpeg asynchronously, then load the single video file.
        /// </summary>
        private async Task ExtractFFmpegThenLoadVideoAsync(string videoFile)
        {
            // The progress section is shown during setup and hidden before either the error or the
            // continuation, whatever the outcome.
            ShowProgressSection(true);
            UpdateProcessingProgress(0, T("Setting up video support..."));

            bool ok = await FFmpegProcessor.EnsureAvailableAsync();
            ShowProgressSection(false);

            if (!ok)
            {
                ThemedErrorDialog.ShowError(
                    T("FFmpeg could not be extracted. Video processing is unavailable."),
                    $"Expected location: resources/ffmpeg/ffmpeg.exe",
                    Window.GetWindow(this));
                return;
            }

            // Repeats the single-media route of AddPaths; _isFreeAnimatedMedia was already set
            // there before the deferral.
            _imageFiles.Clear();
            _imageFiles.Add(new ImageFileItem
            {
                FilePath = videoFile,
                FileName = Path.GetFileName(videoFile),
                FileSize = FormatFileSize(new FileInfo(videoFile).Length),
                Status = "Pending"
            });
            UpdateUIForFileCount();
            _ = LoadAnimatedMediaAsync(videoFile);
        }

        /// <summary>
        /// Extract FFmpeg asynchronously, then retry adding paths.
        /// </summary>
        private async Task ExtractFFmpegThenAddPathsAsync(string[] paths)
        {
            ShowProgressSection(true);
            UpdateProcessingProgress(0, T("Setting up video support..."));

            bool ok = await FFmpegProcessor.EnsureAvailableAsync();
            ShowProgressSection(false);

            if (!ok)
            {
                ThemedErrorDialog.ShowError(
                    T("FFmpeg could not be extracted. Video processing is unavailable."),
                    $"Expected location: resources/ffmpeg/ffmpeg.exe",
                    Window.GetWindow(this));
                return;
            }

            // On this second pass FFmpeg is available, so the batch check falls through to tier
            // and dimension enforcement. Only full paths were passed, so files from a folder or
            // archive come back as loose files with a null RelativePath and no re-extraction.
            AddPaths(paths);
        }

        /// <summary>
        /// Extract FFmpeg asynchronously, then load the AVIF file.
        /// AVIF can be static or animated - detect and route appropriately.
        /// </summary>
        private async Task ExtractFFmpegThenLoadAvifAsync(string avifFile)
        {
            ShowProgressSection(true);
            UpdateProcessingProgress(0, T("Setting up format support..."));

            bool ok = await FFmpegProcessor.EnsureAvailableAsync();
            ShowProgressSection(false);

            if (!ok)
            {
                ThemedErrorDialog.ShowError(
                    T("FFmpeg could not be extracted. AVIF processing is unavailable."),
                    $"Expected location: resources/ffmpeg/ffmpeg.exe",
                    Window.GetWindow(this));
                return;
            }

            // Awaited so the loader's own try/catch reports any failure.
            await LoadAvifFileAsync(avifFile);
        }

        /// <summary>
        /// Load an AVIF file - detecs if it's animated and routes to animated parser,
        /// otherwise converts to PNG and processes as static image.
        /// </summary>
        private async Task LoadAvifFileAsync(string avifFile)
        {
            try
            {
                // First, probe the media info to check if it's animated
                var probe = new Selmelia.Utilities.FFmpegProcessor();
                // A fresh FFmpegProcessor is created just to probe frame count; it is not the
                // shared _processor.
                var info = await probe.ProbeMediaAsync(avifFile);
                
                // More than one frame means animated. Every non-Pro tier is flagged here, a
                // stricter rule than the one for animated GIFs.
                if (info.FrameCount > 1)
                {
                    // It's animated AVIF - route to animated parser
                    string licenseType = GetCurrentLicenseType();
                    _isFreeAnimatedMedia = licenseType != "Pro";
                    
                    _imageFiles.Clear();
                    _imageFiles.Add(new ImageFileItem
                    {
                        FilePath = avifFile,
                        FileName = Path.GetFileName(avifFile),
                        FileSize = FormatFileSize(new FileInfo(avifFile).Length),
                        Status = "Pending"
                    });
                    UpdateUIForFileCount();
                    _ = LoadAnimatedMediaAsync(avifFile);
                }
                else
                {
                    // Static AVIF - convert to PNG and process normally
                    string tempPng = await AvifConverter.ConvertToTempPngAsync(avifFile, CancellationToken.None);
                    // The temporary PNG is recorded in _tempHeicFiles.
                    _tempHeicFiles.Add(tempPng);

                    _imageFiles.Clear();
                    // The item keeps the .avif path so its name and size describe the file the
                    // user dropped, while the preview and processing use the PNG.
                    _imageFiles.Add(new ImageFileItem
                    {
                        FilePath = avifFile,
                        FileName = Path.GetFileName(avifFile),
                        FileSize = FormatFileSize(new FileInfo(avifFile).Length),
                        Status = "Pending"
                    });
                    UpdateUIForFileCount();

                    // Must come after UpdateUIForFileCount, which sets _currentInputPath to the
                    // item's .avif path; overriding it afterwards points later processing at the
                    // converted PNG.
                    _currentInputPath = tempPng;
                    LoadOriginalPreview(tempPng);
                }
            }
            catch (Exception ex)
            {
                // Fallback to static conversion if probe fails
                _ = ex;
                // If probing throws, the file is treated as a static AVIF and converted the same
                // way as the single-frame case.
                try
                {
                    string tempPng = await AvifConverter.ConvertToTempPngAsync(avifFile, CancellationToken.None);
                    _tempHeicFiles.Add(tempPng);

                    _imageFiles.Clear();
                    _imageFiles.Add(new ImageFileItem
                    {
                        FilePath = avifFile,
                        FileName = Path.GetFileName(avifFile),
                        FileSize = FormatFileSize(new FileInfo(avifFile).Length),
                        Status = "Pending"
                    });
                    UpdateUIForFileCount();

                    _currentInputPath = tempPng;
                    LoadOriginalPreview(tempPng);
                }
                catch (Exception innerEx)
                {
                    // Reached only when conversion also fails; if it throws before Clear, the file
                    // list is left untouched.
                    ThemedErrorDialog.ShowError(T("Failed to load AVIF file."), innerEx.Message, Window.GetWindow(this));
                }
            }
        }

        /// <summary>Whether the current license tier allows adding more than one file.</summary>
        private bool CanAddMultipleFiles()
        {
            // Any tier string other than "Basic" or "Pro", including an unknown one, counts as
            // single-file.
            string tier = GetCurrentLicenseType();
            return tier == "Basic" || tier == "Pro";
        }

        /// <summary>Get max batch size based on current license tier.</summary>
        private int GetMaxBatchSize()
        {
            string tier = GetCurrentLicenseType();
            // Unknown tier strings fall to the default of 1, matching Free.
            return tier switch
            {
                "Pro" => int.MaxValue,
                "Basic" => 25,
                _ => 1
            };
        }

        /// <summary>Enforce resolution cap per license tier.
        /// Free tier: silently downscales to 1024px (shows "Image Quality Limited" badge).
        /// Basic tier: blocks processing for images over 4K (shows Basic upgrade prompt).
        /// Pro: unlimited.</summary>
        private bool CheckImageDimensions(string imagePath)
        {
            // Pro returns before opening the file, so no read happens at all.
            string tier = GetCurrentLicenseType();
            if (tier == "Pro")
            {
                _isFreeResolutionLimited = false;
                return true;
            }

            try
            {
                using var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // DelayCreation defers full decoding, so reading the first frame's pixel size does
                // not require decoding the whole image; only frame 0 is measured.
                var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                var frame = decoder.Frames[0];

                if (tier == "Basic")
                {
                    // Either side over the limit rejects: 4000x2000 fails on width, and a portrait
                    // 2160x3840 fails on height.
                    const int basicMaxWidth = 3840;
                    const int basicMaxHeight = 2160;
                    if (frame.PixelWidth > basicMaxWidth || frame.PixelHeight > basicMaxHeight)
                    {
                        LicenseGateHelper.ShowUpgradePrompt("Unlimited Resolution", "Pro");
                        return false;
                    }
                    _isFreeResolutionLimited = false;
                    return true;
                }

                // Free tier: images over 1920x1080 will be silently capped at 1024px on output
                const int freeMaxWidth = 1920;
                const int freeMaxHeight = 1080;
                // The Free tier never rejects. Exactly 1920x1080 is not flagged, 1921x1080 is, and
                // a portrait 1080x1920 is flagged because its height exceeds 1080.
                if (frame.PixelWidth > freeMaxWidth || frame.PixelHeight > freeMaxHeight)
                {
                    _isFreeResolutionLimited = true;
                    ShowResolutionLimitedNotice(true);
                }
                else
                {
                    _isFreeResolutionLimited = false;
                    ShowResolutionLimitedNotice(false);
                }
                return true;
            }
            catch (Exception ex) { _ = ex; return true; } // If we can't read dimensions, let it through
        }

        /// <summary>Show or hide the "Image quality limited" badge (Free tier only).</summary>
        private void ShowResolutionLimitedNotice(bool show)
        {
            // Guards against the named element not being available yet.
            if (txtResolutionLimited == null) return;
            if (show)
            {
                // Cancel any in-progress fade animation before showing
                txtResolutionLimited.BeginAnimation(OpacityProperty, null);
                // 0.75 is the same opacity FadeOutNotice restores after fading, so both routes
                // leave the badge looking the same.
                txtResolutionLimited.Opacity = 0.75;
                txtResolutionLimited.Text = T("Image quality limited — Free tier");
                txtResolutionLimited.Visibility = Visibility.Visible;
            }
            else
            {
                // Cancel any in-progress fade animation and make sure the element
                // doesn't get stuck invisible due to an interrupted fade-out.
                txtResolutionLimited.BeginAnimation(OpacityProperty, null);
                txtResolutionLimited.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Animate the resolution limited notice fading out over 0.6s then collapsing.</summary>
        private void FadeOutNotice(TextBlock element)
        {
            // Only a visible element is faded; a collapsed or hidden one is left alone.
            if (element == null || element.Visibility != Visibility.Visible)
                return;

            // Reduced motion: collapse immediately
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                // With reduced motion the badge is collapsed without touching opacity, so it
                // reappears at its current value.
                element.Visibility = Visibility.Collapsed;
                return;
            }

            // Fades opacity to 0 over 600 ms with ease-out; the start value is whatever opacity
            // the element currently has.
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(600),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                    { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            // Order matters: collapse first, then clear the animation so the local Opacity of 0.75
            // takes effect instead of the held end value.
            anim.Completed += (s, e) =>
            {
                element.Visibility = Visibility.Collapsed;
                // Remove the animation hold and reset opacity so the element
                // doesn't retain the 0 value from the animation fill.
                element.BeginAnimation(OpacityProperty, null);
                element.Opacity = 0.75;
            };
            element.BeginAnimation(OpacityProperty, anim);
        }

        /// <summary>When Free user's image exceeded 1080p, downscale the output to 1024px.
        /// Runs on a background thread. Only touches resolution, never other enhancements.</summary>
        private static Task DownscaleOutputForFreeTier(string outputPath)
        {
            // Runs on a thread-pool thread and catches every exception, so awaiting the returned
            // task never faults and a failed resize leaves the file as it was.
            return Task.Run(() =>
            {
                try
                {
                    using var img = SixLabors.ImageSharp.Image.Load<Rgba32>(outputPath);
                    int maxDim = Math.Max(img.Width, img.Height);
                    // Outputs already within the cap are not rewritten at all.
                    if (maxDim <= FreeResolutionCap) return;

                    // The longer side is scaled to the cap and the other side keeps the ratio;
                    // with a cap of 1024, a 4000x3000 output gives scale 0.256 and 1024x768.
                    float scale = (float)FreeResolutionCap / maxDim;
                    // Truncation can reach 0 on extreme ratios, e.g. 1x5000 scaled to 1024 tall;
                    // Math.Max keeps each side at least 1 pixel.
                    int newW = Math.Max(1, (int)(img.Width * scale));
                    int newH = Math.Max(1, (int)(img.Height * scale));

                    img.Mutate(ctx => ctx.Resize(newW, newH, KnownResamplers.Lanczos3));

                    // Save back to the same path
                    using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
                    // Always re-encodes as PNG with the fastest compression. The image is already
                    // decoded in memory, so the same path can be truncated and rewritten.
                    var encoder = new PngEncoder { CompressionLevel = PngCompressionLevel.BestSpeed };
                    img.Save(fs, encoder);
                }
                catch (Exception) { /* best-effort, don't fail the main operation */ }
            });
        }

        private void UpdateUIForFileCount()
        {
            // Picks one of three layouts: empty drop zone, single preview, or preview plus the
            // multi-file list.
            int count = _imageFiles.Count;

            // Clear state when no files — so the next drop isn't forced into multi-file mode
            if (count == 0)
            {
                // Resets both the visual state and the current paths and images, so a later single
                // drop starts clean.
                dropZone.Visibility = Visibility.Visible;
                previewBorder.Visibility = Visibility.Collapsed;
                multiFilePanel.Visibility = Visibility.Collapsed;
                multiFilePanel.MaxHeight = 0;
                multiFilePanel.Opacity = 0;
                btnRemoveBackground.IsEnabled = false;
                btnSaveAs.Visibility = Visibility.Collapsed;
                btnSaveFrame.Visibility = Visibility.Collapsed;
                btnExportMask.Visibility = Visibility.Collapsed;
                btnCopyClipboard.Visibility = Visibility.Collapsed;
                btnExportSticker.Visibility = Visibility.Collapsed;
                cmbOutputPreset.Visibility = Visibility.Collapsed;
                _currentInputPath = null;
                _currentOutputPath = null;
                _autoSavedOutputPath = null;
                _resultImage = null;
                _originalImage = null;
            }
            else if (count == 1)
            {
                dropZone.Visibility = Visibility.Collapsed;
                previewBorder.Visibility = Visibility.Visible;
                HideMultiFilePanel();
                // A Pending item has no result yet, so output paths left over from a previously
                // shown file are cleared.
                if (_imageFiles[0].Status == "Pending")
                {
                    _currentOutputPath = null;
                    _autoSavedOutputPath = null;
                }
                _currentInputPath = _imageFiles[0].FilePath;

                // The "Original" canvas shows the untouched image, so load it.
                // For the "Result" canvas, show the existing result if this file
                // was already processed -- otherwise leave it empty/checkerboard.
                // Do NOT call ResetImageCanvas() here -- it wipes the result
                // canvas AND the original canvas, which breaks manual-mode freeze.
                if (!AnimatedMediaInfo.IsVideoExtension(_currentInputPath))
                    LoadOriginalPreview(_currentInputPath);

                // Removal is enabled only once the ONNX model reports ready, whatever the file
                // count.
                btnRemoveBackground.IsEnabled = OnnxBackgroundRemover.IsReady();

                var singleItem = _imageFiles[0];
                // Save, export, copy and preset controls are turned on only when the item is Done
                // and its output file still exists; otherwise they keep their current state.
                if (singleItem.Status == "Done" && !string.IsNullOrEmpty(singleItem.OutputPath)
                    && File.Exists(singleItem.OutputPath))
                {
                    LoadResultPreview(singleItem.OutputPath, false);
                    btnSaveAs.Visibility = Visibility.Visible;
                    btnSaveAs.IsEnabled = true;
                    btnExportMask.Visibility = Visibility.Visible;
                    btnExportMask.IsEnabled = true;
                    btnExportSticker.Visibility = Visibility.Visible;
                    btnExportSticker.IsEnabled = true;
                    btnCopyClipboard.Visibility = Visibility.Visible;
                    btnCopyClipboard.IsEnabled = true;
                    cmbOutputPreset.Visibility = Visibility.Visible;
                }
            }
            else
            {
                dropZone.Visibility = Visibility.Collapsed;
                previewBorder.Visibility = Visibility.Visible;

                // The header shows the total item count, not the number pending.
                txtFileCount.Text = count.ToString();
                lvImageFiles.Visibility = Visibility.Visible;
                txtCollapseIcon.Text = "\uE70E";

                ShowMultiFilePanel();
                _currentInputPath = _imageFiles[0].FilePath;

                bool isVideo = AnimatedMediaInfo.IsVideoExtension(_currentInputPath);
                // In the multi-file layout both videos and animated GIFs get a frame preview
                // instead of a still load.
                bool isAnimatedGif = AnimatedMediaInfo.IsGifExtension(_currentInputPath) && GifFrameProcessor.IsAnimatedGif(_currentInputPath);
                if (isVideo || isAnimatedGif)
                    LoadVideoPreviewFrame(_currentInputPath);
                else
                    LoadOriginalPreview(_currentInputPath);

                // Show first file result if it exists
                lvImageFiles.SelectedIndex = 0;
                // The first item is selected and previewed, mirroring the single-file rules for
                // its existing result.
                btnRemoveBackground.IsEnabled = OnnxBackgroundRemover.IsReady();

                var firstItem = _imageFiles[0];
                if (firstItem.Status == "Done" && !string.IsNullOrEmpty(firstItem.OutputPath)
                    && File.Exists(firstItem.OutputPath))
                {
                    LoadResultPreview(firstItem.OutputPath, false);
                    btnSaveAs.Visibility = Visibility.Visible;
                    btnSaveAs.IsEnabled = true;
                    btnExportMask.Visibility = Visibility.Visible;
                    btnExportMask.IsEnabled = true;
                    btnExportSticker.Visibility = Visibility.Visible;
                    btnExportSticker.IsEnabled = true;
                    btnCopyClipboard.Visibility = Visibility.Visible;
                    btnCopyClipboard.IsEnabled = true;
                    cmbOutputPreset.Visibility = Visibility.Visible;
                }
            }

            // The info text and preview button states are refreshed after any of the three
            // layouts.
            UpdateFileInfoText();

            // Update preview buttons disabled state
            ApplyPreviewDisabledState();

            // Auto-remove: start BG removal on all pending files
            if (_imageFiles.Count > 0
                && _imageFiles.Any(f => f.Status == "Pending")
                && !_isProcessing
                && !_isAnimatedMedia
                && !_isSwitchingFiles
                && UserSettings.LoadSettings().AutoRemoveOnDrop)
            {
                // Queued at Background priority with a 300 ms pause. The conditions are checked
                // again afterwards because another drop, a manual start or the model state may
                // change during the wait.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(300); // brief pause so user sees the preview
                    if (_imageFiles.Count > 0 && !_isProcessing && btnRemoveBackground.IsEnabled)
                    {
                        btnRemoveBackground_Click(btnRemoveBackground, new RoutedEventArgs());
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private async Task LoadAnimatedMediaAsync(string filePath)
        {
            try
            {
                // Any previous animated session is torn down before the flag is set, so state from
                // the old file cannot mix with the new one.
                CleanupAnimatedMedia();
                _isAnimatedMedia = true;

                // The new animated processor wraps the shared _processor and replaces any previous
                // instance.
                _animatedMediaProcessor = new AnimatedMediaProcessor(_processor);
                var info = await _animatedMediaProcessor.LoadMediaAsync(filePath);
                _animatedMediaInfo = info;

                // Null info or a single frame falls back to the still-image preview, and the
                // animated state is cleared again.
                if (_animatedMediaInfo == null || _animatedMediaInfo.FrameCount <= 1)
                {
                    _isAnimatedMedia = false;
                    CleanupAnimatedMedia();
                    LoadOriginalPreview(filePath);
                    return;
                }

                UpdateAnimatedMediaUI(true);

                sliderFrameScrubber.Minimum = 0;
                // The slider uses zero-based indices, while the label shown to the user is
                // one-based: preview index 0 of 120 frames reads "1/120".
                sliderFrameScrubber.Maximum = _animatedMediaInfo.FrameCount - 1;
                sliderFrameScrubber.Value = _animatedMediaInfo.PreviewFrameIndex;
                txtFrameNumber.Text = $"{_animatedMediaInfo.PreviewFrameIndex + 1}/{_animatedMediaInfo.FrameCount}";
                // Every type other than Gif is labelled "Video", including animated WebP and AVIF.
                txtAnimatedMediaType.Text = _animatedMediaInfo.MediaType == AnimatedMediaType.Gif ? "GIF" : "Video";
                txtAnimatedMediaInfo.Text = $"{_animatedMediaInfo.FrameCount} frames  {_animatedMediaInfo.Fps:F0} fps  {_animatedMediaInfo.DurationFormatted}";
                txtAnimatedMediaIcon.Text = "\uE714"; // Film strip icon

                string previewFrame = await _animatedMediaProcessor.ExtractPreviewFrameAsync(
                    _animatedMediaInfo, _animatedMediaInfo.PreviewFrameIndex);

                _previewFramePath = previewFrame;
                _currentPreviewFrameIndex = _animatedMediaInfo.PreviewFrameIndex;
                // _currentInputPath points at the extracted preview frame rather than the source
                // media, so single-image actions act on that frame.
                _currentInputPath = _previewFramePath;
                LoadOriginalPreview(_previewFramePath);

                bool onnxReady = OnnxBackgroundRemover.IsReady();
                btnRemoveBackground.IsEnabled = onnxReady;
                if (btnPreviewFrame != null)
                    btnPreviewFrame.IsEnabled = onnxReady;

                // If cached output frames already exist, show the current one and enable Save Frame
                if (_animatedMediaInfo.BackgroundRemovalComplete)
                {
                    // When removal already finished for this media, the cached output for the
                    // current frame is shown and Save Frame is enabled without reprocessing.
                    string outputFrame = _animatedMediaInfo.GetOutputFramePath(_currentPreviewFrameIndex);
                    if (!string.IsNullOrEmpty(outputFrame) && File.Exists(outputFrame))
                    {
                        _currentOutputPath = outputFrame;
                        LoadResultPreview(outputFrame, false);
                        btnSaveFrame.Visibility = Visibility.Visible;
                        btnSaveFrame.IsEnabled = true;
                        // Stores the raw result, falling back to the image control's source when
                        // _resultImage is null.
                        _rawResultImage = _resultImage ?? imgResult.Source as BitmapSource;
                    }
                }

                // Cancel preload task from previous file
                _framePreloadCts?.Cancel();
                // The previous preload is cancelled before a new token is made; the new task is
                // kept in _framePreloadTask and is not awaited here.
                _framePreloadCts = new CancellationTokenSource();
                _framePreloadTask = PreloadAllFramesAsync(_framePreloadCts.Token);

                // Auto-remove: start background removal immediately
                if (!_isProcessing && !_isExportingAnimatedMedia && UserSettings.LoadSettings().AutoRemoveOnDrop
                    && btnRemoveBackground.IsEnabled)
                {
                    // After the pause the busy flags are re-checked, since processing or an export
                    // may have started meanwhile.
                    await Task.Delay(300);
                    if (!_isProcessing && !_isExportingAnimatedMedia)
                    {
                        btnRemoveBackground_Click(btnRemoveBackground, new RoutedEventArgs());
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, an error with the stack trace is shown and the animated flag,
                // processor state and animated UI are all reset.
                ThemedErrorDialog.ShowError(T("Error loading media") + ": " + ex.Message, ex.StackTrace, Window.GetWindow(this));
                _isAnimatedMedia = false;
                CleanupAnimatedMedia();
                UpdateAnimatedMediaUI(false);
            }
        }
    }
}
