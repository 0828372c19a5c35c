using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Utilities;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Background service that watches a folder for new images and auto-processes them.
    /// </summary>
    public class WatchFolderService : IDisposable
    {
        /// <summary>
        /// Entries are compared with the lower-cased extension, so they must stay lower case and
        /// keep the leading dot.
        /// </summary>
        private static readonly string[] SupportedExtensions = 
            { ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".heic", ".heif" };

        private FileSystemWatcher _watcher;
        private CancellationTokenSource _cts;
        private Task _processingTask;
        private bool _isRunning;
        /// <summary>
        /// Watcher callbacks fill this queue from thread-pool threads and the single processing
        /// task drains it, so it has to be a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<string> _fileQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Event raised when a file is detected and processing starts.
        /// </summary>
        public event Action<string> FileProcessingStarted;

        /// <summary>
        /// Event raised when a file is successfully processed.
        /// </summary>
        public event Action<string, string> FileProcessed; // inputPath, outputPath

        /// <summary>
        /// Event raised when processing fails.
        /// </summary>
        public event Action<string, string> FileProcessingFailed; // inputPath, errorMessage

        /// <summary>
        /// Event raised when the service status changes.
        /// </summary>
        public event Action<bool> StatusChanged; // isRunning

        /// <summary>
        /// Whether the service is currently running.
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// The folder being watched.
        /// </summary>
        public string InputFolder { get; private set; }

        /// <summary>
        /// The output folder for processed images.
        /// </summary>
        public string OutputFolder { get; private set; }

        /// <summary>
        /// Whether to process subfolders.
        /// </summary>
        public bool PreserveStructure { get; set; }

        /// <summary>
        /// Start watching a folder for new images.
        /// </summary>
        /// <param name="inputFolder">Folder to watch for new images</param>
        /// <param name="outputFolder">Folder to save processed images</param>
        /// <param name="preserveStructure">Maintain subfolder structure</param>
        public void Start(string inputFolder, string outputFolder, bool preserveStructure = false)
        {
            // Stopping first lets Start be called again to switch folders. Subscribers then see
            // StatusChanged(false) before StatusChanged(true).
            Stop();

            if (!Directory.Exists(inputFolder))
                throw new DirectoryNotFoundException($"Input folder not found: {inputFolder}");

            Directory.CreateDirectory(outputFolder);

            InputFolder = inputFolder;
            OutputFolder = outputFolder;
            PreserveStructure = preserveStructure;

            _cts = new CancellationTokenSource();

            // Set up file system watcher
            _watcher = new FileSystemWatcher(inputFolder)
            {
                EnableRaisingEvents = true,
                IncludeSubdirectories = preserveStructure,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime
            };

            _watcher.Created += OnFileCreated;
            // Renames are watched too, so a file written under another name and then renamed to an
            // image extension is still picked up.
            _watcher.Renamed += OnFileRenamed;

            // Start the processing task
            _processingTask = Task.Run(() => ProcessQueue(_cts.Token));

            _isRunning = true;
            StatusChanged?.Invoke(true);
        }

        /// <summary>
        /// Stop watching the folder.
        /// </summary>
        public void Stop()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Created -= OnFileCreated;
                _watcher.Renamed -= OnFileRenamed;
                _watcher.Dispose();
                _watcher = null;
            }

            // Cancelling before the wait lets the loop leave its one-second idle delay instead of
            // running out the timeout.
            _cts?.Cancel();

            if (_processingTask != null)
            {
                try
                {
                    // Waits at most five seconds, and the task reference is dropped either way.
                    // Any fault or cancellation the task ends with is swallowed below.
                    _processingTask.Wait(TimeSpan.FromSeconds(5));
                }
                catch { }
                _processingTask = null;
            }

            _cts?.Dispose();
            _cts = null;

            _isRunning = false;
            StatusChanged?.Invoke(false);
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            if (IsSupportedImage(e.FullPath))
            {
                // This runs on a watcher thread, so it only enqueues. The processing task does the
                // actual work.
                _fileQueue.Enqueue(e.FullPath);
            }
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            if (IsSupportedImage(e.FullPath))
            {
                _fileQueue.Enqueue(e.FullPath);
            }
        }

        private bool IsSupportedImage(string path)
        {
            // A path with no extension gives an empty string and is rejected.
            string ext = Path.GetExtension(path)?.ToLowerInvariant();
            return !string.IsNullOrEmpty(ext) && Array.Exists(SupportedExtensions, e => e == ext);
        }

        private async Task ProcessQueue(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Files are handled one at a time, in the order the events arrived.
                if (_fileQueue.TryDequeue(out string filePath))
                {
                    // Wait a bit for the file to finish writing
                    await Task.Delay(500, token);

                    await ProcessFile(filePath, token);
                }
                else
                {
                    // No files in queue, wait before checking again
                    try
                    {
                        await Task.Delay(1000, token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        private async Task ProcessFile(string inputPath, CancellationToken token)
        {
            // The file may have been deleted or renamed away during the settle delay. It is then
            // skipped without raising any event.
            if (!File.Exists(inputPath)) return;

            try
            {
                // This event and the ones below are raised on the background processing task, not
                // the UI thread. UI handlers must marshal their work themselves.
                FileProcessingStarted?.Invoke(inputPath);

                // Wait for file to be fully written (retry logic)
                for (int retry = 0; retry < 10; retry++)
                {
                    try
                    {
                        // The open with FileShare.None succeeds only while no other handle is
                        // open, so a writer still holding the file makes it throw. There are up to
                        // ten tries 500 ms apart, about five seconds in all.
                        using (File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            break; // File is fully written and accessible
                        }
                    }
                    catch (IOException)
                    {
                        await Task.Delay(500, token);
                    }
                }

                // Generate output path
                string outputPath = GetOutputPath(inputPath);

                // Ensure output directory exists
                string outputDir = Path.GetDirectoryName(outputPath);
                Directory.CreateDirectory(outputDir);

                // Process the image using the ONNX background remover
                using var remover = new OnnxBackgroundRemover();
                // Settings are read again for every file, so a change takes effect from the next
                // file on.
                var settings = UserSettings.LoadSettings();
                var result = await remover.ProcessImageAsync(
                    inputPath: inputPath,
                    outputPath: outputPath,
                    model: OnnxBackgroundRemover.Model.Quality, // Default to Quality model
                    edgeSettings: null,
                    useGpu: settings.EnableGPUAcceleration,
                    progress: null,
                    maskCombineMode: OnnxBackgroundRemover.MaskCombineMode.AIOnly,
                    cancellationToken: token,
                    maxResolution: settings.BiRefNetMaxResolution,
                    comfortMode: settings.ComfortMode);

                // A null result counts as a failure reported as "Unknown error".
                if (result != null && result.Success)
                {
                    FileProcessed?.Invoke(inputPath, outputPath);
                }
                else
                {
                    FileProcessingFailed?.Invoke(inputPath, result?.ErrorMessage ?? "Unknown error");
                }
            }
            catch (Exception ex)
            {
                FileProcessingFailed?.Invoke(inputPath, ex.Message);
            }
        }

        private string GetOutputPath(string inputPath)
        {
            // Every output is PNG whatever the input format. For example, photo.jpg becomes
            // photo_nobg.png.
            string outputName = Path.GetFileNameWithoutExtension(inputPath) + "_nobg.png";

            if (PreserveStructure && !string.IsNullOrEmpty(InputFolder))
            {
                // Calculate relative path and maintain structure
                string relativePath = Path.GetDirectoryName(Path.GetRelativePath(InputFolder, inputPath)) ?? "";
                // Example: with folder in watched, in\a\b.jpg gives relative path a\b.jpg and
                // directory a, so the output is out\a\b_nobg.png. A file in the root gives an
                // empty directory part.
                return Path.Combine(OutputFolder, relativePath, outputName);
            }

            return Path.Combine(OutputFolder, outputName);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
