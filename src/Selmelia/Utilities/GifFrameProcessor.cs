/*
 * Splits an animated GIF into per-frame PNG files plus a JSON sidecar of size and delays, and
 * rebuilds an animated GIF from a directory of such PNGs. ExtractFramesAsync writes
 * frame_NNNNN.png files and gif_metadata.json. StitchFramesAsync later finds those same file
 * names, sorts them by path and takes each frame's delay from the passed AnimatedMediaInfo first
 * and from the sidecar second. GetInfoAsync and ExtractSingleFrameAsync only read a GIF. The async
 * methods decode whole images into memory as Rgba32 and do that work inside Task.Run.
 */
using System.IO;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Dithering;
using SixLabors.ImageSharp.Processing.Processors.Quantization;
using ISImage = SixLabors.ImageSharp.Image;

namespace Selmelia.Utilities;

/// <summary>
/// Handles GIF frame extraction and stitching for animated GIF editing.
/// </summary>
public class GifFrameProcessor
{
    /// <summary>
    /// Metadata stored alongside frames for GIF reconstruction.
    /// </summary>
    public class GifMetadata
    {
        public int FrameCount { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Milliseconds per frame, one entry per frame, after the same adjustment GetInfoAsync
        /// applies, so delays under 20 ms are stored as 100.
        /// </summary>
        public List<int> FrameDelaysMs { get; set; } = new();
        /// <summary>
        /// Copied from the source GIF's RepeatCount when frames are extracted.
        /// </summary>
        public int LoopCount { get; set; }
    }

    /// <summary>
    /// Gets animated media information from a GIF file.
    /// </summary>
    public async Task<AnimatedMediaInfo> GetInfoAsync(string gifPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(gifPath))
            throw new FileNotFoundException("GIF file not found", gifPath);

