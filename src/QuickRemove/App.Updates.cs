/*
 * Brings an available update to the user in two steps that share the PendingUpdate entry of the
 * application properties. When automatic updates are set, the startup check stores the update it
 * found there and asks the main window to show a notification. A later click downloads the
 * installer for that stored update and opens the installer dialog. A dismissal that is not
 * postponed removes the entry, so any later click returns at once.
 */
using System;
using System.Windows;
using Selmelia.Utilities;
using Selmelia.Utilities.AppUpdater;
using Selmelia.Views;

namespace Selmelia
{
    public partial class App : Application
    {
        private async void CheckForUpdatesAtStartup()
        {
            // Any other setting skips the network check.
            if (UserSettings.LoadSettings().AutoUpdateBehavior != "Automatic")
                return;

            var updateInfo = await UpdateChecker.CheckForUpdatesAsync();
            if (!updateInfo.UpdateAvailable)
                return;

            Current.Properties["PendingUpdate"] = updateInfo;
            (MainWindow as MainWindow)?.ShowUpdateNotification(updateInfo);
        }

        public async void HandleUpdateNotificationClicked()
        {
            if (Current.Properties["PendingUpdate"] is not UpdateInfo updateInfo)
                return;

            try
            {
                string installerPath = await UpdateChecker.DownloadInstallerAsync(updateInfo);
                var installerWindow = new UpdateInstallerWindow(updateInfo, installerPath) { Owner = MainWindow };
                installerWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                ThemedErrorDialog.ShowError(LocalizationManager.Instance.Translate("Failed to download the update."), ex.Message, MainWindow);
            }
        }

        public void HandleUpdateNotificationDismissed(bool postponeForLater)
        {
            // Postponed updates stay pending; a dismissed one is dropped for this session
            if (!postponeForLater)
                Current.Properties.Remove("PendingUpdate");
        }
    }
}
