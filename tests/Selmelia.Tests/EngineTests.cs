/*
 * Runs the local background-removal engine, the watch folder, the foreground colour estimate and
 * the face detector on small synthetic images. Models are tiny ones placed by TestModels; each
 * test installs only the model it needs. Most tests draw a 96x96 blue photo with a red square and
 * check that the cut-out keeps the square and clears the surroundings. As in AnimatedMediaTests,
 * each instance points XDG_DATA_HOME at its own temporary folder, and the LocalAppData collection
 * keeps these environment changes from overlapping.
 */
using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Selmelia.Tests;

// The local ONNX engine as the tab and the watch folder call it (OnnxBackgroundRemover.ProcessImageAsync), on tiny
// models from TestModels; the foreground colour estimate of edge pixels; face detection.
// Settings live in a temporary %LocalAppData% with error reports off, so a failing model sends no mail.
[Collection("LocalAppData")]
public class EngineTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("engine").FullName;
    private readonly TestModels _models = new();

    private static readonly Rgba32 Red = new(255, 25, 25);
    private static readonly Rgba32 Blue = new(25, 50, 255);

    public EngineTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        var settingsDir = Directory.CreateDirectory(Path.Combine(_folder, AppConstants.ProductFolder)).FullName;
        File.WriteAllText(Path.Combine(settingsDir, "settings.json"), "{\"SendErrorReports\": false}");
    }

    public void Dispose()
    {
        // The models are disposed before the variable is cleared and the folder deleted.
        _models.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_folder, true);
    }

    // A red square (the subject) on a blue background.
    private string MakePhoto(string path)
    {
        using var photo = new Image<Rgba32>(96, 96, Blue);
        // The red square covers x and y from 24 to 71, so the centre (48, 48) is subject, while
        // (4, 4) and (90, 48) lie outside it.
        for (int y = 24; y < 72; y++)
            for (int x = 24; x < 72; x++)
                photo[x, y] = Red;
        photo.SaveAsPng(path);
        return path;
    }

    private static void AssertCutOut(string outputPath)
    {
        using var result = Image.Load<Rgba32>(outputPath);
        Assert.Equal((96, 96), (result.Width, result.Height));
        // The centre must come out exactly Red, with no change to its colour, and the two
        // background points must be fully transparent.
        Assert.Equal(Red, result[48, 48]);
        Assert.Equal(0, result[4, 4].A);
        Assert.Equal(0, result[90, 48].A);
    }

    [Fact]
    public async Task ProcessImage_WritesTheCutOutWithAlpha()
    {
        _models.BiRefNet();
        string input = MakePhoto(Path.Combine(_folder, "photo.png"));
        // GenerateOutputPath turns photo.png into photo_nobg.png under the out folder, as the
        // result's OutputPath asserts.
        string output = OnnxBackgroundRemover.GenerateOutputPath(input, Path.Combine(_folder, "out"));

        using var remover = new OnnxBackgroundRemover();
        var result = await remover.ProcessImageAsync(input, output, OnnxBackgroundRemover.Model.Quality, useGpu: false);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(Path.Combine(_folder, "out", "photo_nobg.png"), result.OutputPath);
        AssertCutOut(result.OutputPath);
    }

    [Fact]
    public async Task QualityModelMissing_UsesTheFastModel()
    {
        // Only the Ben2 model is installed. A request for Model.Quality must still succeed by
        // using it.
        _models.Ben2();
        string input = MakePhoto(Path.Combine(_folder, "photo.png"));

        using var remover = new OnnxBackgroundRemover();
        var result = await remover.ProcessImageAsync(input, Path.Combine(_folder, "out.png"), OnnxBackgroundRemover.Model.Quality, useGpu: false);

        Assert.True(result.Success, result.ErrorMessage);
        AssertCutOut(result.OutputPath);
    }

    [Fact]
    public async Task NoModel_FailsWithAMessage()
    {
        string input = MakePhoto(Path.Combine(_folder, "photo.png"));

        using var remover = new OnnxBackgroundRemover();
        // With no model installed, the call returns a failure with a message instead of throwing,
        // and no output file is written.
        var result = await remover.ProcessImageAsync(input, Path.Combine(_folder, "out.png"), useGpu: false);

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        Assert.False(File.Exists(Path.Combine(_folder, "out.png")));
    }

    [Fact]
    public async Task WatchFolder_CutsOutADroppedImage()
    {
        _models.BiRefNet();
        string inbox = Directory.CreateDirectory(Path.Combine(_folder, "inbox")).FullName;
        string outbox = Path.Combine(_folder, "outbox");
        // RunContinuationsAsynchronously keeps the rest of the test from running on the watcher's
        // event thread.
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        using var service = new WatchFolderService();
        // Whichever event fires first completes the task; later TrySet calls do nothing.
        service.FileProcessed += (_, output) => done.TrySetResult(output);
        service.FileProcessingFailed += (_, error) => done.TrySetException(new Exception(error));
        service.Start(inbox, outbox);

        // The photo is written only after Start, so the watcher sees it arrive in the inbox.
        MakePhoto(Path.Combine(inbox, "dropped.png"));

        // The 60-second limit turns a watcher that never reports into a timeout, not a hung test.
        string outputPath = await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(Path.Combine(outbox, "dropped_nobg.png"), outputPath);
        AssertCutOut(outputPath);
    }

    [Fact]
    public void ForegroundEstimate_TakesTheBackgroundOutOfEdgePixels()
    {
        // Subject (red) on the left, background (blue) on the right, a 9-pixel alpha ramp between them;
        // each ramp pixel shows the mix a·red + (1−a)·blue.
        using var image = new Image<Rgba32>(40, 8);
        using var mask = new Image<L8>(40, 8);
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 40; x++)
            {
                // Columns before 16 are fully subject and columns from 24 on are fully background.
                // At x = 20, a = 1 − 5/9 ≈ 0.444, so alpha is 113 and the pixel starts near (127,
                // 36, 152).
                float a = x < 16 ? 1f : x >= 24 ? 0f : 1f - (x - 15) / 9f;
                byte alpha = (byte)Math.Round(a * 255);
                mask[x, y] = new L8(alpha);
                image[x, y] = new Rgba32(
                    (byte)(a * Red.R + (1 - a) * Blue.R),
                    (byte)(a * Red.G + (1 - a) * Blue.G),
                    (byte)(a * Red.B + (1 - a) * Blue.B),
                    alpha);
            }
        var before = image[20, 4];

        ForegroundColorEstimator.EstimateForeground(image, mask, 2, 8);

        var after = image[20, 4];
        // Estimating the foreground should move the ramp pixel toward red by more than 40 in both
        // red and blue. Its alpha must not change.
        Assert.True(after.R > before.R + 40, $"red {before.R} → {after.R}");
        Assert.True(after.B < before.B - 40, $"blue {before.B} → {after.B}");
        Assert.Equal(before.A, after.A);
        // x = 5 has alpha 1 and must stay exactly Red; x = 35 has alpha 0 and keeps Blue's blue
        // value.
        Assert.Equal(Red, image[5, 4]);
        Assert.Equal(Blue.B, image[35, 4].B);
    }

    [Fact]
    public async Task FaceDetector_KeepsConfidentFaces_AndMergesOverlappingOnes()
    {
        // Each tuple gives four box fractions and a confidence. The second box nearly covers the
        // first, and the last has a low confidence of 0.30.
        _models.FaceDetector(
            (0.10f, 0.10f, 0.30f, 0.40f, 0.95f),
            (0.11f, 0.10f, 0.31f, 0.41f, 0.90f), // the same face again
            (0.60f, 0.20f, 0.80f, 0.50f, 0.85f),
            (0.40f, 0.60f, 0.50f, 0.70f, 0.30f)); // not confident
        using var image = new Image<Rgba32>(64, 48, Blue);

        using var detector = new FaceDetector();
        var result = await detector.DetectFacesAsync(image);

        Assert.True(result.Success, result.ErrorMessage);
        // Only 0.95 and 0.85 survive, in that order: the 0.90 overlap is merged into the 0.95 box
        // and the 0.30 box is dropped.
        Assert.Equal(new[] { 0.95f, 0.85f }, result.Faces.Select(f => f.Confidence));
        // On 64x48, the first box is 0.10·64 = 6.4, 0.10·48 = 4.8, 0.20·64 = 12.8 wide and 0.30·48
        // = 14.4 high. Cut down to whole pixels, that gives (6, 4, 12, 14).
        Assert.Equal(new Rectangle(6, 4, 12, 14), result.Faces[0].ToPixelRect(64, 48));
    }
}
