/*
 * Drives the external ffmpeg and ffprobe programs as child processes. It probes a video into an
 * AnimatedMediaInfo, writes one frame or all frames as numbered PNGs, copies out the audio track,
 * and rebuilds a video from the frame files with optional audio. Every tool call goes through
 * RunAsync, which passes the arguments one by one, reads standard output line by line for
 * progress, and turns a nonzero exit code into an exception carrying the error text. Extraction
 * and stitching both number frames from 0 with five digits, so the output of one is the input of
 * the other. EnsureAvailableAsync can unpack bundled archives before first use.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selmelia.Utilities;

/// <summary>
/// Handles video frame extraction and stitching through the FFmpeg program
/// (resources/ffmpeg/ffmpeg.exe beside the app on Windows, ffmpeg/ffprobe on PATH elsewhere).
/// </summary>
public class FFmpegProcessor
{
    /// <summary>
    /// Folder searched for bundled .7z archives, which are also extracted into it.
    /// </summary>
    private static string FFmpegDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "ffmpeg");

    /// <summary>
    /// On Windows the path comes from ModuleManager; elsewhere the bare name is resolved through
    /// PATH when a process starts.
    /// </summary>
    private static string FFmpegPath => OperatingSystem.IsWindows()
        ? ModuleManager.GetModuleExecutablePath(ModuleManager.ModuleType.FFmpeg)!
        : "ffmpeg";

    /// <summary>
    /// On Windows, ffprobe is expected in the same folder as ffmpeg.
    /// </summary>
    private static string FFprobePath => OperatingSystem.IsWindows()
        ? Path.Combine(Path.GetDirectoryName(FFmpegPath)!, "ffprobe.exe")
        : "ffprobe";

    /// <summary>
    /// Checks whether the FFmpeg and FFprobe executables can be found.
    /// </summary>
    public static bool IsAvailable()
    {
        if (OperatingSystem.IsWindows())
            return File.Exists(FFmpegPath) && File.Exists(FFprobePath);

        // Outside Windows each PATH entry is searched. Both tools must be found, though they may
        // be in different folders.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return new[] { FFmpegPath, FFprobePath }.All(exe => dirs.Any(dir => File.Exists(Path.Combine(dir, exe))));
    }

    /// <summary>
    /// Makes FFmpeg available, extracting the bundled archive in resources/ffmpeg/ when needed.
    /// </summary>
    public static async Task<bool> EnsureAvailableAsync()
    {
        if (IsAvailable())
            return true;

        if (Directory.Exists(FFmpegDirectory))
        {
            // Each archive is extracted into the folder and deleted when that works; whether the
            // tools are now usable is decided only by the check that follows.
            foreach (var archivePath in Directory.GetFiles(FFmpegDirectory, "*.7z"))
                await Task.Run(() => ArchiveHelper.ExtractAndCleanup(archivePath, FFmpegDirectory));
        }

        return IsAvailable();
    }

    /// <summary>
    /// Gets animated media information from a video file.
    /// </summary>
    public async Task<AnimatedMediaInfo> ProbeMediaAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(videoPath))
            throw new FileNotFoundException("Video file not found", videoPath);

        // ffprobe prints the streams and the container format as JSON on standard output; -v error
        // limits its logging to errors.
        var json = await RunAsync(FFprobePath,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", videoPath],
            cancellationToken);

        var probe = JObject.Parse(json);
        var streams = probe["streams"] as JArray ?? new JArray();
        // The first video stream is used, and a file with only audio streams is rejected.
        var video = streams.FirstOrDefault(s => (string?)s["codec_type"] == "video")
            ?? throw new InvalidOperationException("No video stream found in " + Path.GetFileName(videoPath));

        // Rates are fractions such as 30000/1001 (about 29.97). avg_frame_rate is tried first,
        // then r_frame_rate, then 30.
        var fps = ParseRate((string?)video["avg_frame_rate"]);
        if (fps <= 0) fps = ParseRate((string?)video["r_frame_rate"]);
        if (fps <= 0) fps = 30;

        // Duration is read from the container first and from the stream otherwise; if neither
        // parses, seconds stays 0.
        double.TryParse((string?)probe["format"]?["duration"] ?? (string?)video["duration"],
            NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);

        // When nb_frames is missing or not positive, the count is estimated from duration and
        // rate, for example 10.5 s at 24 fps gives 252, with at least 1.
        if (!int.TryParse((string?)video["nb_frames"], out var frameCount) || frameCount <= 0)
            frameCount = Math.Max(1, (int)Math.Round(seconds * fps));

        // The preview is the middle frame, so 252 frames gives index 126; Fps is rounded to two
        // decimals.
        return new AnimatedMediaInfo
        {
            FilePath = videoPath,
            MediaType = AnimatedMediaType.Video,
            FrameCount = frameCount,
            Fps = Math.Round(fps, 2),
            Duration = TimeSpan.FromSeconds(seconds),
            Width = (int?)video["width"] ?? 0,
            Height = (int?)video["height"] ?? 0,
            HasAudio = streams.Any(s => (string?)s["codec_type"] == "audio"),
            OriginalExtension = Path.GetExtension(videoPath).ToLowerInvariant(),
            PreviewFrameIndex = frameCount / 2
        };
    }

    /// <summary>
    /// Extracts a single frame from a video file (used for on-demand preview extraction).
    /// </summary>
    public async Task ExtractSingleFrameAsync(string videoPath, int frameIndex, double fps, string outputPath,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(videoPath))
            throw new FileNotFoundException("Video file not found", videoPath);

        var outputDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            Directory.CreateDirectory(outputDir);

        // Seeks by time, so frame 90 at 30 fps gives -ss 3 and frame 1 at 29.97 gives 0.033. A
        // rate of 0 or less seeks to the start. Invariant culture keeps the dot as the decimal
        // separator.
        var seconds = fps > 0 ? frameIndex / fps : 0;
        await RunAsync(FFmpegPath,
            ["-y", "-v", "error", "-ss", seconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", videoPath,
             "-frames:v", "1", outputPath],
            cancellationToken);
    }

    /// <summary>
    /// Extracts all frames of a video as frame_00000.png, frame_00001.png...
    /// </summary>
    public async Task ExtractFramesAsync(string videoPath, string outputDir, int frameCount,
        IProgress<int>? progress, CancellationToken cancellationToken)
    {
        if (!File.Exists(videoPath))
            throw new FileNotFoundException("Video file not found", videoPath);

        if (!Directory.Exists(outputDir))
            Directory.CreateDirectory(outputDir);

        // -progress pipe:1 makes ffmpeg write key=value lines such as frame=42 to standard output,
        // which RunAsync hands to ReportFrameProgress; -start_number 0 makes the first file
        // frame_00000.png.
        await RunAsync(FFmpegPath,
            ["-y", "-v", "error", "-progress", "pipe:1", "-nostats", "-i", videoPath,
             "-start_number", "0", Path.Combine(outputDir, "frame_%05d.png")],
            cancellationToken, line => ReportFrameProgress(line, frameCount, progress));
    }

    /// <summary>
    /// Extracts the audio track of a video. Returns the audio file path, or null when nothing was written.
    /// </summary>
    public async Task<string?> ExtractAudioAsync(string videoPath, string audioOutputPath, CancellationToken cancellationToken)
    {
        // -vn drops the video, and ffmpeg picks the audio format from the output extension.
        await RunAsync(FFmpegPath,
            ["-y", "-v", "error", "-i", videoPath, "-vn", audioOutputPath],
            cancellationToken);

        return File.Exists(audioOutputPath) ? audioOutputPath : null;
    }

    /// <summary>
    /// Stitches edited frames back into a video of the container named by the output extension,
    /// with the audio track when there is one.
    /// </summary>
    public async Task StitchFramesAsync(string framesDir, string? inputAudioPath, string outputPath, AnimatedMediaInfo info,
        IProgress<int>? progress, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(framesDir))
            throw new DirectoryNotFoundException("Frames directory not found: " + framesDir);

        // Progress here is measured against the frame files on disk, not against info.FrameCount.
        var frameCount = Directory.GetFiles(framesDir, "frame_*.png").Length;
        if (frameCount == 0)
            throw new InvalidOperationException("No frame files found in output directory");

        var dirPath = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
            Directory.CreateDirectory(dirPath);

        var fps = info.Fps > 0 ? info.Fps : 30;
        var extension = Path.GetExtension(outputPath).ToLowerInvariant();
        // Audio is added only for mp4, mov and webm; for any other extension, such as gif, the
        // audio path is ignored.
        var withAudio = !string.IsNullOrEmpty(inputAudioPath) && File.Exists(inputAudioPath)
            && extension is ".mp4" or ".mov" or ".webm";

        var args = new List<string>
        {
            "-y", "-v", "error", "-progress", "pipe:1", "-nostats",
            "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-start_number", "0",
            "-i", Path.Combine(framesDir, "frame_%05d.png")
        };
        // The -map options take the video from the frame input and the audio from the second
        // input, and -shortest ends the output with the shorter of the two.
        if (withAudio)
            args.AddRange(["-i", inputAudioPath!, "-map", "0:v", "-map", "1:a", "-shortest"]);
        // yuv420p needs even dimensions, so each side is rounded down to an even number; for
        // example, 641x481 becomes 640x480.
        if (extension is ".mp4" or ".mov")
            args.AddRange(["-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2", "-pix_fmt", "yuv420p"]);
        args.Add(outputPath);

        await RunAsync(FFmpegPath, args, cancellationToken, line => ReportFrameProgress(line, frameCount, progress));
    }

    private static void ReportFrameProgress(string line, int frameCount, IProgress<int>? progress)
    {
        // Only frame= lines count. For example, frame=126 of 252 reports 50, capped at 100. Other
        // keys and a zero frame count report nothing.
        if (progress != null && frameCount > 0 && line.StartsWith("frame=") && int.TryParse(line.AsSpan(6), out var frame))
            progress.Report(Math.Min(100, (int)((double)frame / frameCount * 100)));
    }

    private static double ParseRate(string? rate)
    {
        // Returns 0 for missing text, text that is not in num/den form, or a zero denominator such
        // as 0/0, so that callers can fall back to another rate.
        var parts = (rate ?? "").Split('/');
        if (parts.Length == 2 &&
            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num) &&
            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den) && den > 0)
            return num / den;
        return 0;
    }

    /// <summary>
    /// Runs an FFmpeg tool, returns its standard output and throws with its error output when it fails.
    /// </summary>
    private static async Task<string> RunAsync(string fileName, IEnumerable<string> arguments,
        CancellationToken cancellationToken, Action<string>? onOutputLine = null)
    {
        // Redirecting the streams requires UseShellExecute to be false, and no console window is
        // opened.
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each argument on its own, so paths with spaces need no manual
        // quoting.
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start " + fileName);
        // Cancellation kills the process tree, and the empty catch covers a process that has
        // already exited.
        using var registration = cancellationToken.Register(() =>
        {
            try { process.Kill(true); } catch { }
        });

        // Standard error is drained while standard output is read, so neither pipe can fill up and
        // stall the child process.
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = new StringBuilder();
        string? line;
        while ((line = await process.StandardOutput.ReadLineAsync()) != null)
        {
            output.AppendLine(line);
            onOutputLine?.Invoke(line);
        }
        var error = await errorTask;
        // Both streams have ended by now; waiting for exit makes ExitCode available.
        await process.WaitForExitAsync();

        // A killed run surfaces as OperationCanceledException rather than as a failure by exit
        // code.
        cancellationToken.ThrowIfCancellationRequested();
        // The message names the tool, as in "ffmpeg failed:", followed by its trimmed error
        // output.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"{Path.GetFileNameWithoutExtension(fileName)} failed: {error.Trim()}");

        return output.ToString();
    }
}
