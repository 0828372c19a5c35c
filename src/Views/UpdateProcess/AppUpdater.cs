using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace Selmelia.Utilities.AppUpdater
{
    /// <summary>
    /// Result of an update check.
    /// </summary>
    public class UpdateInfo
    {
        public bool UpdateAvailable { get; set; }
        public string NewVersion { get; set; }
        public string InstallerUrl { get; set; }
    }

    /// <summary>
    /// Asks the update server for the latest version ("version.txt") and downloads its installer ("QuickRemoveSetup.exe").
    /// </summary>
    public static class UpdateChecker
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        // Update server address (the code names none): without it there is no update check
        private static string? ServerUrl => Environment.GetEnvironmentVariable("UPDATE_SERVER_URL")?.TrimEnd('/');

        public static async Task<UpdateInfo> CheckForUpdatesAsync()
        {
            if (ServerUrl == null) return new UpdateInfo();
            try
            {
                string latestVersion = (await _httpClient.GetStringAsync(ServerUrl + "/version.txt")).Trim();
                if (Version.Parse(latestVersion) > Version.Parse(GetAppVersion()))
                {
                    return new UpdateInfo { UpdateAvailable = true, NewVersion = latestVersion, InstallerUrl = ServerUrl + "/QuickRemoveSetup.exe" };
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[UpdateChecker] Update check failed: {ex.Message}");
            }

            return new UpdateInfo();
        }

        /// <summary>
        /// Downloads the installer to a temporary file and returns its path.
        /// </summary>
        public static async Task<string> DownloadInstallerAsync(UpdateInfo updateInfo)
        {
            string installerPath = Path.Combine(Path.GetTempPath(), $"QuickRemoveSetup-{updateInfo.NewVersion}.exe");

            using (var download = await _httpClient.GetStreamAsync(updateInfo.InstallerUrl))
            using (var file = File.Create(installerPath))
            {
                await download.CopyToAsync(file);
            }

            return installerPath;
        }

        private static string GetAppVersion()
        {
            var asm = Assembly.GetExecutingAssembly();
            var info = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
                .OfType<AssemblyFileVersionAttribute>()
                .FirstOrDefault()?.Version;
            return info ?? asm.GetName().Version?.ToString() ?? "Unknown";
        }
    }
}
