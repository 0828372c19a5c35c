/*
 * Finds a writable output path for a file by trying the requested folder first, then a folder the
 * user picks in a themed dialog, then the user's Documents folder. GetSafeOutputPath sets that
 * order. Each candidate goes through TryGetWritablePath, which resolves the folder, creates it if
 * needed and proves write access by creating and deleting a probe file. ShowDialog runs the dialog
 * on the UI thread through a synchronous Dispatcher.Invoke, so a worker thread can call it and
 * will block until the dialog closes. Errors are logged to debug output and returned as null or
 * false rather than thrown.
 */
using System;
using System.Windows;
using System.IO;
using Selmelia.Views.Dialogs;
using Selmelia.Views;

namespace Selmelia.Utilities
{
    public static class ThemedSaveLocationDialog
    {
        /// <summary>
        /// Shows a themed save location dialog.
        /// </summary>
        /// <param name="fileName">Suggested filename to pre-fill</param>
        /// <param name="originalPath">Original file path</param>
        /// <returns>Selected file path, or null if cancelled</returns>
        public static string ShowDialog(string fileName, string originalPath = null)
        {
            try
            {
                // Marshal to UI thread synchronously and wait for result
                string selectedPath = null;
                
                // Invoke blocks until the lambda finishes, so selectedPath is set before it is
                // read below; called on the UI thread, it runs inline. A null Application.Current
                // throws here, and the catch turns that into null.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var mainWindow = Application.Current?.MainWindow;
                    var dialog = new ThemedSaveLocationDialogWindow
                    {
                        Owner = mainWindow,
                        // Center on parent if available, otherwise center on screen
                        WindowStartupLocation = mainWindow != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                        FileName = fileName
                    };

                    // The dialog returns a nullable bool and only true counts as confirmation, so
                    // closing or cancelling leaves selectedPath null.
                    var result = dialog.ShowDialog();

                    if (result == true)
                    {
                        selectedPath = dialog.SelectedPath;
                    }
                });
                
                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    System.Diagnostics.Debug.WriteLine($"[ThemedSaveLocationDialog] Saving to: {selectedPath}");
                    return selectedPath;
                }
                
                System.Diagnostics.Debug.WriteLine($"[ThemedSaveLocationDialog] User cancelled");
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ThemedSaveLocationDialog] Error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Example: if the original folder is read-only and the user picks a folder that is also
        /// not writable, the file goes to Documents under the original fileName, not the name the
        /// user picked, and an info message shows where.
        /// </summary>
        public static SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            if (TryGetWritablePath(originalPath, fileName, out string safePath))
            {
                return SaveLocationResult.Success(safePath);
            }

            var selectedPath = ShowDialog(fileName, originalPath);

            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return SaveLocationResult.Cancelled();
            }

            // The picked path is split so it passes through the same check as the original
            // location.
            var selectedDir = Path.GetDirectoryName(selectedPath);
            var selectedFile = Path.GetFileName(selectedPath);
            
            if (TryGetWritablePath(selectedDir, selectedFile, out string safeSelectedPath))
            {
                return SaveLocationResult.Success(safeSelectedPath);
            }

            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (TryGetWritablePath(documentsPath, fileName, out string safeDocumentsPath))
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The message is informational only; if showing it fails, the failure is
                        // logged and the Documents path is still returned.
                        ThemedErrorDialog.ShowInfo(
                            string.Format(LocalizationManager.Instance.Translate("Unable to save in the original location due to permission restrictions.\n\nThe converted file will be saved to:\n{0}"), safeDocumentsPath),
                            Application.Current.MainWindow);
                    });
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[ThemedSaveLocationDialog] Failed to show info: {ex.Message}");
                }
                return SaveLocationResult.Success(safeDocumentsPath);
            }

            return SaveLocationResult.Failed();
        }

        private static bool TryGetWritablePath(string directoryPath, string fileName, out string writablePath)
        {
            writablePath = null;
            
            // A relative path resolves against the process's current directory; if resolving
            // throws, the raw string is kept and the later checks decide.
            string dir = NormalizePath(directoryPath);
            if (string.IsNullOrWhiteSpace(dir)) return false;
            
            // The folder and any missing parents are created before the write test, so a rejected
            // candidate can leave a new empty directory behind.
            if (!EnsureDirectoryExists(dir))
            {
                return false;
            }

            string fullPath = Path.Combine(dir, fileName);
            // Writability is tested on the folder of the combined path, which differs from dir
            // when fileName carries its own folder part; that inner folder must already exist to
            // pass.
            string finalDir = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(finalDir)) return false;

            if (!CanWriteToDirectory(finalDir))
            {
                return false;
            }

            writablePath = fullPath;
            return true;
        }

        private static bool CanWriteToDirectory(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath)) return false;

                // The GUID in the name keeps the probe from colliding with an existing file or a
                // concurrent probe.
                var testFile = Path.Combine(directoryPath, $"test_write_{Guid.NewGuid():N}.tmp");
                using (var fs = File.Create(testFile))
                {
                }
                File.Delete(testFile);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from creating or deleting the probe, such as access denied, counts
                // as not writable.
                System.Diagnostics.Debug.WriteLine($"[ThemedSaveLocationDialog] CanWriteToDirectory failed for {directoryPath}: {ex.Message}");
                return false;
            }
        }

        private static bool EnsureDirectoryExists(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath)) return false;

            try
            {
                if (Directory.Exists(directoryPath))
                {
                    return true;
                }

                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ThemedSaveLocationDialog] EnsureDirectoryExists failed for {directoryPath}: {ex.Message}");
                return false;
            }
        }

        private static string NormalizePath(string path)
        {
            // Blank input is returned unchanged so TryGetWritablePath rejects it.
            if (string.IsNullOrWhiteSpace(path)) return path;
            try
            {
                // Ensure full path and proper separators
                return Path.GetFullPath(path); 
            }
            catch
            {
                return path;
            }
        }
    }
}
