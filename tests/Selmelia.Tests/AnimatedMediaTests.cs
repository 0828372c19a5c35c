/*
 * Runs animated and still media through the same steps the tab uses. The tests build small GIF,
 * video and AVIF files on disk, then load them with AnimatedMediaProcessor. Where frames are
 * involved, they are extracted into the info's temporary folders and stitched back with
 * GifFrameProcessor or FFmpegProcessor, and the frame counts and sizes of the result are checked.
 * The constructor points XDG_DATA_HOME at a fresh temporary folder holding a settings file, and
 * Dispose clears the variable and deletes the folder. Video input is made by running the ffmpeg
 * executable found on the PATH through the Ffmpeg helper.
 */
using System.Diagnostics;
using ImageMagick;
using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Selmelia.Tests;

// Animated GIF and video as the tab loads them (AnimatedMediaProcessor), split into frames and stitched back
// by GifFrameProcessor / FFmpegProcessor the way ProcessAllFramesAsync does; still AVIF conversion; load errors.
// (ProcessAllFramesAsync itself takes FrameProcessingSettings, which holds a WPF Color: its steps are run here.)
// Settings live in a temporary %LocalAppData% with error reports off, as in EngineTests.
[Collection("LocalAppData")]
public class AnimatedMediaTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder for settings,
    /// inputs and outputs, and Dispose removes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("animated").FullName;

    public AnimatedMediaTests()
    {
        // Environment variables are process-wide, which is why this class sits in the LocalAppData
        // collection: xUnit does not run that collection's tests in parallel with each other.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        var settingsDir = Directory.CreateDirectory(Path.Combine(_folder, AppConstants.ProductFolder)).FullName;
        File.WriteAllText(Path.Combine(settingsDir, "settings.json"), "{\"SendErrorReports\": false}");
    }

    public void Dispose()
    {
        // Clearing the variable before deleting the folder keeps later code from reading settings
        // out of a folder that no longer exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Gif_LoadsExtractsAndStitchesBack()
    {
        string gifPath = Path.Combine(_folder, "in.gif");
        // The red root frame plus the frames added for i = 1, 2 and 3 (blue, red, blue) make four
        // frames. That count is asserted after loading, after extraction and after stitching.
        using (var gif = new Image<Rgba32>(40, 30, Color.Red))
        {
            for (int i = 1; i < 4; i++)
                gif.Frames.AddFrame(new Image<Rgba32>(40, 30, i % 2 == 0 ? Color.Red : Color.Blue).Frames.RootFrame);
            gif.Save(gifPath, new GifEncoder());
        }

        using var processor = new AnimatedMediaProcessor();
        using var info = await processor.LoadMediaAsync(gifPath);
        Assert.Equal(AnimatedMediaType.Gif, info.MediaType);
        Assert.Equal(4, info.FrameCount);

        await processor.ExtractAllFramesAsync(info);
        // Extraction writes one frame_*.png per frame into TempFramesDirectory, so 4 frames give 4
        // files.
        Assert.Equal(4, Directory.GetFiles(info.TempFramesDirectory, "frame_*.png").Length);

        string outPath = Path.Combine(_folder, "out.gif");
        await new GifFrameProcessor().StitchFramesAsync(info.TempFramesDirectory, outPath, info, hasTransparency: true);
        using var result = Image.Load<Rgba32>(outPath);
        Assert.Equal(4, result.Frames.Count);
        Assert.Equal((40, 30), (result.Width, result.Height));
    }

    [Fact]
    public async Task Video_LoadsExtractsAndStitchesBackWithAudio()
    {
        string videoPath = Path.Combine(_folder, "in.mp4");
        // testsrc at 10 frames per second for 1 second gives the 10 frames expected below. The
        // sine source adds an audio stream so HasAudio is true, and -shortest ends the file with
        // the shorter input.
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=64x48:rate=10:duration=1", "-f", "lavfi", "-i", "sine=duration=1",
            "-pix_fmt", "yuv420p", "-shortest", videoPath);

        using var processor = new AnimatedMediaProcessor();
        using var info = await processor.LoadMediaAsync(videoPath);
        Assert.Equal(AnimatedMediaType.Video, info.MediaType);
        Assert.Equal((10, 64, 48, true), (info.FrameCount, info.Width, info.Height, info.HasAudio));

        // Asks for frame 5 of the 10; the preview must keep the video's 64x48 size.
        string preview = await processor.ExtractPreviewFrameAsync(info, 5);
        using (var frame = Image.Load<Rgba32>(preview))
            Assert.Equal((64, 48), (frame.Width, frame.Height));

        await processor.ExtractAllFramesAsync(info);
        Assert.Equal(10, Directory.GetFiles(info.TempFramesDirectory, "frame_*.png").Length);

        var ffmpeg = new FFmpegProcessor();
        // A non-null path means an audio track was written. It is passed into stitching so that
        // the rebuilt video has audio again.
        string? audio = await ffmpeg.ExtractAudioAsync(videoPath, Path.Combine(_folder, "audio.aac"), CancellationToken.None);
        Assert.NotNull(audio);

        string outPath = Path.Combine(_folder, "out.mp4");
        await ffmpeg.StitchFramesAsync(info.TempFramesDirectory, audio, outPath, info, null, CancellationToken.None);
        // Probing the stitched file must give the same frame count, size and audio flag as the
        // input, which shows nothing was lost on the round trip.
        var result = await ffmpeg.ProbeMediaAsync(outPath);
        Assert.Equal((10, 64, 48, true), (result.FrameCount, result.Width, result.Height, result.HasAudio));
    }

    [Fact]
    public async Task Gif_BackgroundRemovedOnEveryFrame_StitchesToTransparentGif()
    {
        using var models = new TestModels();
        // Installs the BiRefNet test model, the one that answers for Model.Quality below.
        models.BiRefNet();

        // A red subject moving over a blue background
        string gifPath = Path.Combine(_folder, "subject.gif");
        // A new Image starts with one blank root frame. Three frames are added after it, and the
        // blank one is removed below, leaving exactly 3.
        using (var gif = new Image<Rgba32>(48, 48))
        {
            for (int i = 0; i < 3; i++)
            {
                using var frame = new Image<Rgba32>(48, 48, new Rgba32(25, 50, 255));
                // Frame i gets a red block over y 12 to 35 and x from 4 + 8i up to 23 + 8i. For
                // example, frame 2 covers x 20 to 39, so the subject moves 8 pixels per frame.
                for (int y = 12; y < 36; y++)
                    for (int x = 4 + i * 8; x < 24 + i * 8; x++)
                        frame[x, y] = new Rgba32(255, 25, 25);
                gif.Frames.AddFrame(frame.Frames.RootFrame);
            }
            gif.Frames.RemoveFrame(0);
            gif.Save(gifPath, new GifEncoder());
        }

        using var remover = new OnnxBackgroundRemover();
        using var processor = new AnimatedMediaProcessor(remover);
        using var info = await processor.LoadMediaAsync(gifPath);
        await processor.ExtractAllFramesAsync(info);
        // The model is loaded only after the frames are extracted, and a false return fails the
        // test here rather than on the first frame.
        Assert.True(await remover.LoadModelAsync(OnnxBackgroundRemover.Model.Quality, false, null, CancellationToken.None, comfortMode: true));

        for (int i = 0; i < info.FrameCount; i++)
        {
            // Each extracted frame is cut out from GetFramePath(i) into GetOutputFramePath(i). The
            // AIOnly mode uses only the model's mask.
            var result = await remover.ProcessImageAsync(info.GetFramePath(i), info.GetOutputFramePath(i),
                OnnxBackgroundRemover.Model.Quality, new OnnxBackgroundRemover.EdgeSettings(), false,
                progress: null, maskCombineMode: OnnxBackgroundRemover.MaskCombineMode.AIOnly, externalMask: null,
                cancellationToken: CancellationToken.None, maxResolution: 2048, comfortMode: true);
            Assert.True(result.Success, result.ErrorMessage);
        }

        string outPath = Path.Combine(_folder, "subject_nobg.gif");
        // Stitches from TempOutputFramesDirectory, the cut-out frames, not the originals.
        await new GifFrameProcessor().StitchFramesAsync(info.TempOutputFramesDirectory, outPath, info, "none", hasTransparency: true);
        using var output = Image.Load<Rgba32>(outPath);
        Assert.Equal(3, output.Frames.Count);
        for (int i = 0; i < 3; i++)
        {
            // (46, 2) lies above row 12 on every frame, so it must be transparent. (14 + 8i, 24)
            // sits inside frame i's block; for frame 2 that is x 30 against the block's 20 to 39.
            Assert.Equal(0, output.Frames[i][46, 2].A);          // background
            Assert.Equal(255, output.Frames[i][14 + i * 8, 24].A); // subject
        }
    }

    [Fact]
    public async Task StillAvif_ConvertsToPngOfSameSize()
    {
        string avifPath = Path.Combine(_folder, "still.avif");
        // The odd 33x21 size checks that conversion keeps the exact dimensions.
        using (var avif = new MagickImage(MagickColors.Green, 33, 21))
            avif.Write(avifPath, MagickFormat.Avif);

        string png = await AvifConverter.ConvertToTempPngAsync(avifPath);
        using var image = Image.Load<Rgba32>(png);
        Assert.Equal((33, 21), (image.Width, image.Height));
        // The converter writes to a temporary file, so the test deletes it itself.
        File.Delete(png);
    }

    [Fact]
    public async Task MissingOrUnreadableInput_ReportsTheError()
    {
        using var processor = new AnimatedMediaProcessor();
        // A path that does not exist fails with FileNotFoundException before any decoding is
        // tried.
        await Assert.ThrowsAsync<FileNotFoundException>(() => processor.LoadMediaAsync(Path.Combine(_folder, "none.mp4")));

        string badVideo = Path.Combine(_folder, "bad.mp4");
        File.WriteAllText(badVideo, "not a video");
        // Text saved as .mp4 fails while being read as video, and the exception message carries
        // the "Invalid data" text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => processor.LoadMediaAsync(badVideo));
        Assert.Contains("Invalid data", error.Message);

        string badGif = Path.Combine(_folder, "bad.gif");
        File.WriteAllText(badGif, "not a gif");
        // For a broken .gif, the exception comes through as ImageSharp's
        // UnknownImageFormatException rather than being wrapped.
        await Assert.ThrowsAsync<UnknownImageFormatException>(() => processor.LoadMediaAsync(badGif));

        string text = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(text, "text");
        // A file that is neither GIF nor video is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => processor.LoadMediaAsync(text));
    }

    private static void Ffmpeg(params string[] args)
    {
        // Standard error is read to the end before WaitForExit, so a full pipe cannot stall
        // ffmpeg. Its text becomes the assertion message if the exit code is not zero.
        var startInfo = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // -y lets ffmpeg overwrite an existing output, and -v error limits its output to errors.
        // ArgumentList passes each argument as one item without quoting.
        foreach (var arg in new[] { "-y", "-v", "error" }.Concat(args))
            startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }
}
