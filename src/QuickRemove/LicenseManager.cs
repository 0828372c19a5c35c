using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Selmelia.Utilities;

namespace Selmelia
{
    /// <summary>
    /// Client of the licence server. A licence is valid only when the server says so for this machine
    /// (MachineIdentifier); without that the tier is Free. The server's address is the LICENSE_SERVER_URL
    /// environment variable; the key of an activated licence is kept in %LocalAppData%/QuickRemove/license.key
    /// and checked with the server again at start-up.
    /// </summary>
    public class LicenseManager
    {
        public class LicenseInfo
        {
            public bool IsValid { get; set; }
            public string? LicenseType { get; set; }
            public bool IsLifetime { get; set; }
            public DateTime ExpirationDate { get; set; }
            public string? ErrorMessage { get; set; }
        }

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private static string? ServerUrl => Environment.GetEnvironmentVariable("LICENSE_SERVER_URL")?.TrimEnd('/');

        private static string LicenseKeyPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppConstants.ProductFolder, "license.key");

        public LicenseInfo? CurrentLicense { get; private set; }

        /// <summary>
        /// Asks the server to activate the key on this machine; the key is kept only when the server accepts it.
        /// </summary>
        public async Task<LicenseInfo> ActivateLicense(string key)
        {
            var license = await AskServer("activate", key);
            if (license.IsValid)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseKeyPath)!);
                File.WriteAllText(LicenseKeyPath, key);
                CurrentLicense = license;
            }
            return license;
        }

        /// <summary>
        /// Asks the server whether the stored key is still valid on this machine.
        /// </summary>
        public async Task<LicenseInfo> ValidateCurrentLicense()
        {
            CurrentLicense = File.Exists(LicenseKeyPath)
                ? await AskServer("validate", File.ReadAllText(LicenseKeyPath).Trim())
                : Refused("No license key has been activated.");
            return CurrentLicense;
        }

        private static async Task<LicenseInfo> AskServer(string action, string key)
        {
            if (string.IsNullOrEmpty(ServerUrl))
                return Refused("No license server is configured.");

            try
            {
                string request = JsonSerializer.Serialize(new
                {
                    product = "QuickRemove",
                    licenseKey = key,
                    machineId = MachineIdentifier.GetMachineId()
                });
                using var response = await _httpClient.PostAsync($"{ServerUrl}/{action}",
                    new StringContent(request, Encoding.UTF8, "application/json"));
                var answer = JsonSerializer.Deserialize<ServerAnswer>(await response.Content.ReadAsStringAsync(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (answer == null || !answer.Valid)
                    return Refused(answer?.Message ?? $"The license server answered {(int)response.StatusCode}.");

                return new LicenseInfo
                {
                    IsValid = true,
                    LicenseType = answer.LicenseType,
                    IsLifetime = answer.IsLifetime,
                    ExpirationDate = answer.ExpirationDate
                };
            }
            catch (Exception ex)
            {
                return Refused(ex.Message);
            }
        }

        private static LicenseInfo Refused(string message) =>
            new LicenseInfo { IsValid = false, LicenseType = "Free", ErrorMessage = message };

        private class ServerAnswer
        {
            public bool Valid { get; set; }
            public string? LicenseType { get; set; }
            public bool IsLifetime { get; set; }
            public DateTime ExpirationDate { get; set; }
            public string? Message { get; set; }
        }
    }
}
