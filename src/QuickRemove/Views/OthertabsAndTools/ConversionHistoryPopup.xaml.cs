/*
 * Shows a list of past file conversions, and whether it works depends on the license tier read at
 * construction. For a free license the controls are disabled and no history loads. For a paid
 * tier, LoadHistoryAsync runs once the control is loaded: it filters the stored history on a
 * worker thread, shows the first 16 items, then appends batches as the list is scrolled near its
 * bottom. The fields allFilteredItems, visibleItems and loadedItemsCount carry that paging state
 * between calls. Context-menu actions work on the selected row, Save exports the whole history to
 * a text file, and Clear and Close raise CloseRequested for the host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using Selmelia.Views.PopUpDialogs; // Customsavedialog

namespace Selmelia.Views
{
    public partial class ConversionHistoryPopup : UserControl
    {
        // --- Helper for localization ---
        private string T(string key, params object[] args)
        {
            // The translation is used as a composite format string only when args are given, so a
            // translated text with {0} placeholders must match the argument count; with no args,
            // braces pass through untouched.
            string translated = LocalizationManager.Instance.Translate(key);
            if (args != null && args.Length > 0)
                return string.Format(translated, args);
            return translated;
        }

        /// <summary>
        /// Holds the full result of the latest filter pass; visibleItems is filled from it in pages
        /// and loadedItemsCount counts how many have been copied so far.
        /// </summary>
        private List<ConversionHistoryItem> allFilteredItems;
        /// <summary>
        /// Applies only to pages after the first, which LoadHistoryAsync fixes at 16 items.
        /// </summary>
        private const int BatchSize = 50;
        private int loadedItemsCount = 0;
        private ObservableCollection<ConversionHistoryItem> visibleItems;

        /// <summary>
        /// Stays "Free" unless the constructor resolves a valid license.
        /// </summary>
        private string _currentLicenseType = "Free";
        public event EventHandler CloseRequested;

        public ConversionHistoryPopup()
        {
            InitializeComponent();

            // Get license type from main application
            try
            {
                // If the current application is not App, mainApp is null and the next line throws,
                // which the catch turns into the free tier.
                var mainApp = App.Current as App;
                var licenseManager = mainApp.LicenseManager;
                // An invalid license counts as free whatever type it carries.
                _currentLicenseType = licenseManager.CurrentLicense.IsValid ? licenseManager.CurrentLicense.LicenseType : "Free";
            }
            catch (Exception)
            {
                _currentLicenseType = "Free";
            }

            // Handle free license - no history available
            if (GetLicenseLevel() == 0)
            {
                // The Loaded handler is never attached on this path, so no history is ever loaded
                // for free users.
                SetupFreeLicenseUI();
            }
            else
            {
                // Deferring the load to Loaded lets AttachScrollViewerHandlers find the ListView's
                // inner ScrollViewer, which exists only once the visual tree is built.
                this.Loaded += async (s, e) => await LoadHistoryAsync();
            }
            // Clicks outside the list clear the selection; only this constructor subscribes this
            // handler.
            this.MouseDown += ConversionHistoryPopup_MouseDown;
        }

        /// <summary>
        /// Same license check as the parameterless constructor, but it can preselect a filter from
        /// a type name before the first load.
        /// </summary>
        public ConversionHistoryPopup(string conversionType)
        {
            InitializeComponent();

            // Get license type from main application
            try
            {
                var mainApp = App.Current as App;
                var licenseManager = mainApp.LicenseManager;
                _currentLicenseType = licenseManager.CurrentLicense.IsValid ? licenseManager.CurrentLicense.LicenseType : "Free";
            }
            catch (Exception)
            {
                _currentLicenseType = "Free";
            }

            // Handle free license - no history available
            if (GetLicenseLevel() == 0)
            {
                SetupFreeLicenseUI();
                // Returning here skips the Loaded subscription below, matching the free-tier
                // behaviour of the other constructor.
                return;
            }

            // Set up initial filter after loading
            this.Loaded += async (s, e) =>
            {
                if (!string.IsNullOrEmpty(conversionType))
                {
                    // Changing SelectedIndex raises cbFilterType_SelectionChanged, which can start
                    // its own load when the control reports itself loaded.
                    cbFilterType.SelectedIndex = GetIndexForType(conversionType);
                }
                await LoadHistoryAsync();
            };
        }

        // Setup UI for free license users
        private void SetupFreeLicenseUI()
        {
            // Disable all controls except close button
            if (btnSaveHistory != null)
                btnSaveHistory.IsEnabled = false;
            if (btnClearHistory != null)
                btnClearHistory.IsEnabled = false;
            if (cbFilterType != null)
                cbFilterType.IsEnabled = false;
            if (lvHistory != null)
                lvHistory.ItemsSource = new ObservableCollection<ConversionHistoryItem>();

            // Optionally update the message to make it clearer
            if (ConversionHeader != null)
                ConversionHeader.Text += " (" + T("Available with Basic Or Pro license") + ")";
        }

        // Helper method to get license level as number
        private int GetLicenseLevel()
        {
            // Case-insensitive: "pro" or "ENTERPRISE" give 2, "Basic" gives 1, and any other text
            // gives 0. This file only tests whether the level is zero.
            if (_currentLicenseType.Equals("Pro", StringComparison.OrdinalIgnoreCase) ||
                _currentLicenseType.Equals("Enterprise", StringComparison.OrdinalIgnoreCase))
                return 2;
            else if (_currentLicenseType.Equals("Basic", StringComparison.OrdinalIgnoreCase))
                return 1;
            else
                return 0;
        }
        /// <summary>
        /// The returned index must line up with the filters array in LoadHistoryAsync and with the
        /// combo box order. For example, "3D Models" lowers to "3d models", maps to 5, and filters
        /// on "model"; null or unknown text gives 0, the unfiltered entry.
        /// </summary>
        private int GetIndexForType(string conversionType)
        {
            string lower = conversionType?.ToLower() ?? "";
            switch (lower)
            {
                case "image": return 1;
                case "video": return 2;
                case "audio": return 3;
                case "document":
                case "documents": return 4;
                case "model":
                case "3d model":
                case "3d models":
                case "models":
                case "3d": return 5;
                case "ebook":
                case "ebooks": return 6;
                case "subtitle":
                case "captions":
                case "subtitles":
                case "caption": return 7;
                case "fonts":
                case "font": return 8;
                case "archives":
                case "archive": return 9;
                default: return 0;
            }
        }
        /// <summary>
        /// Loads data from the ConversionHistory using an asynchronous call.
        /// Filters items based on the selected conversion type and implements virtualization.
        /// </summary>
        private async Task LoadHistoryAsync()
        {
            try
            {
                // Leaves whatever list is already showing if the named controls are not available.
                if (cbFilterType == null || lvHistory == null)
                    return;

                // Reading and filtering the history runs on the thread pool so a large history
                // does not block the UI thread.
                allFilteredItems = await Task.Run(() =>
                {
                    var history = ConversionHistory.GetAllItems()
                                  ?? new ObservableCollection<ConversionHistoryItem>();

                    int selectedIndex = 0;
                    // The combo box belongs to the UI thread, so its index is read through a
                    // synchronous Dispatcher.Invoke that blocks this worker until the UI thread
                    // answers.
                    Dispatcher.Invoke(() => { selectedIndex = cbFilterType.SelectedIndex; });

                    // Index 0 is null, meaning no filter. An index of -1 (nothing selected) also
                    // fails the range check and returns everything.
                    string[] filters = new string[] { null, "image", "video", "audio", "document", "model", "ebook", "subtitle", "font", "archive" };

                    if (selectedIndex >= 0 && selectedIndex < filters.Length && filters[selectedIndex] != null)
                    {
                        string filterKey = filters[selectedIndex];
                        // Matching is exact after lowercasing, so "Image" matches "image" but
                        // "images" does not, and a null type becomes "" and never matches a
                        // filter.
                        return history
                            .Where(item => (item.ConversionType ?? "").ToLower() == filterKey)
                            .ToList();
                    }

                    return history.ToList();
                });

                // With 100 matching items, 16 show first; scrolling to the bottom adds 50 (66),
                // then the remaining 34 (100).
                loadedItemsCount = Math.Min(16, allFilteredItems.Count);
                visibleItems = new ObservableCollection<ConversionHistoryItem>(allFilteredItems.Take(loadedItemsCount));
                // A new collection replaces the old one, so every reload resets paging back to the
                // first page.
                lvHistory.ItemsSource = visibleItems;
                // Runs after the new ItemsSource is set, on every reload.
                AttachScrollViewerHandlers();
            }
            catch (Exception)
            {
                // Any failure while loading leaves an empty list instead of propagating out of the
                // fire-and-forget callers.
                lvHistory.ItemsSource = new ObservableCollection<ConversionHistoryItem>();
            }
        }

        private void AttachScrollViewerHandlers()
        {
            // Find the ScrollViewer inside the ListView and attach an event.
            var scrollViewer = GetScrollViewer(lvHistory);
            if (scrollViewer != null)
            {
                // Removing before adding keeps repeated reloads from stacking duplicate handlers
                // on the same ScrollViewer.
                scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
                scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found, including depObj itself.
        /// </summary>
        private ScrollViewer GetScrollViewer(DependencyObject depObj)
        {
            if (depObj is ScrollViewer sv)
                return sv;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                var result = GetScrollViewer(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // When the ScrollViewer is near its bottom, load more items.
            if (sender is ScrollViewer sv && sv.VerticalOffset >= sv.ScrollableHeight - 10)
            {
                // Triggers within 10 units of the bottom. When the content does not overflow,
                // ScrollableHeight is 0 and offset 0 is at least -10, so any scroll change loads
                // another batch.
                LoadMoreHistory();
            }
        }

        private void LoadMoreHistory()
        {
            // Stops once every filtered item has been copied into visibleItems.
            if (loadedItemsCount >= allFilteredItems.Count) return;
            // With 100 items and 66 loaded, this takes Min(50, 34) = 34.
            int countToLoad = Math.Min(BatchSize, allFilteredItems.Count - loadedItemsCount);
            var nextBatch = allFilteredItems.Skip(loadedItemsCount).Take(countToLoad);
            loadedItemsCount += countToLoad;
            foreach (var item in nextBatch)
            {
                // Adding to the bound ObservableCollection appends rows without resetting the
                // list.
                visibleItems.Add(item);
            }
        }

        /// <summary>
        /// async void event handler; every failure, including dialog and file errors, is caught
        /// below and shown in a dialog.
        /// </summary>
        private async void btnSaveHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create and configure the save dialog
                var saveDialog = new CustomSaveDialog
                {
                    DefaultFileName = T("Conversion History"),
                    DefaultExtension = "txt",
                    DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Title = T("Save Conversion History"),
                    Mode = CustomSaveDialog.SaveMode.TextFile,
                    LockedFormat = "txt",
                    AllowFormatChange = false
                };

                // Set owner to the main window if available
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                    saveDialog.Owner = mainWindow;

                // The dialog is shown modelessly, so its completion event is bridged to an
                // awaitable task; TrySetResult ignores any later completions.
                var tcs = new TaskCompletionSource<bool>();
                saveDialog.DialogCompleted += (confirmed) => tcs.TrySetResult(confirmed);
                saveDialog.Show();

                bool confirmed = await tcs.Task;
                // Both the event argument and the dialog's own Confirmed flag must be true before
                // anything is written.
                if (!confirmed || !saveDialog.Confirmed)
                {
                    return;
                }

                // Exports the entire stored history, not the current filter or only the rows paged
                // into view.
                var history = ConversionHistory.GetAllItems()
                              ?? new ObservableCollection<ConversionHistoryItem>();

                var sb = new StringBuilder();
                sb.AppendLine(T("Conversion History Report"));
                sb.AppendLine(T("--------------------------------"));
                sb.AppendLine();

                foreach (var item in history)
                {
                    sb.AppendLine($"{T("Date")}: {item.TimestampFormatted}");
                    sb.AppendLine($"{T("File")}: {item.FileName}");
                    sb.AppendLine($"{T("Type")}: {item.ConversionType}");
                    sb.AppendLine($"{T("Conversion")}: {item.FromFormat} → {item.ToFormat}");
                    sb.AppendLine($"{T("Original Size")}: {item.OriginalSizeFormatted}");
                    sb.AppendLine($"{T("New Size")}: {item.NewSizeFormatted}");
                    sb.AppendLine($"{T("Status")}: {item.Status}");
                    // The replacement line and the error line appear only for items where they
                    // apply, so entries can differ in length.
                    if (item.WasReplaced)
                        sb.AppendLine(T("Original File Replaced"));
                    if (!string.IsNullOrEmpty(item.ErrorMessage))
                        sb.AppendLine($"{T("Error")}: {item.ErrorMessage}");
                    sb.AppendLine($"{T("Original Path")}: {item.OriginalPath}");
                    sb.AppendLine($"{T("Output Path")}: {item.OutputPath}");
                    sb.AppendLine();
                    sb.AppendLine(T("--------------------------------"));
                    sb.AppendLine();
                }

                string savePath = saveDialog.SaveFilePath;
                // Writes with the UTF-8 byte order mark that Encoding.UTF8 emits and overwrites
                // any existing file at the chosen path.
                File.WriteAllText(savePath, sb.ToString(), Encoding.UTF8);
                if (Application.Current.MainWindow is MainWindow mw)
                {
                    // The saved file name fills the {0} placeholder of the translated status text.
                    mw.SetStatus(T("Conversion History Saved", Path.GetFileName(savePath)));
                }
            }
            catch (Exception ex)
            {
                // Owned by the window hosting this control so the error dialog stays in front of
                // it.
                ThemedErrorDialog.ShowError(T("Save History Error", ex.Message), ex.StackTrace, Window.GetWindow(this));
            }
        }

        private void BeforeAfterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Uses the selected row's original and output paths as the before and after images.
            if (lvHistory.SelectedItem is ConversionHistoryItem selectedItem)
            {
                string beforePath = selectedItem.OriginalPath;
                string afterPath = selectedItem.OutputPath;

                var popup = new BeforeAfterPopup(beforePath, afterPath);
                popup.Owner = Window.GetWindow(this);
                popup.Topmost = false;

                // Set initial properties for a bouncy appearance effect
                popup.Opacity = 0;
                // One ScaleTransform is shared by the opening and closing animations so both scale
                // the same content.
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                if (popup.Content is FrameworkElement content)
                {
                    content.RenderTransform = scaleTransform;
                    content.RenderTransformOrigin = new Point(0.5, 0.5);
                }

                // Wire up the Closing event to animate a smooth exit
                CancelEventHandler closingHandler = null;
                closingHandler = (s, args) =>
                {
                    // The first close request is cancelled and replaced by a 150 ms fade and
                    // shrink. The handler unsubscribes itself so the Close in Completed goes
                    // through; an already invisible popup closes immediately.
                    if (popup.Opacity > 0)
                    {
                        args.Cancel = true;
                        popup.Closing -= closingHandler;

                        var closeAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                        closeAnimation.Completed += (_, __) =>
                        {
                            popup.Close();
                        };

                        var scaleDownAnimation = new DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(150));

                        popup.BeginAnimation(UIElement.OpacityProperty, closeAnimation);
                        scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDownAnimation);
                        scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDownAnimation);
                    }
                };
                popup.Closing += closingHandler;

                // Starts the 200 ms fade-in and grow from 0.9 to 1 only once the popup is actually
                // shown.
                popup.Loaded += (s, args) =>
                {
                    // Animate the opacity from 0 to 1
                    var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    // Animate the scale transform from 0.9 to 1.0 (bouncy effect)
                    var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popup.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };

                // Blocks this handler until the popup closes, including its exit animation.
                popup.ShowDialog();
            }
        }


        /// <summary>
        /// The before/after entry appears only when either side of the selected conversion has an
        /// image extension.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var selectedItem = lvHistory.SelectedItem as ConversionHistoryItem;
            if (selectedItem != null)
            {
                // Lowercased so ".JPG" matches the list; a path with no extension yields an empty
                // string, which counts as not an image.
                string originalExt = Path.GetExtension(selectedItem.OriginalPath)?.ToLower();
                string outputExt = Path.GetExtension(selectedItem.OutputPath)?.ToLower();

                bool isImage = IsImageExtension(originalExt) || IsImageExtension(outputExt);
                BeforeAfterMenuItem.Visibility = isImage ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                BeforeAfterMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        private bool IsImageExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return false;
            string[] imageExtensions = new string[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" };
            // Case-sensitive exact match, which is why callers lowercase first.
            return Array.IndexOf(imageExtensions, extension) >= 0;
        }

        private void lvHistory_LostFocus(object sender, RoutedEventArgs e)
        {
            // Clears the selection whenever the list loses focus.
            lvHistory.SelectedItem = null;
        }

        private void ConversionHistoryPopup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            // Clicks whose source lies inside the list keep the current selection.
            if (!IsElementInListView(originalSource))
            {
                lvHistory.SelectedItem = null;
            }
        }

        /// <summary>
        /// Walks up the visual parents until it reaches lvHistory or runs out of ancestors.
        /// </summary>
        private bool IsElementInListView(DependencyObject element)
        {
            while (element != null)
            {
                if (element == lvHistory)
                    return true;
                element = VisualTreeHelper.GetParent(element);
            }
            return false;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void cbFilterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes that arrive before the control is loaded are ignored; the Loaded
            // handler performs the first load.
            if (IsLoaded)
            {
                // Fire-and-forget, since LoadHistoryAsync handles its own exceptions.
                _ = LoadHistoryAsync();
            }
        }

        private void OpenOriginalLocation_Click(object sender, RoutedEventArgs e)
        {
            if (lvHistory.SelectedItem is ConversionHistoryItem item)
            {
                OpenFolderAndSelectFile(item.OriginalPath);
            }
        }

        private void OpenOutputLocation_Click(object sender, RoutedEventArgs e)
        {
            if (lvHistory.SelectedItem is ConversionHistoryItem item)
            {
                OpenFolderAndSelectFile(item.OutputPath);
            }
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (lvHistory.SelectedItem is ConversionHistoryItem item)
            {
                ConversionHistory.RemoveItem(item);
                // Reloading rebuilds the view from the store, so the removed row disappears and
                // paging restarts at 16.
                _ = LoadHistoryAsync();
            }
        }

        /// <summary>
        /// An existing file opens Explorer with it selected, a missing file falls back to its
        /// folder, and a missing folder shows a warning with the folder path as {0}.
        /// </summary>
        private void OpenFolderAndSelectFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return;

            if (File.Exists(filePath))
            {
                // The path is quoted so spaces in it survive as one argument.
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
            else
            {
                string folderPath = Path.GetDirectoryName(filePath);
                if (Directory.Exists(folderPath))
                {
                    Process.Start("explorer.exe", folderPath);
                }
                else
                {
                    ThemedErrorDialog.ShowWarning(T("DirectoryNotFound", folderPath), Window.GetWindow(this));
                }
            }
        }

        private void btnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            // Clears the store, refreshes the now-empty list, reports the status, then asks the
            // host to close this control.
            ConversionHistory.ClearHistory();
            _ = LoadHistoryAsync();
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.SetStatus(T("ConversionHistoryCleared"));
            }
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
