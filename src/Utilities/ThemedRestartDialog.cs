using System;
using System.Windows;
using System.Windows.Threading;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Utility class for showing the themed restart confirmation dialog from background threads.
    /// </summary>
    public static class ThemedRestartDialog
    {
        /// <summary>
        /// Shows the themed restart confirmation dialog.
        /// Must be called from the UI thread, or will dispatch to UI thread if called from background.
        /// </summary>
        /// <param name="targetLanguageCode">Optional language code to preview in the dialog before the restart.</param>
        /// <returns>True if user clicked Close & Relaunch, false if Cancel.</returns>
        public static bool Show(string? targetLanguageCode = null)
        {
            bool userConfirmed = false;
            
            try
            {
                // Dispatch to UI thread synchronously and wait for result
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var owner = Application.Current?.MainWindow;
                    var dialog = new Selmelia.Views.Dialogs.ThemedRestartDialogWindow
                    {
                        Owner = owner,
                        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
                    };
                    if (!string.IsNullOrWhiteSpace(targetLanguageCode))
                    {
                        dialog.ApplyLanguageOverride(targetLanguageCode);
                    }

                    userConfirmed = dialog.ShowDialog() == true;
                });
            }
            catch (Exception)
            {
                // If we can't show the dialog, don't restart
                return false;
            }
            
            return userConfirmed;
        }
    }
}
