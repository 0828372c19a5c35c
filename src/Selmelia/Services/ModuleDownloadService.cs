/*
 * Installs modules in the background: a caller queues a module, the singleton streams its archive
 * from a URL into a temp file, extracts it into the module's install folder, and reports each step
 * as a new ModuleDownloadState. The latest state for each module is kept in one dictionary. The
 * cancellation source for each running download is kept in another. CancelDownload reaches a
 * download only through that second dictionary, so it works only between the start of
 * QueueDownloadAsync and its finally block. State changes are stored at once and announced later
 * on the WPF dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Idle appears only in the default state that GetModuleState builds for a module that has no
    /// recorded state and is not installed; UpdateState writes every other value.
    /// </summary>
    public enum ModuleDownloadStatus { Idle, Queued, Downloading, Extracting, Installed, Failed, Cancelled }

    /// <summary>
    /// Represents the current state of a module download operation.
    /// </summary>
    public class ModuleDownloadState
    {
        public ModuleManager.ModuleType Module { get; set; }
        public ModuleDownloadStatus Status { get; set; }
        /// <summary>
        /// A percentage, not a fraction: the download loop computes it from byte counts, and
        /// extraction is reported at a fixed 95.
        /// </summary>
        public double Progress { get; set; }
        public string StatusText { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// BytesDownloaded and TotalBytes are set only by updates from the download loop, which
        /// runs them only when Content-Length is known; every other update leaves both at 0.
        /// </summary>
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// An average over the whole download, not a recent rate: bytes received divided by seconds
        /// since the stream opened.
        /// </summary>
        public double DownloadSpeed { get; set; } // bytes/s
    }

    /// <summary>
    /// Event args for module download state changes.
    /// </summary>
    public class ModuleStateChangedEventArgs : EventArgs
    {
        public ModuleManager.ModuleType Module { get; set; }
        public ModuleDownloadState State { get; set; }
    }

    /// <summary>
    /// Provides predefined download URLs for modules that require special handling.
    /// </summary>
    public static class ModuleDownloadUrls
    {
        /// <summary>
        /// Checks if a module requires special download handling.
        /// </summary>
        public static bool RequiresSpecialDownload(ModuleManager.ModuleType module)
        {
            // No modules require special download handling
            return false;
        }

        /// <summary>
        /// Gets the special download URL for a module, if available.
        /// </summary>
        public static string GetDownloadUrl(ModuleManager.ModuleType module)
        {
            // No modules have downloadable URLs
            return null;
        }

        /// <summary>
        /// Gets the backup download URL for a module, if available.
        /// </summary>
        public static string GetBackupUrl(ModuleManager.ModuleType module)
        {
            // No modules have backup URLs
            return null;
        }
    }

    /// <summary>
    /// Manages background downloads and installation of modules.
    /// </summary>
    public class DownloadQueueService
    {
        /// <summary>
        /// Lazy builds the single instance on first access to Instance, and its default mode is
        /// thread-safe, so concurrent first calls still share one HttpClient and one pair of
        /// dictionaries.
        /// </summary>
        private static readonly Lazy<DownloadQueueService> _instance = new(() => new DownloadQueueService());
        public static DownloadQueueService Instance => _instance.Value;

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Latest state per module; each update replaces the whole object instead of changing it.
        /// </summary>
        private readonly ConcurrentDictionary<ModuleManager.ModuleType, ModuleDownloadState> _moduleStates;
        /// <summary>
        /// Holds a source only while a queued download runs; QueueDownloadAsync adds it and removes
        /// it in its finally block.
        /// </summary>
        private readonly ConcurrentDictionary<ModuleManager.ModuleType, CancellationTokenSource> _cancellationTokens;

        /// <summary>
        /// Event raised when a module's download state changes.
        /// </summary>
        public event EventHandler<ModuleStateChangedEventArgs> ModuleStateChanged;

        private DownloadQueueService()
        {
            // One client serves every download for the life of the singleton.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            _moduleStates = new ConcurrentDictionary<ModuleManager.ModuleType, ModuleDownloadState>();
            _cancellationTokens = new ConcurrentDictionary<ModuleManager.ModuleType, CancellationTokenSource>();
        }

        /// <summary>
        /// Gets the current state of a module download.
        /// </summary>
        public ModuleDownloadState GetModuleState(ModuleManager.ModuleType module)
        {
            // A stored state wins even if it is Failed or Cancelled. Only modules that were never
            // updated get a computed default, which is returned but not stored, so each call
            // checks installation again.
            if (_moduleStates.TryGetValue(module, out var state))
                return state;

            // Return default state based on whether module is installed
            return new ModuleDownloadState
            {
                Module = module,
                Status = ModuleManager.IsModuleInstalled(module) ? ModuleDownloadStatus.Installed : ModuleDownloadStatus.Idle,
                Progress = ModuleManager.IsModuleInstalled(module) ? 100 : 0
            };
        }

        /// <summary>
        /// Queues a module for background download.
        /// </summary>
        public async Task QueueDownloadAsync(ModuleManager.ModuleType module)
        {
            // A new source is made for each queue call; storing it by module is what lets
            // CancelDownload find it.
            var cts = new CancellationTokenSource();
            _cancellationTokens[module] = cts;

            // Queued is published before any network work, so listeners see the request at once.
            UpdateState(module, ModuleDownloadStatus.Queued, 0, "Queued for download...");

            try
            {
                await DownloadModuleAsync(module, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token surfaces as OperationCanceledException, so it is
                // caught before the general handler and reported as Cancelled, not Failed.
                UpdateState(module, ModuleDownloadStatus.Cancelled, 0, "Download cancelled");
            }
            catch (Exception ex)
            {
                // Any other error, such as a non-success HTTP status or a bad archive, ends as
                // Failed with the exception message in the status text, and progress is reset to
                // 0.
                UpdateState(module, ModuleDownloadStatus.Failed, 0, $"Download failed: {ex.Message}");
            }
            finally
            {
                // Removal runs on every outcome, so a finished download can no longer be cancelled
                // and its source is dropped.
                _cancellationTokens.TryRemove(module, out _);
            }
        }

        /// <summary>
        /// Cancels an active download.
        /// </summary>
        public void CancelDownload(ModuleManager.ModuleType module)
        {
            // Does nothing if the module has no running download; otherwise the token stops the
            // next awaited request, read or write.
            if (_cancellationTokens.TryGetValue(module, out var cts))
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// Downloads and installs a module.
        /// </summary>
        private async Task DownloadModuleAsync(ModuleManager.ModuleType module, CancellationToken cancellationToken)
        {
            // Check if module requires special download
            string downloadUrl = ModuleDownloadUrls.GetDownloadUrl(module);

            // A missing URL is reported as Failed and returns normally, so the catch blocks in
            // QueueDownloadAsync never see it and no temp file is made.
            if (string.IsNullOrEmpty(downloadUrl))
            {
                UpdateState(module, ModuleDownloadStatus.Failed, 0,
                    "No download URL configured for this module");
                return;
            }

            // Create temp file for download
            string tempPath = System.IO.Path.GetTempFileName();
            string installPath = ModuleManager.GetDefaultModulePath(module);

            try
            {
                UpdateState(module, ModuleDownloadStatus.Downloading, 0, "Starting download...");

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks below instead of being buffered in memory first.
                using (var response = await _httpClient.GetAsync(downloadUrl,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    // A non-success status throws HttpRequestException here, before any bytes are
                    // written.
                    response.EnsureSuccessStatusCode();

                    // -1 marks an unknown length because there is no Content-Length header; the
                    // loop then skips all progress updates.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1;

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new System.IO.FileStream(tempPath, System.IO.FileMode.Create,
                        System.IO.FileAccess.Write, System.IO.FileShare.None, 8192, true))
                    {
                        var buffer = new byte[8192];
                        long totalRead = 0;
                        int bytesRead;
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                        // Each 8 KB chunk is written and then counted. Example: after 5,242,880 of
                        // 10,485,760 bytes, progress is 50 and the text reads "Downloading... 5 MB
                        // / 10 MB".
                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                            totalRead += bytesRead;

                            if (totalBytes > 0)
                            {
                                double progress = (double)totalRead / totalBytes * 100;
                                // Example: 5,242,880 bytes after 2 seconds gives 2,621,440
                                // bytes/s.
                                double speed = totalRead / stopwatch.Elapsed.TotalSeconds; // bytes per second

                                UpdateState(module, ModuleDownloadStatus.Downloading, progress,
                                    $"Downloading... {FormatBytes(totalRead)} / {FormatBytes(totalBytes)}",
                                    totalRead, totalBytes, speed);
                            }
                        }
                    }
                }

                // The download phase ends here, and extraction is shown as a fixed 95 percent
                // because ExtractToDirectory reports no progress.
                UpdateState(module, ModuleDownloadStatus.Extracting, 95, "Extracting files...");

                // Ensure target directory exists
                System.IO.Directory.CreateDirectory(installPath);

                // Extract the downloaded file
                ZipFile.ExtractToDirectory(tempPath, installPath, true);

                // Installed is reached only when extraction returned without throwing.
                UpdateState(module, ModuleDownloadStatus.Installed, 100, "Installation complete");
            }
            finally
            {
                // Clean up temp file
                try { System.IO.File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Builds a new state object on each call, so a handler holding an earlier state never sees
        /// it change. The byte and speed fields default to 0 for steps that are not downloads.
        /// </summary>
        private void UpdateState(ModuleManager.ModuleType module, ModuleDownloadStatus status,
            double progress, string statusText, long bytesDownloaded = 0, long totalBytes = 0, double speed = 0)
        {
            var state = new ModuleDownloadState
            {
                Module = module,
                Status = status,
                Progress = progress,
                StatusText = statusText,
                BytesDownloaded = bytesDownloaded,
                TotalBytes = totalBytes,
                DownloadSpeed = speed
            };

            // The state is stored before the event is posted, so GetModuleState already returns it
            // when handlers run.
            _moduleStates[module] = state;

            // Raise event on UI thread
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Handlers run later, on the UI thread. If there is no WPF Application, the event
                // is never raised, but the state is still stored.
                ModuleStateChanged?.Invoke(this, new ModuleStateChangedEventArgs
                {
                    Module = module,
                    State = state
                });
            }));
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is GB, keeping up to two
        /// decimals. 1536 gives "1.5 KB" and 5,000,000 gives "4.77 MB"; larger values stay in GB,
        /// so 2 TiB prints "2048 GB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int suffixIndex = 0;

            while (size >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                size /= 1024;
                suffixIndex++;
            }

            return $"{size:0.##} {suffixes[suffixIndex]}";
        }
    }
}
