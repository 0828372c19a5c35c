/*
 * Handles the tab's UI events: loading files, choosing and syncing a background, and running the
 * batch that removes backgrounds and composites the results. Files come in by drag-and-drop or the
 * file dialog. One file goes to LoadFileAsync; several fill `_imageFiles` for batch mode and show
 * the first one in the preview. Background choices (transparent, solid colour, gradient, image)
 * update fields such as `_backgroundColor` and `_backgroundImagePath` and are pushed to selected
 * items through SyncBackgroundToAllSelected. ProcessRemoveBackground takes a snapshot of the
 * sidebar, runs `_processor` on each queued file, then applies effects and the background with
 * BackgroundCompositor. An enabled `_processingTimer` marks a run as busy, and the drop handler
 * checks it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Selmelia.Utilities;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selmelia.Config;
using Selmelia.Models;
using Selmelia.Utilities;
using BackgroundCompositor = Selmelia.Utilities.BackgroundCompositor;
using CompositionSettings = Selmelia.Models.BackgroundCompositionSettings;
using Selmelia.Services;
using Selmelia.Messages;

namespace Selmelia.Views;

/// <summary>
/// Background Remover tab — removes the background from images using ONNX models.
/// </summary>
public partial class RemoveBackgroundTab : UserControl
{

        #region BG Images - Remove Background Event Handlers

        // --- Drag & Drop ---

        private void RemoveBgTab_DragOver(object sender, DragEventArgs e)
        {
            // Only file-list drags are accepted. The drop-zone overlay is shown only for those, so
            // other drags get the "no drop" cursor and no highlight.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                dropZoneOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // The event is marked handled so the Effects value set above is the one the drag
            // operation uses.
            e.Handled = true;
        }

        private void RemoveBgTab_DragLeave(object sender, DragEventArgs e)
        {
            // The overlay is hidden here and again in the Drop handler, so it disappears whether
            // the drag ends by leaving the tab or by dropping.
            dropZoneOverlay.Visibility = Visibility.Collapsed;
        }

        private void RemoveBgTab_Drop(object sender, DragEventArgs e)
        {
            dropZoneOverlay.Visibility = Visibility.Collapsed;
            // Anything other than a list of file paths is ignored, and nothing changes.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                // An enabled `_processingTimer` means a batch or single-file run is in progress.
                // The drop is refused so the file list and current paths are not replaced under
                // the running loop.
                if (_processingTimer?.IsEnabled == true)
                {
                    ThemedMessageBox.Show(T("Please wait for the current operation to finish."), T("Processing"));
                    e.Handled = true;
                    return;
                }
                // Several paths start batch mode. The existing queue is cleared first, and only
                // files whose extension is in `_supportedExtensions` are added. If none qualify,
                // the queue is left empty and the preview is not touched.
                if (paths.Length > 1)
                {
                    // Multiple files → batch mode
                    _imageFiles.Clear();
                    foreach (var p in paths)
                    {
                        // `_supportedExtensions` is looked up with the extension as
                        // Path.GetExtension returns it, dot included (for example ".png"), so its
                        // entries must use the same form.
                        if (_supportedExtensions.Contains(System.IO.Path.GetExtension(p)))
                            _imageFiles.Add(new ImageFileItem(p));
                    }
                    if (_imageFiles.Count > 0)
                    {
                        // The first queued file becomes the current input. The output path and
                        // cached input bitmap are cleared so the preview and later steps cannot
                        // pick up the previous file's result or decoded pixels.
                        _currentInputPath = _imageFiles[0].FilePath;
                        _currentOutputPath = null;
                        _cachedInputBitmap = null;
                        _cachedInputPath = null;
                        if (pnlQueueFiles != null) pnlQueueFiles.Visibility = Visibility.Visible;
                        // The media controls are hidden because batch mode previews only the first
                        // still image. The output preview is blanked and the input preview is
                        // shown in place of the drop zone.
                        ShowMediaControls(false);
                        wpfPreviewOutputBg.Source = null;
                        previewOverlayBg.Visibility = Visibility.Collapsed;
                        dropZoneBg.Visibility = Visibility.Collapsed;
                        ImagePreviewBorderBg.Visibility = Visibility.Visible;
                        LoadImagePreview(_currentInputPath, wpfPreviewInputBg);
                        UpdateEditActionsVisibility();
                        ShowRightPanel();
                    }
                }
                else if (paths.Length == 1)
                {
                    // Single file → load it (supports images, video, and animated GIFs)
                    var ext = System.IO.Path.GetExtension(paths[0]);
                    // One path is accepted when its extension is supported, is a video extension,
                    // or is .gif and the file really is animated. A still .gif gets in only if
                    // `_supportedExtensions` lists it.
                    if (_supportedExtensions.Contains(ext) || AnimatedMediaInfo.IsVideoExtension(ext)
                        || (AnimatedMediaInfo.IsGifExtension(ext) && GifFrameProcessor.IsAnimatedGif(paths[0])))
                    {
                        // Loading is handed to LoadFileAsync without awaiting it, so the drop
                        // handler returns at once.
                        LoadFileAsync(paths[0]);
                    }
                }
            }
        }

        // --- File Browse ---

        private void btnBrowseFilesBg_Click(object sender, RoutedEventArgs e)
        {
            // The first filter entry combines images and video so both show by default. "All
            // Files" lets any file be picked.
            var dialog = new OpenFileDialog
            {
                Title = T("Select Images or Video"),
                Filter = "Supported Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.mp4;*.mov;*.webm;*.mkv;*.avi|" +
                         "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|" +
                         "Video (*.mp4;*.mov;*.webm;*.mkv;*.avi)|*.mp4;*.mov;*.webm;*.mkv;*.avi|" +
                         "All Files|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog() == true)
            {
                // Several selected files fill the batch queue the same way as a multi-file drop,
                // but every chosen name is added without an extension check. A file picked under
                // "All Files" therefore enters the queue as it is.
                if (dialog.FileNames.Length > 1)
                {
                    // Multiple files → batch mode
                    _imageFiles.Clear();
                    foreach (var f in dialog.FileNames)
                        _imageFiles.Add(new ImageFileItem(f));
                    // The dialog returned more than one name, so the list has at least one entry
                    // and index 0 exists.
                    _currentInputPath = _imageFiles[0].FilePath;
                    _currentOutputPath = null;
                    _cachedInputBitmap = null;
                    _cachedInputPath = null;
                    if (pnlQueueFiles != null) pnlQueueFiles.Visibility = Visibility.Visible;
                    ShowMediaControls(false);
                    wpfPreviewOutputBg.Source = null;
                    previewOverlayBg.Visibility = Visibility.Collapsed;
                    dropZoneBg.Visibility = Visibility.Collapsed;
                    ImagePreviewBorderBg.Visibility = Visibility.Visible;
                    LoadImagePreview(_currentInputPath, wpfPreviewInputBg);
                    UpdateEditActionsVisibility();
                    ShowRightPanel();
                }
                else
                {
                    // One selection goes through the same loader a single dropped file uses. Here
                    // no extension or animation check is made first.
                    LoadFileAsync(dialog.FileName);
                }
            }
        }

        // --- Background mode change ---

        private void rbTransparent_Checked(object sender, RoutedEventArgs e)
        {
            // Returns while the panels are still null, which happens if the radio button fires
            // Checked during initialization before the named elements are connected.
            if (pnlSolidColor == null) return;
            // Transparent mode needs no settings, so all three option panels are disabled and
            // dimmed to half opacity.
            pnlSolidColor.IsEnabled = false;
            pnlSolidColor.Opacity = 0.5;
            pnlGradient.IsEnabled = false;
            pnlGradient.Opacity = 0.5;
            pnlImageBackground.IsEnabled = false;
            pnlImageBackground.Opacity = 0.5;
            // Restore original 3-column layout (hide 4th column)
            var grid = pnlSolidColor.Parent as Grid;
            // When the parent grid has a fourth column, its width is set to zero and every child
            // placed in that column is collapsed. RestoreBlurUI reverses this.
            if (grid?.ColumnDefinitions.Count >= 4)
            {
                grid.ColumnDefinitions[3].Width = new GridLength(0);
                foreach (UIElement child in grid.Children)
                {
                    var col = Grid.GetColumn(child);
                    if (col == 3) child.Visibility = Visibility.Collapsed;
                }
            }
            // Every selected item becomes Transparent. All Clear flags are set, so stored colour,
            // gradient, image, fit-mode and blur values are dropped together with the type change.
            SyncBackgroundToAllSelected(new ImageOverrideSettings
            {
                BackgroundType = "Transparent",
                ClearBackgroundColor = true,
                ClearGradientColors = true,
                ClearGradientAngle = true,
                ClearBackgroundImage = true,
                ClearImageFitMode = true,
                ClearBackgroundBlurPercent = true
            });
        }

        private void rbTransparent_Unchecked(object sender, RoutedEventArgs e)
        {
            // Leaving Transparent shows the fourth column again through RestoreBlurUI, then
            // re-enables all three option panels at full opacity.
            RestoreBlurUI();
            if (pnlSolidColor != null) { pnlSolidColor.IsEnabled = true; pnlSolidColor.Opacity = 1.0; }
            if (pnlGradient != null) { pnlGradient.IsEnabled = true; pnlGradient.Opacity = 1.0; }
            if (pnlImageBackground != null) { pnlImageBackground.IsEnabled = true; pnlImageBackground.Opacity = 1.0; }
        }

        private void rbSolidColor_Changed(object sender, RoutedEventArgs e)
        {
            // Same initialization guard as the Transparent handler. The three panel fields are
            // used without further null checks below.
            if (pnlSolidColor == null) return;
            // The three radio states are read together, so the handler gives the same result
            // whichever button raised it.
            bool isSolid = rbSolidColor.IsChecked == true;
            bool isGradient = rbGradient.IsChecked == true;
            bool isImage = rbImage.IsChecked == true;

            // Each option panel is enabled only while its own mode is checked. The others are
            // dimmed to 0.5 opacity.
            pnlSolidColor.IsEnabled = isSolid;
            pnlSolidColor.Opacity = isSolid ? 1.0 : 0.5;
            pnlGradient.IsEnabled = isGradient;
            pnlGradient.Opacity = isGradient ? 1.0 : 0.5;
            pnlImageBackground.IsEnabled = isImage;
            pnlImageBackground.Opacity = isImage ? 1.0 : 0.5;

            // Restore transparentModeGrid to 3 columns (hide 4th strip column)
            var grid = pnlSolidColor.Parent as Grid;
            // Hides the fourth grid column and its children again, the same way the Transparent
            // handler does.
            if (grid?.ColumnDefinitions.Count >= 4)
            {
                grid.ColumnDefinitions[3].Width = new GridLength(0);
                foreach (UIElement child in grid.Children)
                {
                    var col = Grid.GetColumn(child);
                    if (col == 3) child.Visibility = Visibility.Collapsed;
                }
            }

            // Only the active mode's values are sent, with Clear flags for the other modes. For
            // example, choosing Gradient sends start, end and angle and clears any solid colour or
            // image stored on selected items.
            if (isSolid)
            {
                SyncBackgroundToAllSelected(new ImageOverrideSettings
                {
                    BackgroundType = "SolidColor",
                    BackgroundColor = _backgroundColor,
                    ClearGradientColors = true,
                    ClearGradientAngle = true,
                    ClearBackgroundImage = true,
                    ClearImageFitMode = true,
                    ClearBackgroundBlurPercent = true
                });
            }
            if (isGradient)
            {
                SyncBackgroundToAllSelected(new ImageOverrideSettings
                {
                    BackgroundType = "Gradient",
                    ClearBackgroundColor = true,
                    GradientStartColor = GetGradientStartColor(),
                    GradientEndColor = GetGradientEndColor(),
                    GradientAngle = GetGradientAngle(),
                    ClearBackgroundImage = true,
                    ClearImageFitMode = true,
                    ClearBackgroundBlurPercent = true
                });
            }
            // Image mode is synced only once a background image path exists. Checking Image with
            // no file chosen sends nothing, and the items keep their previous background.
            if (isImage && !string.IsNullOrEmpty(_backgroundImagePath))
            {
                SyncBackgroundToAllSelected(new ImageOverrideSettings
                {
                    BackgroundType = "Image",
                    ClearBackgroundColor = true,
                    ClearGradientColors = true,
                    ClearGradientAngle = true,
                    BackgroundImagePath = _backgroundImagePath,
                    ImageFitMode = GetSelectedImageFitMode().ToString(),
                    BackgroundBlurPercent = (int)(sliderBackgroundBlur?.Value ?? 0)
                });
            }
        }

        // --- Solid Color popup ---

        private readonly List<string> _recentColors = new();
        /// <summary>
        /// Recent colours kept as "#RRGGBB" strings, newest first. Solid and gradient picks use
        /// separate lists so one does not push the other's swatches out.
        /// </summary>
        private readonly List<string> _recentGradientColors = new();
        /// <summary>
        /// Cap for each recent-colour list. Older entries beyond it are dropped when a new colour
        /// is added.
        /// </summary>
        private const int MaxRecentColors = 8;

        private void btnSolidColorPicker_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles the popup. The hex field and swatches are refreshed only when it
            // opens.
            popupSolidColor.IsOpen = !popupSolidColor.IsOpen;
            if (popupSolidColor.IsOpen)
            {
                // Sync hex field with current color
                var c = _backgroundColor;
                // The hex field shows the current colour without alpha. For example, a colour with
                // R=30, G=144, B=255 is shown as "#1E90FF".
                txtHexColor.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                RenderRecentSwatches(false);
            }
        }

        private void btnCloseSolidColorPopup_Click(object sender, RoutedEventArgs e)
        {
            popupSolidColor.IsOpen = false;
        }

        private void PresetColor_Click(object sender, RoutedEventArgs e)
        {
            // Preset buttons carry their colour string in Tag. While a gradient endpoint is being
            // picked, the colour goes to that endpoint instead of the solid background.
            if (sender is Button btn && btn.Tag is string hex)
            {
                if (_isPickingGradientStart || _isPickingGradientEnd)
                    ApplyGradientPickerColor(hex);
                else
                    ApplySolidColor(hex);
            }
        }

        private void btnHexApply_Click(object sender, RoutedEventArgs e)
        {
            ApplyCurrentHexColor();
        }

        private void txtHexColor_KeyDown(object sender, KeyEventArgs e)
        {
            // Return applies the typed value, the same as the Apply button.
            if (e.Key == Key.Return)
                ApplyCurrentHexColor();
        }

        private void ApplyCurrentHexColor()
        {
            // Surrounding whitespace is trimmed before parsing. The result goes to the gradient
            // endpoint or the solid colour, depending on which picker is active.
            var text = txtHexColor.Text.Trim();
            if (_isPickingGradientStart || _isPickingGradientEnd)
                ApplyGradientPickerColor(text);
            else
                ApplySolidColor(text);
        }

        private void ApplySolidColor(string hex)
        {
            try
            {
                // The string is parsed first, so invalid input throws before any state changes.
                // The catch below then leaves the colour, list and popup as they were.
                // ColorConverter accepts named colours and "#RGB", "#RRGGBB" and "#AARRGGBB"
                // forms.
                var c = (Color)ColorConverter.ConvertFromString(hex);
                _backgroundColor = c;
                // A solid colour replaces any chosen background image, so the image path and its
                // label are cleared.
                _backgroundImagePath = null;
                tbSelectedImagePath.Text = "";
                UpdateBackgroundPreview();

                // The new colour is pushed to selected items as SolidColor. Gradient, image,
                // fit-mode and blur values are cleared.
                SyncBackgroundToAllSelected(new ImageOverrideSettings
                {
                    BackgroundType = "SolidColor",
                    BackgroundColor = c,
                    // Clear gradient and image when applying solid
                    ClearGradientColors = true,
                    ClearGradientAngle = true,
                    ClearBackgroundImage = true,
                    ClearImageFitMode = true,
                    ClearBackgroundBlurPercent = true
                });

                // Track recent colors
                var normalized = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                // Removing the entry before inserting it at the front moves a repeated colour to
                // the top instead of listing it twice. The string drops alpha, so "#801E90FF" and
                // "#1E90FF" count as the same colour.
                _recentColors.Remove(normalized);
                _recentColors.Insert(0, normalized);
                // With eight entries already stored, adding a ninth makes RemoveRange(8, 1) drop
                // the oldest one.
                if (_recentColors.Count > MaxRecentColors)
                    _recentColors.RemoveRange(MaxRecentColors, _recentColors.Count - MaxRecentColors);
                // Redraws the solid-colour swatch strip, the default for RenderRecentSwatches.
                RenderRecentSwatches();

                // Re-process in real-time if we have a result
                if (!string.IsNullOrEmpty(_currentOutputPath))
                    _ = RealTimeBgUpdate();

                // Apply to all selected results simultaneously
                _ = ApplyBackgroundToAllSelectedAsync(
                BackgroundCompositor.BackgroundType.SolidColor);

                // Reached only when parsing succeeded, so a bad hex value leaves the popup open
                // for correction.
                popupSolidColor.IsOpen = false;

            }
            catch { /* invalid hex color, ignore */ }

        }

        // --- Quick preset → apply + close ---

        private void QuickPreset_Click(object sender, RoutedEventArgs e)
        {
            // Ignores buttons without a string Tag.
            if (sender is not Button btn || btn.Tag is not string hex) return;

            if (_isPickingGradientStart || _isPickingGradientEnd)
                ApplyGradientPickerColor(hex);
            else
                ApplySolidColor(hex);

            // Close popup for quick-preset single-click
            popupSolidColor.IsOpen = false;
        }

        // --- Recent color swatches ---

        private void RenderRecentSwatches(bool gradient = false)
        {
            // The flag picks both the target panel and the matching list. A missing panel makes
            // the call a no-op.
            var panel = gradient ? pnlRecentColorsGradient : pnlRecentColors;
            if (panel == null) return;
            // The strip is rebuilt from scratch on every call, so the swatches always match the
            // list order.
            panel.Children.Clear();

            // Use separate lists for solid vs gradient recent colors
            var activeList = gradient ? _recentGradientColors : _recentColors;

            // An empty list leaves the panel empty after the clear above.
            if (activeList.Count == 0)
            {
                return;
            }

            foreach (var hex in activeList)
            {
                // Each swatch is a 22×22 border painted with the stored colour string. The colour
                // is also shown as its tooltip.
                var swatch = new Border
                {
                    Width = 22, Height = 22,
                    Margin = new Thickness(1, 0, 1, 0),
                    Background = new BrushConverter().ConvertFromString(hex) as Brush,
                    Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                    ToolTip = hex
                };
                IMService.Current.RegisterTooltip(swatch);
                // The click reads the colour back from Tag rather than the loop variable. Tag is
                // set just below, before any click can occur.
                swatch.MouseLeftButtonDown += (s, _) =>
                {
                    var h = ((string)((Border)s).Tag);
                    // A swatch click follows the same gradient-or-solid routing as the preset
                    // buttons. ApplySolidColor redraws this panel, which replaces the clicked
                    // swatch.
                    if (_isPickingGradientStart || _isPickingGradientEnd)
                        ApplyGradientPickerColor(h);
                    else
                        ApplySolidColor(h);
                };
                swatch.Tag = hex;
                // The hover highlight is a blue border. Leaving restores the same translucent
                // white border the swatch was created with.
                swatch.MouseEnter += (s, _) => ((Border)s).BorderBrush = new SolidColorBrush(Color.FromRgb(91, 156, 246));
                swatch.MouseLeave += (s, _) => ((Border)s).BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
                panel.Children.Add(swatch);
            }
        }

        // --- Background image ---

        private void btnSelectBackgroundImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Background Image",
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All Files|*.*"
            };
            // Cancelling the dialog leaves the current background untouched.
            if (dlg.ShowDialog() == true)
            {
                // The chosen path is stored and shown in the label, and Image mode is checked.
                _backgroundImagePath = dlg.FileName;
                tbSelectedImagePath.Text = dlg.FileName;
                rbImage.IsChecked = true;

                // The fit mode and blur percent from the sidebar are sent with the path. A missing
                // blur slider counts as 0%.
                var fitMode = GetSelectedImageFitMode();
                SyncBackgroundToAllSelected(new ImageOverrideSettings
                {
                    BackgroundType = "Image",
                    ClearBackgroundColor = true,
                    ClearGradientColors = true,
                    ClearGradientAngle = true,
                    BackgroundImagePath = _backgroundImagePath,
                    ImageFitMode = fitMode.ToString(),
                    BackgroundBlurPercent = (int)(sliderBackgroundBlur?.Value ?? 0)
                });

                // Real-time update if result exists
                if (!string.IsNullOrEmpty(_currentOutputPath))
                    _ = RealTimeBgUpdate();

                _ = ApplyBackgroundToAllSelectedAsync(
                    BackgroundCompositor.BackgroundType.Image);
            }
        }

        /// <summary>Returns the useGpu flag from current settings.</summary>
        private bool GetUseGpuFlag()
        {
            // Settings are loaded on every call, so a GPU toggle saved elsewhere is picked up by
            // the next run.
            var settings = UserSettings.LoadSettings();
            return settings.EnableGPUAcceleration;
        }

        private void btnClearBackgroundImage_Click(object sender, RoutedEventArgs e)
        {
            // Only the image-related override fields are cleared and the type is set to
            // Transparent. Colour and gradient values already stored are left, and the radio
            // buttons are not changed here.
            _backgroundImagePath = null;
            tbSelectedImagePath.Text = "";
            SyncBackgroundToAllSelected(new ImageOverrideSettings
            {
                BackgroundType = "Transparent",
                ClearBackgroundImage = true,
                ClearImageFitMode = true,
                ClearBackgroundBlurPercent = true
            });
        }

        // --- Effects controls ---

        private void btnSmartCrop_Changed(object sender, RoutedEventArgs e)
        {
            // Guard for the initialization case. The other crop controls are used unguarded after
            // it.
            if (sliderCropPadding == null) return;
            // The padding slider and crop preview are usable only while smart crop is checked.
            bool cropOn = chkSmartCrop.IsChecked == true;
            sliderCropPadding.IsEnabled = cropOn;
            sliderCropPadding.Opacity = cropOn ? 1.0 : 0.5;
            pnlCropPreview.IsEnabled = cropOn;
            pnlCropPreview.Opacity = cropOn ? 1.0 : 0.5;
        }

        private void sliderCropPadding_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbCropPaddingLabel != null)
                tbCropPaddingLabel.Text = $"{(int)sliderCropPadding.Value}px";
        }

        private void btnSaveCurrentItemEdits_Click(object sender, RoutedEventArgs e)
        {
            // Saves only when the list's selection is an ImageFileItem. With nothing selected, the
            // click does nothing.
            if (lvImageFiles.SelectedItem is ImageFileItem item)
            {
                SaveCurrentOverridesToSelectedItem(item);
            }
        }

        private void SaveCurrentOverridesToSelectedItem(ImageFileItem item)
        {
            // An item without overrides gets a fresh settings object, which is then filled
            // entirely from the sidebar.
            if (item.OverrideSettings == null)
            {
                item.OverrideSettings = new ImageOverrideSettings();
            }

            var overrides = item.OverrideSettings;
            overrides.AutoEnhance = chkAutoEnhance.IsChecked == true;
            overrides.SmartCrop = chkSmartCrop.IsChecked == true;

            // Each value falls back to a fixed default when its slider is missing: padding 10,
            // shadow blur 12, shadow opacity 40%, outline thickness 4, outline opacity 100%,
            // reflection opacity 40%, and 0 for the colour and edge sliders.
            // ProcessRemoveBackground uses the same defaults.
            int paddingVal = 10;
            if (sliderCropPadding != null)
                paddingVal = (int)sliderCropPadding.Value;
            overrides.CropPadding = paddingVal;

            overrides.AddShadow = chkAddShadow.IsChecked == true;

            float shadowBlurVal = 12f;
            if (sliderShadowBlur != null)
                shadowBlurVal = (float)sliderShadowBlur.Value;
            overrides.ShadowBlur = shadowBlurVal;

            // Opacity sliders run in percent and are stored as fractions. A slider at 40 is stored
            // as 0.4.
            float shadowOpacityVal = 40f / 100f;
            if (sliderShadowOpacity != null)
                shadowOpacityVal = (float)(sliderShadowOpacity.Value / 100.0);
            overrides.ShadowOpacity = shadowOpacityVal;

            overrides.AddOutline = chkAddOutline.IsChecked == true;

            int thicknessVal = 4;
            if (sliderOutlineThickness != null)
                thicknessVal = (int)sliderOutlineThickness.Value;
            overrides.OutlineThickness = thicknessVal;

            float outlineOpacityVal = 100f / 100f;
            if (sliderOutlineOpacity != null)
                outlineOpacityVal = (float)(sliderOutlineOpacity.Value / 100.0);
            overrides.OutlineOpacity = outlineOpacityVal;

            overrides.AddReflection = chkAddReflection.IsChecked == true;

            float reflectionOpacityVal = 40f / 100f;
            if (sliderReflectionOpacity != null)
                reflectionOpacityVal = (float)(sliderReflectionOpacity.Value / 100.0);
            overrides.ReflectionOpacity = reflectionOpacityVal;

            float brightVal = 0f;
            if (sliderBrightness != null)
                brightVal = (float)sliderBrightness.Value;
            overrides.Brightness = brightVal;

            float contrastVal = 0f;
            if (sliderContrast != null)
                contrastVal = (float)sliderContrast.Value;
            overrides.Contrast = contrastVal;

            float satVal = 0f;
            if (sliderSaturation != null)
                satVal = (float)sliderSaturation.Value;
            overrides.Saturation = satVal;

            int featherVal = 0;
            if (sliderEdgeFeather != null)
                featherVal = (int)sliderEdgeFeather.Value;
            overrides.FeatherRadius = featherVal;

            int smoothVal = 0;
            if (sliderEdgeSmooth != null)
                smoothVal = (int)sliderEdgeSmooth.Value;
            overrides.SmoothAmount = smoothVal;

            // Only the active mode's fields are written. Values from a previously saved mode stay
            // in the object, and BackgroundType decides which ones count.
            if (rbSolidColor.IsChecked == true)
            {
                overrides.BackgroundType = "SolidColor";
                overrides.BackgroundColor = _backgroundColor;
            }
            else if (rbGradient.IsChecked == true)
            {
                overrides.BackgroundType = "Gradient";
                overrides.GradientStartColor = GetGradientStartColor();
                overrides.GradientEndColor = GetGradientEndColor();
                overrides.GradientAngle = GetGradientAngle();
            }
            else if (rbImage.IsChecked == true && !string.IsNullOrEmpty(_backgroundImagePath))
            {
                overrides.BackgroundType = "Image";
                overrides.BackgroundImagePath = _backgroundImagePath;
                overrides.ImageFitMode = GetSelectedImageFitMode().ToString();
                overrides.BackgroundBlurPercent = (int)(sliderBackgroundBlur?.Value ?? 0);
            }
            else
            {
                overrides.BackgroundType = "Transparent";
            }

            ShowToast(T("Settings saved for") + " " + item.FileName);
            HideEditingBadge();
            // Refreshes the list rows so they show the changed item.
            lvImageFiles.Items.Refresh();
        }

        private void sliderCornerRadius_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbCornerRadiusLabel != null)
                tbCornerRadiusLabel.Text = $"{(int)sliderCornerRadius.Value}px";
        }

        private void btnAddShadow_Changed(object sender, RoutedEventArgs e)
        {
            // Only the blur slider is checked for null. Its presence is taken to mean the other
            // shadow controls exist too.
            if (sliderShadowBlur == null) return;
            // Shadow blur, opacity and the preview follow the checkbox, dimmed to 0.5 when it is
            // off.
            bool shadowOn = chkAddShadow.IsChecked == true;
            sliderShadowBlur.IsEnabled = shadowOn;
            sliderShadowOpacity.IsEnabled = shadowOn;
            sliderShadowBlur.Opacity = shadowOn ? 1.0 : 0.5;
            sliderShadowOpacity.Opacity = shadowOn ? 1.0 : 0.5;
            pnlShadowPreview.IsEnabled = shadowOn;
            pnlShadowPreview.Opacity = shadowOn ? 1.0 : 0.5;
        }

        private void sliderShadowBlur_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbShadowBlurLabel != null)
                tbShadowBlurLabel.Text = $"{(int)sliderShadowBlur.Value}px";
        }

        private void sliderShadowOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbShadowOpacityLabel != null)
                tbShadowOpacityLabel.Text = $"{(int)sliderShadowOpacity.Value}%";
        }

        private void btnAddOutline_Changed(object sender, RoutedEventArgs e)
        {
            // Same pattern for the outline: thickness, opacity and colour preview are enabled only
            // while the outline is on.
            if (sliderOutlineThickness == null) return;
            bool outlineOn = chkAddOutline.IsChecked == true;
            sliderOutlineThickness.IsEnabled = outlineOn;
            sliderOutlineOpacity.IsEnabled = outlineOn;
            sliderOutlineThickness.Opacity = outlineOn ? 1.0 : 0.5;
            sliderOutlineOpacity.Opacity = outlineOn ? 1.0 : 0.5;
            pnlOutlineColorPreview.IsEnabled = outlineOn;
            pnlOutlineColorPreview.Opacity = outlineOn ? 1.0 : 0.5;
        }

        private void sliderOutlineThickness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbOutlineThicknessLabel != null)
                tbOutlineThicknessLabel.Text = $"{(int)sliderOutlineThickness.Value}px";
        }

        private void sliderOutlineOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbOutlineOpacityLabel != null)
                tbOutlineOpacityLabel.Text = $"{(int)sliderOutlineOpacity.Value}%";
        }

        private void btnAddReflection_Changed(object sender, RoutedEventArgs e)
        {
            // The reflection opacity slider and preview follow the reflection checkbox.
            if (sliderReflectionOpacity == null) return;
            bool reflOn = chkAddReflection.IsChecked == true;
            sliderReflectionOpacity.IsEnabled = reflOn;
            sliderReflectionOpacity.Opacity = reflOn ? 1.0 : 0.5;
            pnlReflectionPreview.IsEnabled = reflOn;
            pnlReflectionPreview.Opacity = reflOn ? 1.0 : 0.5;
        }

        private void sliderReflectionOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbReflectionOpacityLabel != null)
                tbReflectionOpacityLabel.Text = $"{(int)sliderReflectionOpacity.Value}%";
        }

        private void sliderEdgeFeather_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbEdgeFeatherLabel != null)
                tbEdgeFeatherLabel.Text = $"{(int)sliderEdgeFeather.Value}px";
        }

        private void sliderEdgeSmooth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (tbEdgeSmoothLabel != null)
                tbEdgeSmoothLabel.Text = $"{(int)sliderEdgeSmooth.Value}px";
        }

        private void sliderBackgroundBlur_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Records this slider in LastSlider before the label and sync updates.
            LastSlider = sliderBackgroundBlur;
            if (tbBackgroundBlurLabel != null)
                tbBackgroundBlurLabel.Text = $"{(int)sliderBackgroundBlur.Value}%";
            // Sends an override that carries only the blur percent, with no type and no Clear
            // flags. It goes out on every value change, including drags.
            SyncBackgroundToAllSelected(new ImageOverrideSettings
            {
                BackgroundBlurPercent = (int)sliderBackgroundBlur.Value
            });
        }

        // Restore the 4-column blur UI
        private void RestoreBlurUI()
        {
            // Needs both the strip and the image panel. The grid found is the image panel's
            // parent, the same grid the Transparent and mode handlers shrink.
            if (pnlBlurOnlyColStrip == null || pnlImageBackground == null) return;
            var grid = pnlImageBackground.Parent as Grid;
            if (grid?.ColumnDefinitions.Count >= 4)
            {
                pnlBlurOnlyColStrip.Visibility = Visibility.Visible;
                // The fourth column gets a star width again, and every child in it is made
                // visible. This undoes the zero-width, collapsed state.
                grid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
                foreach (UIElement child in grid.Children)
                {
                    var col = Grid.GetColumn(child);
                    if (col == 3) child.Visibility = Visibility.Visible;
                }
                // NaN restores automatic width on the image panel.
                pnlImageBackground.Width = double.NaN; // reset width
            }
        }

        // --- File List / Carousel ---

        private void ImagesCarousel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // `_suppressCarouselNavigation` lets code change the selection without this handler
            // reloading the preview.
            if (_suppressCarouselNavigation) return;
            // Only finished items load. Selecting a pending or failed item leaves the current
            // input, output and preview as they are.
            if (lvImageFiles.SelectedItem is ImageFileItem selectedItem && selectedItem.Status == "Done")
            {
                _currentInputPath = selectedItem.FilePath;
                _currentOutputPath = selectedItem.OutputPath;

                // The raw transparent copy from the `_raw` folder is preferred when it exists, so
                // the preview starts from the subject without the baked-in background. The
                // composited output is the fallback.
                var previewPath = !string.IsNullOrEmpty(selectedItem.RawTransparentPath) && System.IO.File.Exists(selectedItem.RawTransparentPath)
                    ? selectedItem.RawTransparentPath
                    : selectedItem.OutputPath;

                if (!string.IsNullOrEmpty(previewPath) && System.IO.File.Exists(previewPath))
                {
                    // The sidebar is loaded with the item's overrides before its preview is drawn.
                    LoadOverridesIntoSidebar(selectedItem);
                    LoadResultPreview(previewPath, showTransition: false);
                }
            }
        }

        private void btnRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag holds the ImageFileItem it belongs to.
            if (sender is Button btn && btn.Tag is ImageFileItem item)
            {
                if (_imageFiles.Contains(item))
                    _imageFiles.Remove(item);

                // Removing the last item resets the tab to the empty drop-zone state: paths,
                // runtime state, previews and the cached input bitmap.
                if (_imageFiles.Count == 0)
                {
                    _currentInputPath = null;
                    _currentOutputPath = null;
                    CheckBatchCompletion();
                    ResetProcessingRuntimeState();
                    ShowMediaControls(false);
                    UpdateEditActionsVisibility();
                    previewOverlayBg.Visibility = Visibility.Collapsed;
                    pnlQueueFiles.Visibility = Visibility.Collapsed;
                    ImagePreviewBorderBg.Visibility = Visibility.Collapsed;
                    wpfPreviewInputBg.Source = null;
                    wpfPreviewOutputBg.Source = null;
                    dropZoneBg.Visibility = Visibility.Visible;
                    _cachedInputBitmap = null;
                    _cachedInputPath = null;
                }
                else
                {
                    // If the removal left nothing selected, the first remaining item is selected.
                    // This goes through the carousel handler, which loads it only if it is
                    // finished.
                    if (lvImageFiles.SelectedItem == null)
                    {
                        lvImageFiles.SelectedIndex = 0;
                    }
                }
            }
        }

        private void BtnClearFiles_Click(object sender, RoutedEventArgs e)
        {
            // Clears the queue and the current input and output, then updates batch and runtime
            // state before the UI goes back to the drop zone.
            _imageFiles.Clear();
            _currentInputPath = null;
            _currentOutputPath = null;
            CheckBatchCompletion();
            ResetProcessingRuntimeState();

            ShowMediaControls(false);
            previewOverlayBg.Visibility = Visibility.Collapsed;
            pnlQueueFiles.Visibility = Visibility.Collapsed;
            ImagePreviewBorderBg.Visibility = Visibility.Collapsed;
            wpfPreviewInputBg.Source = null;
            wpfPreviewOutputBg.Source = null;
            dropZoneBg.Visibility = Visibility.Visible;
            UpdateEditActionsVisibility();

            // The cached bitmap is released so a later load of the same path decodes the file
            // again.
            _cachedInputBitmap = null;
            _cachedInputPath = null;
        }

        // --- Main background removal processing ---

        private async void ProcessRemoveBackground(Selmelia.Utilities.OnnxBackgroundRemover.Model model)
        {
            // Starting the timer marks the tab as busy. The drop handler refuses new files until
            // StopProcessingTimer runs at the end.
            StartProcessingTimer();

            // `total` is fixed here and used for every progress and summary calculation, even
            // though the loop reads `_imageFiles.Count` on each pass.
            int total = _imageFiles.Count;
            int batchSuccess = 0;
            int batchFailed = 0;

            _batchTotal = total;
            _batchCompleted = 0;
            _batchFailed = 0;
            _batchProgressPrefix = null;

            // Batch output directory: compute once, never recompute in the loop
            var baseOutDir = GetBatchOutputDirectory();
            _batchOutputDirectory = baseOutDir;
            string rawDir = System.IO.Path.Combine(baseOutDir, "_raw");
            Directory.CreateDirectory(rawDir);

            var edgeSettings = GetEdgeSettingsFromUI();
            var settings = UserSettings.LoadSettings();
            bool useGpu = settings.EnableGPUAcceleration;

            // Every sidebar value is captured once before the loop, so moving a slider during the
            // awaits below does not change items already queued. The null fallbacks match the
            // defaults in SaveCurrentOverridesToSelectedItem.
            bool autoEnhance = chkAutoEnhance?.IsChecked == true;
            bool smartCrop = chkSmartCrop?.IsChecked == true;
            int cropPadding = (int)(sliderCropPadding?.Value ?? 10);
            bool addShadow = chkAddShadow?.IsChecked == true;
            float shadowBlur = (float)(sliderShadowBlur?.Value ?? 12.0);
            float shadowOpacity = (float)((sliderShadowOpacity?.Value ?? 40.0) / 100.0);
            // The shadow offset is fixed at 8 pixels right and down. No control sets it.
            float shadowOffsetX = 8f;
            float shadowOffsetY = 8f;
            bool addOutline = chkAddOutline?.IsChecked == true;
            int thickness = (int)(sliderOutlineThickness?.Value ?? 4.0);
            float outlineOpacity = (float)((sliderOutlineOpacity?.Value ?? 100.0) / 100.0);
            var globalOutlineColor = _outlineColor;
            bool addReflection = chkAddReflection?.IsChecked == true;
            float reflectionOpacity = (float)((sliderReflectionOpacity?.Value ?? 40.0) / 100.0);
            float brightness = (float)(sliderBrightness?.Value ?? 0.0);
            float contrast = (float)(sliderContrast?.Value ?? 0.0);
            float saturation = (float)(sliderSaturation?.Value ?? 0.0);
            int feather = (int)(sliderEdgeFeather?.Value ?? 0.0);
            int smooth = (int)(sliderEdgeSmooth?.Value ?? 0.0);
            bool useSolidColor = rbSolidColor?.IsChecked == true;
            bool useGradient = rbGradient?.IsChecked == true;
            // Image background applies only when a path has been chosen. Otherwise, with Image
            // checked, no background is composited.
            bool useImage = rbImage?.IsChecked == true && !string.IsNullOrEmpty(_backgroundImagePath);
            var batchBgColor = _backgroundColor;
            var batchBgImagePath = _backgroundImagePath;
            var batchFitMode = GetSelectedImageFitMode();
            int batchBlurPercent = (int)(sliderBackgroundBlur?.Value ?? 0);
            var batchGradientSettings = new BackgroundCompositor.GradientSettings
            {
                StartColor = _gradientStartColor,
                EndColor = _gradientEndColor,
                Angle = _gradientAngle
            };
            // Captured lazily on the first animated item and reused for every later one in the
            // same run.
            CompositionSettings? frameProcessingSettings = null;

            for (int i = 0; i < _imageFiles.Count; i++)
            {
                // Cancellation is checked at the start of each item. Items after the break keep
                // whatever status they had.
                if (_cancellationTokenSource.Token.IsCancellationRequested) break;
                var item = _imageFiles[i];
                item.Status = "Processing";

                // Progress at the start of an item counts only finished items. With i=2 and
                // total=5 it shows 40%.
                int progress = (int)(i / (double)total * 100);
                UpdateBatchProgressPrefix(i + 1, total, batchFailed);
                UpdateProcessingProgress(progress, _batchProgressPrefix);

                bool isVideo = AnimatedMediaInfo.IsVideoExtension(item.FilePath);
                bool isAnimatedGif = AnimatedMediaInfo.IsGifExtension(item.FilePath) && GifFrameProcessor.IsAnimatedGif(item.FilePath);

                // Videos and animated GIFs go through AnimatedMediaProcessor as whole files, then
                // skip the still-image pipeline with continue.
                if (isVideo || isAnimatedGif)
                {
                    // Animated media path: load frames and process each
                    try
                    {
                        frameProcessingSettings ??= CaptureFrameProcessingSettings();
                        // The output name comes from the saved pattern with a 1-based index. The
                        // result keeps the source extension and sits in the source's relative
                        // subfolder under the batch folder.
                        string itemOutputName = FileNameFormatter.Format(settings.OutputFilePattern, item.FilePath, i + 1);
                        string ext = Path.GetExtension(item.FilePath);
                        var subDir = GetRelativeSubdirectory(item);
                        var outputDir = string.IsNullOrEmpty(subDir) ? baseOutDir : Path.Combine(baseOutDir, subDir);
                        Directory.CreateDirectory(outputDir);
                        string itemOutputPath = Path.Combine(outputDir, itemOutputName + ext);

                        var frameSettings = frameProcessingSettings;

                        // A video with a transparent background is written as a GIF. An output
                        // named "clip_out.mp4" becomes "clip_out.gif".
                        if (isVideo && frameSettings.BackgroundType == BackgroundCompositor.BackgroundType.Transparent)
                        {
                            itemOutputPath = Path.ChangeExtension(itemOutputPath, ".gif");
                        }

                        // The processor is disposed when the try block ends, so each animated item
                        // gets and releases its own instance.
                        using var animProcessor = new AnimatedMediaProcessor(_processor);
                        var mediaInfo = await animProcessor.LoadMediaAsync(item.FilePath, _cancellationTokenSource.Token);

                        // Media must load and have more than one frame. Otherwise the item is
                        // marked Failed without an exception.
                        if (mediaInfo != null && mediaInfo.FrameCount > 1)
                        {
                            long lastBatchProgressTick = 0;
                            // The Progress object is created on the UI thread, so its callback
                            // runs there. Reports arriving within 100 ms of the last accepted one
                            // are dropped while FrameIndex is below TotalFrames.
                            var frameProgress = new Progress<AnimatedMediaProcessor.FrameProgressInfo>(info =>
                            {
                                var now = Environment.TickCount64;
                                if (info.FrameIndex < info.TotalFrames && now - lastBatchProgressTick < 100)
                                {
                                    return;
                                }

                                lastBatchProgressTick = now;
                                int itemProgress = info.TotalFrames == 0
                                    ? 0
                                    : (int)((info.FrameIndex + 1) / (double)info.TotalFrames * 100);
                                // Frame progress is folded into the batch figure. With i=1,
                                // total=4 and frame index 49 of 100, itemProgress is 50 and
                                // overall is (1+0.5)/4×100 = 37.
                                int overallProgress = (int)((i + itemProgress / 100.0) / total * 100);
                                UpdateBatchProgressPrefix(i + 1, total, batchFailed);
                                UpdateProcessingProgress(overallProgress, _batchProgressPrefix);
                            });

                            await animProcessor.ProcessAllFramesAsync(
                                mediaInfo,
                                frameSettings,
                                itemOutputPath,
                                frameProgress,
                                _cancellationTokenSource.Token);

                            // On success the item's display name becomes the output file name. An
                            // empty override object is attached, with no background type recorded
                            // for animated items.
                            item.Status = "Done";
                            item.OutputPath = itemOutputPath;
                            item.FileName = System.IO.Path.GetFileName(itemOutputPath);

                            if (item.OverrideSettings == null) item.OverrideSettings = new ImageOverrideSettings();
                            batchSuccess++;
                            _batchCompleted = batchSuccess;
                        }
                        else
                        {
                            item.Status = "Failed";
                            batchFailed++;
                            _batchFailed = batchFailed;
                        }
                    }
                    catch (Exception)
                    {
                        item.Status = "Failed";
                        batchFailed++;
                        _batchFailed = batchFailed;
                    }
                    continue;
                }

                // A still image's output name uses the same pattern and index. The result is
                // always written as PNG.
                string baseOutputName = FileNameFormatter.Format(settings.OutputFilePattern, item.FilePath, i + 1);
                var batchSubDir = GetRelativeSubdirectory(item);
                var batchOutputDir = string.IsNullOrEmpty(batchSubDir) ? baseOutDir : Path.Combine(baseOutDir, batchSubDir);
                try
                {
                    // If its output subfolder cannot be created, the item fails and the loop moves
                    // on.
                    Directory.CreateDirectory(batchOutputDir);
                }
                catch (Exception)
                {
                    item.Status = "Failed";
                    batchFailed++;
                    _batchFailed = batchFailed;
                    continue;
                }
                string outputPath2 = Path.Combine(batchOutputDir, baseOutputName + ".png");

                // Task.Run unwraps the async call, so awaiting processTask waits for the whole
                // removal. The token also cancels the run if it fires before the task starts.
                var processTask = Task.Run(() =>
                    _processor.ProcessImageAsync(
                        item.FilePath,
                        outputPath2,
                        model,
                        edgeSettings,
                        useGpu,
                        _cancellationTokenSource.Token),
                    _cancellationTokenSource.Token);
                try
                {
                    await processTask;
                }
                catch (Exception)
                {
                    // A thrown exception counts as Cancelled when the token has fired. Cancelled
                    // items are not added to the failure count.
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        item.Status = "Cancelled";
                    }
                    else
                    {
                        item.Status = "Failed";
                        batchFailed++;
                        _batchFailed = batchFailed;
                    }
                    continue;
                }
                // The task has already completed here, so awaiting it again only reads its result.
                var result = await processTask;

                if (result.Success)
                {
                    // Apply fallback model result back to UI so later runs also use it
                    if (result.FallbackModelUsed.HasValue)
                    {
                        var fallbackModel = result.FallbackModelUsed.Value;
                        model = fallbackModel;
                        SetModelComboBox(fallbackModel);
                        var fbSettings = UserSettings.LoadSettings();
                        fbSettings.RemBgModel = fallbackModel.ToString();
                        UserSettings.SaveSettings(fbSettings);
                    }

                    // Free-tier: downscale output before further processing
                    if (_isFreeResolutionLimited)
                    {
                        await DownscaleOutputForFreeTier(result.OutputPath);
                    }

                    // Save preserved raw background-transparent image
                    try
                    {
                        var rawSubDir = GetRelativeSubdirectory(item);
                        var rawOutDir = string.IsNullOrEmpty(rawSubDir) ? rawDir : Path.Combine(rawDir, rawSubDir);
                        Directory.CreateDirectory(rawOutDir);
                        string rawPath = Path.Combine(rawOutDir, Path.GetFileName(result.OutputPath));
                        // The transparent output is copied into `_raw` under the same relative
                        // subfolder and name, overwriting an earlier copy. The carousel and final
                        // preview use this copy. If the copy fails, RawTransparentPath keeps its
                        // earlier value.
                        File.Copy(result.OutputPath, rawPath, true);
                        item.RawTransparentPath = rawPath;
                    }
                    catch (Exception) { /* Non-critical: raw path preservation failed */ }

                    // Apply effects, filters, and background on a background thread
                    try
                    {
                        var itemOverrides = item.OverrideSettings;
                        // When the item has an override object, each of its non-null values wins
                        // over the batch snapshot. Items without overrides use the snapshot
                        // entirely.
                        bool itemAutoEnhance = itemOverrides?.AutoEnhance ?? autoEnhance;
                        bool itemSmartCrop = itemOverrides?.SmartCrop ?? smartCrop;
                        int itemCropPadding = itemOverrides?.CropPadding ?? cropPadding;
                        bool itemAddShadow = itemOverrides?.AddShadow ?? addShadow;
                        float itemShadowBlur = itemOverrides?.ShadowBlur ?? shadowBlur;
                        float itemShadowOpacity = itemOverrides?.ShadowOpacity ?? shadowOpacity;
                        bool itemAddOutline = itemOverrides?.AddOutline ?? addOutline;
                        int itemOutlineThickness = itemOverrides?.OutlineThickness ?? thickness;
                        float itemOutlineOpacity = itemOverrides?.OutlineOpacity ?? outlineOpacity;
                        // Outline smoothing is fixed at 0, and the outline colour comes from the
                        // batch snapshot rather than per-item overrides.
                        int itemOutlineSmoothing = 0;
                        bool itemAddReflection = itemOverrides?.AddReflection ?? addReflection;
                        float itemReflectionOpacity = itemOverrides?.ReflectionOpacity ?? reflectionOpacity;
                        float itemBrightness = itemOverrides?.Brightness ?? brightness;
                        float itemContrast = itemOverrides?.Contrast ?? contrast;
                        float itemSaturation = itemOverrides?.Saturation ?? saturation;
                        int itemFeather = itemOverrides?.FeatherRadius ?? feather;
                        int itemSmooth = itemOverrides?.SmoothAmount ?? smooth;

                        var bitmapOutputPath = result.OutputPath;
                        // OnLoad decodes the file completely and releases it, which is needed
                        // because the same path is overwritten below. Freezing lets the bitmap
                        // created on a pool thread be used from other threads.
                        BitmapSource processed = await Task.Run(() =>
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.UriSource = new Uri(bitmapOutputPath);
                            bitmap.EndInit();
                            bitmap.Freeze();
                            return bitmap;
                        });

                        // The effect steps run in a fixed order: feather, smoothing, levels,
                        // colour adjust, crop, shadow, outline, reflection, then background. Crop
                        // comes before shadow, so the crop bounds are found before the shadow is
                        // added.
                        if (itemFeather > 0)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplyEdgeFeathering(processed, itemFeather));
                            processed = temp;
                        }
                        if (itemSmooth > 0)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplyShadowSmoothing(processed, itemSmooth));
                            processed = temp;
                        }
                        if (itemAutoEnhance)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplyLevelsCorrection(processed));
                            processed = temp;
                        }
                        // Brightness, contrast and saturation are applied in one call, made only
                        // when at least one of them is non-zero.
                        if (itemBrightness != 0f || itemContrast != 0f || itemSaturation != 0f)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplySaturation(processed, itemSaturation, itemBrightness, itemContrast));
                            processed = temp;
                        }
                        if (itemSmartCrop)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplySmartCrop(processed, itemCropPadding));
                            processed = temp;
                        }
                        if (itemAddShadow)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplyDropShadow(processed, itemShadowBlur, itemShadowOpacity, shadowOffsetX, shadowOffsetY));
                            processed = temp;
                        }
                        if (itemAddOutline)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplyOutline(processed, itemOutlineThickness, itemOutlineOpacity, globalOutlineColor, itemOutlineSmoothing));
                            processed = temp;
                        }
                        if (itemAddReflection)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplyReflection(processed, itemReflectionOpacity));
                            processed = temp;
                        }

                        // The background always comes from the batch snapshot, not from the item's
                        // background overrides. It is the last step, after every effect.
                        if (useSolidColor)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplySolidBackground(processed, batchBgColor));
                            processed = temp;
                        }
                        else if (useGradient)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplyGradientBackground(processed, batchGradientSettings));
                            processed = temp;
                        }
                        else if (useImage)
                        {
                            var temp = await Task.Run(() => BackgroundCompositor.ApplyImageBackground(processed, batchBgImagePath, batchFitMode, batchBlurPercent));
                            processed = temp;
                        }

                        // The composited image overwrites the remover's output in place. The
                        // `_raw` copy keeps the uncomposited version.
                        var outputToSave = result.OutputPath;

                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(processed));
                            using var stream = new FileStream(outputToSave, FileMode.Create, FileAccess.Write);
                            encoder.Save(stream);
                        });
                    }
                    catch (Exception) { /* composition pipeline failed for this item */ }

                    item.Status = "Done";
                    item.OutputPath = result.OutputPath;
                    item.FileName = System.IO.Path.GetFileName(result.OutputPath);

                    if (item.OverrideSettings == null) item.OverrideSettings = new ImageOverrideSettings();

                    // Don't overwrite user-set background overrides from sync/independence
                    if (!item.OverrideSettings.HasBackgroundOverride)
                    {
                        if (useSolidColor)
                        {
                            item.OverrideSettings.BackgroundType = "SolidColor";
                            item.OverrideSettings.BackgroundColor = batchBgColor;
                        }
                        else if (useGradient)
                        {
                            item.OverrideSettings.BackgroundType = "Gradient";
                            item.OverrideSettings.GradientStartColor = batchGradientSettings.StartColor;
                            item.OverrideSettings.GradientEndColor = batchGradientSettings.EndColor;
                            item.OverrideSettings.GradientAngle = batchGradientSettings.Angle;
                        }
                        else if (useImage)
                        {
                            item.OverrideSettings.BackgroundType = "Image";
                            item.OverrideSettings.BackgroundImagePath = batchBgImagePath;
                            item.OverrideSettings.ImageFitMode = batchFitMode.ToString();
                            item.OverrideSettings.BackgroundBlurPercent = batchBlurPercent;
                        }
                        else
                        {
                            item.OverrideSettings.BackgroundType = "Transparent";
                        }
                    }
                    batchSuccess++;
                    _batchCompleted = batchSuccess;
                }
                else
                {
                    // The remover reported failure without throwing. Cancelled results are only
                    // labelled, and real failures are counted and reported with the item name and
                    // error message.
                    if (result.IsCancelled)
                    {
                        item.Status = "Cancelled";
                    }
                    else
                    {
                        item.Status = "Failed";
                        batchFailed++;
                        _batchFailed = batchFailed;
                        ErrorReportService.SendErrorReport($"Batch processing: {item.FileName}", result.ErrorMessage);
                    }
                }

                // Periodic GC every 3 images to avoid memory accumulation
                if (i % 3 == 2) GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, false);
            }

            // Stopping the timer clears the busy state before the summary and dialog, so drops
            // work again while the dialog is open.
            StopProcessingTimer();

            // Completion summary
            string summary = $"{T("Complete!")} {batchSuccess}/{total}";
            if (batchFailed > 0) summary += $" ({batchFailed} {T("failed")})";
            UpdateProcessingProgress(100, summary);
            HideProgressAfterDelay();

            // Load a preview output in compare slider so the user can immediately see results
            // Prefer currently selected item, then the first finished item
            if (batchSuccess > 0)
            {
                // The preview shows the selected item if it finished, otherwise the first finished
                // item in the queue.
                var selectedItem = lvImageFiles.SelectedItem as ImageFileItem;
                var previewItem = selectedItem?.Status == "Done"
                    ? selectedItem
                    : _imageFiles.FirstOrDefault(f => f.Status == "Done");
                if (previewItem != null)
                {
                    _currentInputPath = previewItem.FilePath;
                    _currentOutputPath = previewItem.OutputPath;
                    // Uses the same raw-copy-first rule as the carousel handler.
                    var previewPath = !string.IsNullOrEmpty(previewItem.RawTransparentPath) && System.IO.File.Exists(previewItem.RawTransparentPath)
                        ? previewItem.RawTransparentPath
                        : previewItem.OutputPath;
                    if (!string.IsNullOrEmpty(previewPath) && System.IO.File.Exists(previewPath))
                    {
                        LoadOverridesIntoSidebar(previewItem);
                        LoadResultPreview(previewPath, false);
                    }
                }

                // Show Save As... button since we have processed results
                btnSaveAs.Visibility = Visibility.Visible;
                // Once anything succeeded, the save, export, copy, preset and save-all controls
                // are shown and enabled.
                btnSaveAs.IsEnabled = true;
                btnExportMask.Visibility = Visibility.Visible;
                btnExportMask.IsEnabled = true;
                btnCopyClipboard.Visibility = Visibility.Visible;
                btnCopyClipboard.IsEnabled = true;
                cmbOutputPreset.Visibility = Visibility.Visible;
                btnSaveAllImages.Visibility = Visibility.Visible;
                btnSaveAllImages.IsEnabled = true;
            }

            if (batchSuccess > 0)
            {
                string msg = $"{T("Processed")} {batchSuccess} {T("images")}";
                if (batchFailed > 0) msg += $" ({batchFailed} {T("failed")})";
                msg += ". " + T("Open output folder?");
                var dlg = new ThemedConfirmationDialog(T("Batch Complete"), msg, "\uE8B7");
                // The dialog is owned by the hosting window when one exists.
                var batchWindow = Window.GetWindow(this);
                if (batchWindow != null)
                {
                    dlg.Owner = batchWindow;
                }
                // Confirming opens Explorer at the batch folder computed at the start of the run.
                if (dlg.ShowDialog() == true)
                {
                    Process.Start("explorer.exe", baseOutDir);
                }
            }
        }

        #endregion
}
