/*
 * Builds a gallery of background images from two folders, one bundled beside the application and
 * one per-user under local application data, and lets the user pick one. When the window loads,
 * LoadBackgrounds clears the list, scans the bundled folder and then the user folder into
 * _allBackgrounds, and ApplyFilter binds the items in the selected category to the items control.
 * Clicking a thumbnail stores its full path in SelectedBackgroundPath and closes with a true
 * result, while Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selmelia.Views.PopUpDialogs
{
    /// <summary>
    /// Visual background gallery picker for scene backgrounds.
    /// Loads from resources/scene-backgrounds/ (bundled) and %LocalAppData%/QuickRemove/Backgrounds/ (user-added).
    /// </summary>
    public partial class BackgroundBrowserDialog : Window
    {
        /// <summary>
        /// User-added images; every file found here is tagged "Custom" whatever its name.
        /// </summary>
        private static readonly string BackgroundsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuickRemove", "Backgrounds");

        private static readonly string BundledFolder = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "resources", "scene-backgrounds");

        /// <summary>
        /// Compared against lowercased extensions, so "Photo.PNG" matches ".png".
        /// </summary>
        private static readonly string[] SupportedExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".webp" };

        public string? SelectedBackgroundPath { get; private set; }

        /// <summary>
        /// Bundled items come first, then user items; files with the same name in both folders both
        /// appear.
        /// </summary>
        private List<BackgroundItem> _allBackgrounds = new();

        public BackgroundBrowserDialog()
        {
            InitializeComponent();
            // Scanning waits for Loaded, so the combo box and items control from the XAML exist
            // when ApplyFilter runs.
            Loaded += (s, e) => LoadBackgrounds();
        }

        // ── Populate ────────────────────────────────────────────────────────

        private void LoadBackgrounds()
        {
            _allBackgrounds.Clear();

            LoadFromDirectory(BundledFolder, isCustom: false);
            LoadFromDirectory(BackgroundsFolder, isCustom: true);

            ApplyFilter();
        }

        private void LoadFromDirectory(string dir, bool isCustom)
        {
            // A missing folder adds no items and raises no error.
            if (!Directory.Exists(dir)) return;

            // Searches subfolders too and sorts by file name alone, so files from different
            // subfolders are interleaved alphabetically.
            foreach (var file in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories)
                                          .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                          .OrderBy(f => Path.GetFileName(f)))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var category = isCustom ? "Custom" : InferCategory(file, name);

                _allBackgrounds.Add(new BackgroundItem
                {
                    Name = FormatName(name),
                    FullPath = file,
                    ThumbnailPath = file,
                    Category = category,
                    IsCustom = isCustom,
                });
            }
        }

        /// <summary>Infer category from file path keywords.</summary>
        private static string InferCategory(string path, string name)
        {
            // The full path is searched, so parent folder names count as well, and the first
            // matching rule wins: ".../Studio/wood.jpg" gives "Studio" rather than "Texture", and
            // a file matching nothing falls back to "Studio".
            var combined = (path + name).ToLowerInvariant();
            if (combined.Contains("studio") || combined.Contains("backdrop")) return "Studio";
            if (combined.Contains("gradient") || combined.Contains("grad")) return "Gradient";
            if (combined.Contains("outdoor") || combined.Contains("nature") || combined.Contains("sky")) return "Outdoor";
            if (combined.Contains("texture") || combined.Contains("wood") || combined.Contains("marble") || combined.Contains("concrete")) return "Texture";
            if (combined.Contains("lifestyle") || combined.Contains("kitchen") || combined.Contains("office") || combined.Contains("room")) return "Lifestyle";
            return "Studio";
        }

        /// <summary>
        /// For example, "sunny_beach-VIEW" becomes "Sunny Beach View"; RemoveEmptyEntries drops
        /// runs of separators, so w[0] always exists.
        /// </summary>
        private static string FormatName(string fileName)
        {
            // Replace separators with spaces, title-case each word
            return string.Join(" ", fileName.Replace("-", " ").Replace("_", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpper(w[0]) + w.Substring(1).ToLower()));
        }

        private void ApplyFilter()
        {
            // Index 0 is the show-all entry; otherwise the selected item's text must equal a
            // Category string exactly. If the combo box does not exist yet, the null chain also
            // yields null and everything is shown.
            var category = (cmbCategory?.SelectedIndex == 0) ? null : (cmbCategory?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            var filtered = category == null ? _allBackgrounds : _allBackgrounds.Where(b => b.Category == category).ToList();

            icBackgrounds.ItemsSource = filtered;
            // Shows the empty-state message when nothing passes the filter, including when both
            // folders are missing.
            if (txtEmptyMessage != null) txtEmptyMessage.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Events ──────────────────────────────────────────────────────────

        private void cmbCategory_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

        private void Thumbnail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is BackgroundItem item)
            {
                // Setting DialogResult requires the window to have been shown with ShowDialog.
                SelectedBackgroundPath = item.FullPath;
                DialogResult = true;
                Close();
            }
        }

        private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Creates the folder first, which does nothing if it already exists, so the file
            // browser has a folder to open; images added there appear only after the dialog loads
            // again.
            Directory.CreateDirectory(BackgroundsFolder);
            System.Diagnostics.Process.Start("explorer.exe", BackgroundsFolder);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }

    // ── Model ────────────────────────────────────────────────────────────────

    public class BackgroundItem
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        /// <summary>
        /// Set to the same file as FullPath, so the image itself serves as its thumbnail.
        /// </summary>
        public string ThumbnailPath { get; set; }
        public string Category { get; set; }
        public bool IsCustom { get; set; }
    }
}
