/*
 * Keeps a newest-first list of conversion records that persists as indented JSON under the user's
 * local application data folder. The static constructor builds the file path and loads it once,
 * before any caller can reach the collection. After that, every add, remove or clear rewrites the
 * whole file. Each record provides display strings for its sizes and time, plus a cached check of
 * whether its output file exists, which RefreshFileStatus resets and announces to bindings.
 * Loading and saving swallow exceptions, so a bad or unwritable file gives an empty or unsaved
 * history rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Selmelia.Utilities
{
    /// <summary>
    /// JsonSerializer writes every public property, the computed ones included, but only the
    /// properties with setters are restored on load.
    /// </summary>
    public class ConversionHistoryItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Null means not checked yet; the first read of OutputExists sets it, and
        /// RefreshFileStatus clears it again.
        /// </summary>
        private bool? _cachedOutputExists = null;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string FileName { get; set; }
        public string OriginalPath { get; set; }
        public string TargetPath { get; set; }
        public string OutputPath { get; set; }
        public long OriginalSize { get; set; }
        public long NewSize { get; set; }
        /// <summary>
        /// Recomputed on each read, for example 1536 bytes gives "1.5 KB".
        /// </summary>
        public string OriginalSizeFormatted => FormatBytes(OriginalSize);
        public string NewSizeFormatted => FormatBytes(NewSize);
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// TimestampFormatted reads this one only when TimeStamp holds its default value.
        /// </summary>
        public DateTime Timestamp { get; set; }  // Duplicate property
        public string ConversionType { get; set; }
        public string FromFormat { get; set; }
        public string ToFormat { get; set; }
        public bool WasReplaced { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }

        // Properties to check file existence and provide actions
        public bool OriginalExists => File.Exists(OriginalPath);
        /// <summary>
        /// After the first read the result is fixed, so a file created or deleted later is not seen
        /// until RefreshFileStatus runs.
        /// </summary>
        public bool OutputExists
        {
            get
            {
                try
                {
                    // Only calculate once and cache the result
                    if (!_cachedOutputExists.HasValue)
                    {
                        // OutputPath wins, and TargetPath is used only when OutputPath is null or
                        // empty.
                        string path = !string.IsNullOrEmpty(OutputPath) ? OutputPath : TargetPath;
                        _cachedOutputExists = !string.IsNullOrEmpty(path) && File.Exists(path);
                    }

                    return _cachedOutputExists.Value;
                }
                catch (Exception)
                {
                    // A failure is cached as false, so later reads return false without checking
                    // the disk until a refresh.
                    _cachedOutputExists = false;
                    return false;
                }
            }
        }

        // Method to manually refresh the cached status
        public void RefreshFileStatus()
        {
            _cachedOutputExists = null;
            // The change notice makes bound views read OutputExists again, which now checks the
            // disk afresh.
            OnPropertyChanged(nameof(OutputExists));
        }

        // Formatted timestamp for display
        public string TimestampFormatted => (TimeStamp != default ? TimeStamp : Timestamp).ToString("g");

        private static string FormatBytes(long bytes)
        {
            // Units are binary, 1024 per step; for example 5,242,880 bytes is below the GB limit
            // and shows "5.0 MB".
            if (bytes < 1024)
                return $"{bytes} B";
            else if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            else if (bytes < 1024 * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024):F1} MB";
            else
                return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        }
    }

    /// <summary>
    /// Manages the history of file conversions
    /// </summary>
    public static class ConversionHistory
    {
        /// <summary>
        /// Not readonly because LoadHistoryFromFile may replace it; that happens inside the static
        /// constructor, so GetAllItems always hands out the instance in use.
        /// </summary>
        private static ObservableCollection<ConversionHistoryItem> _historyItems;
        private static readonly string HistoryFilePath;

        /// <summary>
        /// Runs on the class's first use, so the file is read before any add, query or removal.
        /// </summary>
        static ConversionHistory()
        {
            HistoryFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Selmelia",
                "conversion_history.json");

            _historyItems = new ObservableCollection<ConversionHistoryItem>();
            LoadHistoryFromFile();
        }

        /// <summary>
        /// Adds an item to the conversion history
        /// </summary>
        public static void AddHistoryItem(ConversionHistoryItem item)
        {
            if (item == null)
                return;

            // Application.Current is null outside a running WPF application, and then the insert
            // runs on the calling thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // WPF bindings expect collection change events on the UI thread; Invoke blocks
                // until the insert and the save are done.
                dispatcher.Invoke(() =>
                {
                    // Inserting at index 0 keeps the newest record first.
                    _historyItems.Insert(0, item);
                    SaveHistory();
                });
                return;
            }

            _historyItems.Insert(0, item);
            SaveHistory();
        }

        /// <summary>
        /// Alternative method to add an item to the conversion history
        /// </summary>
        public static void AddToHistory(ConversionHistoryItem item)
        {
            AddHistoryItem(item);
        }

        /// <summary>
        /// Parses a file size string (like "1.2 MB") into a byte count
        /// </summary>
        public static long ParseFileSize(string sizeString)
        {
            try
            {
                // "-" stands for no size and counts as zero, like null or empty text.
                if (string.IsNullOrEmpty(sizeString) || sizeString == "-")
                    return 0;

                // Extract the numeric part 
                string numericPart = new string(sizeString.Where(c => char.IsDigit(c) || c == '.' || c == ',').ToArray());
                // TryParse follows the current culture for the decimal separator; for example "1.5
                // MB" under en-US gives 1.5, then 1.5 × 1024 × 1024 = 1,572,864 bytes.
                if (!double.TryParse(numericPart, out double size))
                    return 0;

                // Check units
                if (sizeString.Contains("KB"))
                    return (long)(size * 1024);
                else if (sizeString.Contains("MB"))
                    return (long)(size * 1024 * 1024);
                else if (sizeString.Contains("GB"))
                    return (long)(size * 1024 * 1024 * 1024);
                else
                    return (long)size; // Assume bytes if no unit
            }
            catch
            {
                // Any exception gives 0, the same result as text that cannot be parsed.
                return 0;
            }
        }

        /// <summary>
        /// Gets all history items
        /// </summary>
        public static ObservableCollection<ConversionHistoryItem> GetAllItems()
        {
            // This is the live collection, not a copy; changes made through it are written out
            // only when the next add, remove or clear saves.
            return _historyItems;
        }

        /// <summary>
        /// Gets filtered history items based on criteria
        /// </summary>
        public static ObservableCollection<ConversionHistoryItem> GetFilteredItems(string conversionType = "All", bool includeMissingFiles = true)
        {
            // Where is lazy, so both filters are applied in one pass when the collection below
            // enumerates them.
            var filtered = _historyItems as IEnumerable<ConversionHistoryItem>;

            // Filter by conversion type
            if (conversionType != "All")
            {
                filtered = filtered.Where(item => item.ConversionType == conversionType);
            }

            // Filter out items with missing files if requested
            if (!includeMissingFiles)
            {
                // Reading OutputExists here fixes each item's cached status for later reads.
                filtered = filtered.Where(item => item.OutputExists);
            }

            // The result is a new collection, so adding to it or removing from it leaves the
            // stored history unchanged.
            return new ObservableCollection<ConversionHistoryItem>(filtered);
        }

        /// <summary>
        /// Clears all conversion history
        /// </summary>
        public static void ClearHistory()
        {
            _historyItems.Clear();
            SaveHistory();
        }

        /// <summary>
        /// Removes a specific item from the history
        /// </summary>
        public static void RemoveItem(ConversionHistoryItem item)
        {
            // Items are matched by reference because Equals is not overridden; a miss leaves the
            // list unchanged, but the file is still rewritten.
            _historyItems.Remove(item);
            SaveHistory();
        }

        private static void LoadHistoryFromFile()
        {
            try
            {
                // Ensure directory exists
                string directoryPath = Path.GetDirectoryName(HistoryFilePath);
                if (!Directory.Exists(directoryPath))
                {
                    // Created here as well as in SaveHistory, so a first run has the folder ready.
                    Directory.CreateDirectory(directoryPath);
                }

                // Load history if file exists
                if (File.Exists(HistoryFilePath))
                {
                    string jsonData = File.ReadAllText(HistoryFilePath);
                    // A JSON null gives null, and the empty collection from the static constructor
                    // is kept.
                    var items = JsonSerializer.Deserialize<List<ConversionHistoryItem>>(jsonData);
                    if (items != null)
                    {
                        _historyItems = new ObservableCollection<ConversionHistoryItem>(items);
                    }
                }
                else
                {
                    _historyItems = new ObservableCollection<ConversionHistoryItem>();
                }
            }
            catch (Exception)
            {
                // Unreadable or malformed JSON leaves an empty history, and the next save
                // overwrites the file with it.
                _historyItems = new ObservableCollection<ConversionHistoryItem>();
            }
        }

        private static void SaveHistory()
        {
            try
            {
                // Ensure directory exists
                string directoryPath = Path.GetDirectoryName(HistoryFilePath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Serialize and save
                var options = new JsonSerializerOptions { WriteIndented = true };
                // The whole list is serialized each time, so the cost of a save grows with the
                // length of the history.
                string jsonString = JsonSerializer.Serialize(_historyItems, options);
                // WriteAllText replaces any previous contents of the file.
                File.WriteAllText(HistoryFilePath, jsonString);
            }
            catch (Exception)
            {
                // Ignore potential IO or file system exceptions
            }
        }
    }
}