        return await Task.Run<AnimatedMediaInfo>(() =>
        {
            // The token is checked once before decoding; the load and the delay loop below do not
            // observe it.
            cancellationToken.ThrowIfCancellationRequested();

            using var image = ISImage.Load<Rgba32>(gifPath);
            var gifMetadata = image.Metadata.GetGifMetadata();

            var frameCount = image.Frames.Count;
            var delays = new List<int>();

            for (var i = 0; i < frameCount; i++)
            {
                var frameMetadata = image.Frames[i].Metadata.GetGifMetadata();
                // GIF frame delays are stored in hundredths of a second, so multiplying by 10
                // gives milliseconds, e.g. a FrameDelay of 4 becomes 40 ms.
                var delay = frameMetadata.FrameDelay * 10;
                // A FrameDelay of 0 or 1 (0 or 10 ms) is replaced with 100 ms, so a frame
                // declaring no delay counts as 10 fps in the averages below.
                if (delay < 20) delay = 100;
                delays.Add(delay);
            }

            // The empty check keeps Average from throwing on zero frames. For delays 40, 40 and
            // 100 the average is 60, giving an Fps of 16.67 and a Duration of 180 ms.
            var avgDelay = delays.Count > 0 ? delays.Average() : 100;
            var fps = 1000.0 / avgDelay;
            var totalDuration = delays.Sum();

            return new AnimatedMediaInfo
            {
                FilePath = gifPath,
                MediaType = AnimatedMediaType.Gif,
                FrameCount = frameCount,
                Fps = Math.Round(fps, 2),
                Duration = TimeSpan.FromMilliseconds(totalDuration),
                Width = image.Width,
                Height = image.Height,
                HasAudio = false,
                FrameDelaysMs = delays,
                OriginalExtension = Path.GetExtension(gifPath).ToLowerInvariant(),
                PreviewFrameIndex = frameCount / 2
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Extracts all frames from an animated GIF.
    /// </summary>
    public async Task ExtractFramesAsync(string gifPath, string outputDir,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(gifPath))
            throw new FileNotFoundException("GIF file not found", gifPath);

        if (!Directory.Exists(outputDir))
            Directory.CreateDirectory(outputDir);

        await Task.Run(async () =>
        {
            using var image = ISImage.Load<Rgba32>(gifPath);
            var frameCount = image.Frames.Count;

            var gifMetadata = image.Metadata.GetGifMetadata();

            var delays = new List<int>();
            for (var i = 0; i < frameCount; i++)
            {
                var frameMetadata = image.Frames[i].Metadata.GetGifMetadata();
                var delay = frameMetadata.FrameDelay * 10;
                if (delay < 20) delay = 100;
                delays.Add(delay);
            }

            var metadata = new GifMetadata
            {
                FrameCount = frameCount,
                Width = image.Width,
                Height = image.Height,
                FrameDelaysMs = delays,
                LoopCount = gifMetadata.RepeatCount
            };

            var metadataPath = Path.Combine(outputDir, "gif_metadata.json");
            // The sidecar is written before any frame, so a run cancelled partway leaves it next
            // to fewer PNGs than its FrameCount states.
            File.WriteAllText(metadataPath, JsonConvert.SerializeObject(metadata, Formatting.Indented));

            using var reconstructed = new Image<Rgba32>(image.Width, image.Height);
            reconstructed.Mutate(ctx => ctx.BackgroundColor(Color.Transparent));

            for (var i = 0; i < frameCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Copies frame i into its own single-frame image so it can be saved as a
                // standalone PNG.
                using var frameImage = image.Frames.CloneFrame(i);

                // Five-digit zero padding makes ordinal name order match frame order, e.g.
                // frame_00009 sorts before frame_00010, which StitchFramesAsync relies on.
                var outputPath = Path.Combine(outputDir, $"frame_{i:D5}.png");
                var encoder = new PngEncoder
                {
                    ColorType = PngColorType.RgbWithAlpha,
                    BitDepth = PngBitDepth.Bit8
                };

                await frameImage.SaveAsPngAsync(outputPath, encoder, cancellationToken);

                // Percent of frames written, truncated: the 3rd of 4 frames reports 75.
                var progressPercent = (int)((double)(i + 1) / frameCount * 100);
                progress?.Report(progressPercent);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Extracts a single frame from a GIF file (used for on-demand preview extraction).
    /// </summary>
    public async Task<string> ExtractSingleFrameAsync(string gifPath, int frameIndex, string outputPath,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(gifPath))
            throw new FileNotFoundException("GIF file not found", gifPath);

        await Task.Run(async () =>
        {
            using var image = ISImage.Load<Rgba32>(gifPath);

            // The range is checked only after decoding, because the frame count is known only
            // then.
            if (frameIndex < 0 || frameIndex >= image.Frames.Count)
                throw new ArgumentOutOfRangeException(nameof(frameIndex), $"Frame index {frameIndex} out of range (0-{image.Frames.Count - 1})");

            var outputDir = Path.GetDirectoryName(outputPath);
            // GetDirectoryName returns an empty string for a bare file name, in which case the
            // file goes to the current directory and nothing is created.
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                Directory.CreateDirectory(outputDir);

            using var frameImage = image.Frames.CloneFrame(frameIndex);
            var encoder = new PngEncoder
            {
                ColorType = PngColorType.RgbWithAlpha,
                BitDepth = PngBitDepth.Bit8
            };

            await frameImage.SaveAsPngAsync(outputPath, encoder, cancellationToken);
        }, cancellationToken);

        return outputPath;
    }

    /// <summary>
    /// Stitches edited frames back into an animated GIF.
    /// </summary>
    public async Task StitchFramesAsync(string framesDir, string outputPath, AnimatedMediaInfo info,
        string dithering = "Bayer", int maxColors = 256, int loopCount = 0, bool hasTransparency = false,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(framesDir))
            throw new DirectoryNotFoundException("Frames directory not found: " + framesDir);

        await Task.Run(async () =>
        {
            GifMetadata? metadata = null;
            // The sidecar is looked up in info.TempFramesDirectory when set, so edited frames in
            // framesDir can still use the delays saved at extraction.
            var metadataPath = Path.Combine(info.TempFramesDirectory ?? framesDir, "gif_metadata.json");
            if (File.Exists(metadataPath))
            {
                var json = File.ReadAllText(metadataPath);
                metadata = JsonConvert.DeserializeObject<GifMetadata>(json);
            }

            // Sorting by full path puts frames in numeric order only because the extracted names
            // are zero-padded and share one directory.
            var frameFiles = Directory.GetFiles(framesDir, "frame_*.png")
                .OrderBy(f => f)
                .ToList();

            if (frameFiles.Count == 0)
                throw new InvalidOperationException("No frame files found in output directory");

            // The first frame fixes the canvas size; every later frame with a different size is
            // resized to it.
            using var firstFrame = ISImage.Load<Rgba32>(frameFiles[0]);
            var gifWidth = firstFrame.Width;
            var gifHeight = firstFrame.Height;

            // The clone's root frame serves as frame 0 of the output, which is why the loop below
            // starts at index 1.
            using var outputImage = firstFrame.Clone();

            var gifMeta = outputImage.Metadata.GetGifMetadata();
            // Written as the GIF repeat count, where 0 means loop forever.
            gifMeta.RepeatCount = (ushort)loopCount;
            gifMeta.ColorTableMode = GifColorTableMode.Global;

            var firstFrameMeta = outputImage.Frames.RootFrame.Metadata.GetGifMetadata();

            // Delay precedence is the caller's per-frame list, then the sidecar, then 1000 / Fps,
            // then 100 ms; an Fps of 12.5 gives 80 ms.
            var firstDelay = 100;
            if (info.FrameDelaysMs != null && info.FrameDelaysMs.Count > 0)
                firstDelay = info.FrameDelaysMs[0];
            else if (metadata?.FrameDelaysMs != null && metadata.FrameDelaysMs.Count > 0)
                firstDelay = metadata.FrameDelaysMs[0];
            else if (info.Fps > 0)
                firstDelay = (int)(1000 / info.Fps);

            // Milliseconds go back to hundredths, floored at 2: 100 ms becomes 10, and 15 ms
            // becomes 1 and is raised to 2 (20 ms).
            firstFrameMeta.FrameDelay = Math.Max(2, firstDelay / 10);
            firstFrameMeta.DisposalMethod = GifDisposalMethod.RestoreToBackground;

            // Reports frame 0 as done, e.g. 25 when there are four files.
            progress?.Report((int)(1.0 / frameFiles.Count * 100));

            for (var i = 1; i < frameFiles.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                using var frameImage = ISImage.Load<Rgba32>(frameFiles[i]);

                if (frameImage.Width != gifWidth || frameImage.Height != gifHeight)
                    frameImage.Mutate(ctx => ctx.Resize(gifWidth, gifHeight));

                // AddFrame copies the loaded root frame into the output, so the returned frame's
                // metadata, not frameImage's, must receive the delay and disposal.
                var frameMeta = outputImage.Frames.AddFrame(frameImage.Frames.RootFrame);
                var gm = frameMeta.Metadata.GetGifMetadata();

                var delay = 100;
                // Each source is checked per index, so a caller list shorter than the frame count
                // falls through to the sidecar or Fps only for the missing frames.
                if (info.FrameDelaysMs != null && i < info.FrameDelaysMs.Count)
                    delay = info.FrameDelaysMs[i];
                else if (metadata?.FrameDelaysMs != null && i < metadata.FrameDelaysMs.Count)
                    delay = metadata.FrameDelaysMs[i];
                else if (info.Fps > 0)
                    delay = (int)(1000 / info.Fps);

                gm.FrameDelay = Math.Max(2, delay / 10);
                gm.DisposalMethod = GifDisposalMethod.RestoreToBackground;

                var progressPercent = (int)((double)(i + 1) / frameFiles.Count * 100);
                progress?.Report(progressPercent);
            }

            if (hasTransparency)
            {
                for (var i = 0; i < outputImage.Frames.Count; i++)
                {
                    outputImage.Frames[i].ProcessPixelRows(accessor =>
                    {
                        for (var y = 0; y < accessor.Height; y++)
                        {
                            var row = accessor.GetRowSpan(y);
                            for (var x = 0; x < row.Length; x++)
                            {
                                // GIF has no partial alpha, so pixels are thresholded: alpha 127
                                // becomes fully transparent black and alpha 128 becomes fully
                                // opaque with its colour kept.
                                if (row[x].A < 128)
                                    row[x] = new Rgba32(0, 0, 0, 0);
                                else
                                    row[x] = new Rgba32(row[x].R, row[x].G, row[x].B, 255);
                            }
                        }
                    });
                }
            }

            IQuantizer quantizer;
            // Names match case-insensitively; null, "none" or any unrecognised name falls to the
            // default Octree quantizer with no dithering, while the three named options use Wu
            // with that dither.
            switch (dithering?.ToLowerInvariant())
            {
                case "floydsteinberg":
                case "floyd-steinberg":
                    quantizer = new WuQuantizer(new QuantizerOptions
                    {
                        MaxColors = maxColors,
                        Dither = KnownDitherings.FloydSteinberg
                    });
                    break;
                case "bayer":
                    quantizer = new WuQuantizer(new QuantizerOptions
                    {
                        MaxColors = maxColors,
                        Dither = KnownDitherings.Bayer8x8
                    });
                    break;
                case "atkinson":
                    quantizer = new WuQuantizer(new QuantizerOptions
                    {
                        MaxColors = maxColors,
                        Dither = KnownDitherings.Atkinson
                    });
                    break;
                default:
                    quantizer = new OctreeQuantizer(new QuantizerOptions
                    {
                        MaxColors = maxColors,
                        Dither = null
                    });
                    break;
            }

            // Global mode builds one palette shared by all frames, capped at maxColors.
            var encoder = new GifEncoder
            {
                Quantizer = quantizer,
                ColorTableMode = GifColorTableMode.Global
            };

            var dirPath = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            await outputImage.SaveAsGifAsync(outputPath, encoder, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Checks if a file is an animated GIF.
    /// </summary>
    public static bool IsAnimatedGif(string gifPath)
    {
        if (!File.Exists(gifPath))
            return false;

        try
        {
            // The extension check comes first so that files not named .gif are never decoded.
            var ext = Path.GetExtension(gifPath).ToLowerInvariant();

            if (ext != ".gif")
                return false;

            using var image = ISImage.Load<Rgba32>(gifPath);
            // A single-frame GIF returns false; any decode failure lands in the catch and also
            // returns false.
            return image.Frames.Count > 1;
        }
        catch
        {
            return false;
        }
    }
}
