using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Views
{
    /// <summary>
    /// Remove Background tab - AI-powered background removal using ONNX models
    /// </summary>
    public partial class RemoveBackgroundTab : UserControl
    {
        #region Core AI Processing Methods

        /// <summary>
        /// Runs the model on the current input, or on the first listed file, then shows the result
        /// and enables the save and export controls. The result is returned on failure too.
        /// </summary>
        private async Task<OnnxBackgroundRemover.ProcessResult> RunRemoveBackgroundAsync(OnnxBackgroundRemover.Model model)
        {
            StartProcessingTimer();
            // With no current input path, _imageFiles must hold at least one entry or this throws.
            var inputPath = !string.IsNullOrEmpty(_currentInputPath) ? _currentInputPath : _imageFiles[0].FilePath;
            var outputPath = GetTempOutputPath(inputPath);
            
            var progress = new Progress<int>(value =>
            {
                // Keeps the progress update on the UI thread whichever thread invokes the
                // callback.
                if (Dispatcher.CheckAccess()) UpdateProcessingProgress(value);
                else Dispatcher.Invoke(() => UpdateProcessingProgress(value));
            });

            var edgeSettings = GetEdgeSettingsFromUI();
            var settings = UserSettings.LoadSettings();
            bool useGpu = settings.EnableGPUAcceleration;

            // Check Auto-Masking state (CheckBox)
            // If enabled, we ignore manual mask and use AI detection
            Image<L8>? externalMask = null;
            var maskCombineMode = OnnxBackgroundRemover.MaskCombineMode.AIOnly;
            
            // Auto-masking takes precedence over a painted mask: externalMask stays null and only
            // the AI mask is used, even when the editor holds unsaved strokes.
            if (chkEnableAutoMask?.IsChecked == true)
            {
                externalMask = null;
                maskCombineMode = OnnxBackgroundRemover.MaskCombineMode.AIOnly;
            }
            else if (_maskEditor?.IsMaskDirty == true && _maskEditor.CurrentMask != null)
            {
                // Start from the mask the user painted, repair it and refine its edges
                externalMask = _maskEditor.GetMaskClone();
                // The repair works in place on the clone before MODNet runs, so the matte is
                // combined with the repaired mask rather than the raw painting.
                RepairSAMMask(externalMask);
                // TryApplyMODNetEnhancement may dispose the mask it is given and return a new one,
                // so its result must replace externalMask before the finally block disposes it.
                externalMask = await TryApplyMODNetEnhancement(inputPath, externalMask, useGpu, _cancellationTokenSource.Token);
                
                maskCombineMode = OnnxBackgroundRemover.MaskCombineMode.SAMOnly;
            }

            try 
            {
                // The token passed to Task.Run cancels queued work, and the same token cancels the
                // processing itself.
                var result = await Task.Run(() => _processor.ProcessImageAsync(inputPath, outputPath, model, edgeSettings, useGpu, externalMask, maskCombineMode, progress, _cancellationTokenSource.Token), _cancellationTokenSource.Token);
                
                if (result.Success)
                {
                    if (result.FallbackModelUsed != null)
                    {
                        // Update the LARGE main model selector (cmbModelSelect) - this is what defines which AI is being used
                        SetModelComboBox(result.FallbackModelUsed.Value);

                        // SAVE immediately to keep JSON in sync
                        var s = UserSettings.LoadSettings();
                        // Saving the fallback's name means later loads of the settings select the
                        // model that actually ran.
                        s.RemBgModel = result.FallbackModelUsed.Value.ToString();
                        UserSettings.SaveSettings(s);
                    }

                    // Downscale output to 1080p for free tier users
                    if (_isFreeResolutionLimited)
                    {
                        // This runs before _currentOutputPath and the preview are set, so the
                        // preview, the eraser mask and the auto-saved copy all use the downscaled
                        // file.
                        await DownscaleOutputForFreeTier(result.OutputPath);
                    }

                    _currentOutputPath = result.OutputPath;
                    _imageFiles[0].Status = "Done";
                    if (!_isAnimatedMedia) _imageFiles[0].OutputPath = result.OutputPath;
                    LoadResultPreview(result.OutputPath, true);

                    // Reinitialize eraser mask from the AI output so Eraser can be used
                    // immediately after background removal without needing to press Reset first
                    try
                    {
                        var outputPathForMask = result.OutputPath;
                        var maskFromOutput = await Task.Run(async () =>
                        {
                            // The eraser base mask is the output's alpha channel: 0 where the
                            // cut-out is transparent and 255 where it is opaque.
                            using var resultForMask = await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(outputPathForMask);
                            var gray = new Image<L8>(resultForMask.Width, resultForMask.Height);
                            resultForMask.ProcessPixelRows(gray, (srcAcc, maskAcc) =>
                            {
                                for (int y = 0; y < resultForMask.Height; y++)
                                {
                                    var srcRow = srcAcc.GetRowSpan(y);
                                    var maskRow = maskAcc.GetRowSpan(y);
                                    for (int x = 0; x < resultForMask.Width; x++)
                                        maskRow[x] = new L8(srcRow[x].A); // Alpha as L8 mask for eraser
                                }
                            });
                            return gray;
                        });
                        // maskFromOutput is disposed right after this call, so the editor must not
                        // keep this instance.
                        _maskEditor?.SetBaseMask(maskFromOutput);
                        maskFromOutput.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    // Snapshot immediately for animated GIF editing flow
                    SaveCurrentState("Background Removal");

                    // Show save buttons
                    if (_isAnimatedMedia)
                    {
                        btnSaveFrame.Visibility = Visibility.Visible;
                        btnSaveFrame.IsEnabled = true;
                    }
                    else
                    {
                        btnSaveAs.Visibility = Visibility.Visible;
                        btnSaveAs.IsEnabled = true;
                    }

                    // Show export mask and copy clipboard buttons
                    if (!_isAnimatedMedia)
                    {
                        btnExportMask.Visibility = Visibility.Visible;
                        btnExportMask.IsEnabled = true;
                        btnExportSticker.Visibility = Visibility.Visible;
                        btnExportSticker.IsEnabled = true;

                        btnCopyClipboard.Visibility = Visibility.Visible;
                        btnCopyClipboard.IsEnabled = true;

                        // Show output preset selector
                        cmbOutputPreset.Visibility = Visibility.Visible;

                        // Only hide the notice bar (keep preset dropdown visible)
                        FadeOutNotice(txtResolutionLimited);
                    }
                        
                    StopProcessingTimer();
                    txtProgress.Text = T("Complete!");
                    HideProgressAfterDelay();
                    
                    // Auto-save image results (don't auto-save GIFs - use Save Frame/Save Animated GIF buttons instead)
                    if (!_isAnimatedMedia)
                        AutoSaveImageResult();
                }
                else
                {
                    _imageFiles[0].Status = "Failed";
                    StopProcessingTimer();
                    
                    ResetProgressBar();
                    txtProgress.Text = ErrorReportService.GetFriendlyErrorMessage(result.ErrorMessage);
                    HideProgressAfterDelay();
                }

                return result;
            }
            finally
            {
                // Dispose the mask clone to free Image<L8> memory
                externalMask?.Dispose();
                
                // Let the GC reclaim the disposed mask
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false);
            }
        }

        /// <summary>
        /// Saves the cut-out beside the input file, named by the output file pattern, and remembers where
        /// (Save As then offers that file), as AutoSaveAnimatedMediaAsync does for animated media.
        /// </summary>
        private void AutoSaveImageResult()
        {
            // There is nothing to copy until processing has produced an output file.
            if (string.IsNullOrEmpty(_currentOutputPath) || !File.Exists(_currentOutputPath))
                return;

            var inputPath = _imageFiles[0].FilePath;
            string outputPath;
            // Later runs on the same input overwrite the earlier auto-saved file instead of
            // creating another numbered copy.
            if (!string.IsNullOrEmpty(_autoSavedOutputPath) && File.Exists(_autoSavedOutputPath))
            {
                outputPath = _autoSavedOutputPath;
            }
            else
            {
                var settings = UserSettings.LoadSettings();
                string outputDirectory = Path.GetDirectoryName(inputPath) ?? "";
                string pattern = FileNameFormatter.Format(settings.OutputFilePattern, inputPath, 1);
                // The uniqueness check applies only to a new name. The reused path above is
                // overwritten on purpose.
                outputPath = FileNameFormatter.GetUniqueFilePath(Path.Combine(outputDirectory, pattern + ".png"));
            }

            // Overwrite is required because the reused path already exists.
            File.Copy(_currentOutputPath, outputPath, true);
            AddSavedResultToHistory(inputPath, outputPath);
            _autoSavedOutputPath = outputPath;
            ShowBottomBarToast(T("Saved to") + " " + Path.GetFileName(outputPath), 3000);
        }

        #endregion
    }
}
