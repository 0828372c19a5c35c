/*
 * Checks the ImageSharp and archive code behind saving and exporting. Covered are output file
 * names, zip and 7z extraction, passport, product and sticker images built from a cut-out subject,
 * and HEIC conversion. The subject images come from Subject, a transparent canvas with an opaque
 * red rectangle. Colour checks use IsRed's loose thresholds so that resampled pixels still count.
 * Each test instance gets its own temporary folder, deleted in Dispose.
 */
using Selmelia.Utilities;
using SharpCompress.Common;
using SharpCompress.Writers;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Selmelia.Tests;

// Save/export: output file names, archive input, passport and product photos, stickers and HEIC input.
// The dialogs are WPF; these go through the ImageSharp code they call.
public class ExportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("export_tests_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Transparent canvas with an opaque red rectangle.
    private static Image<Rgba32> Subject(int w, int h, Rectangle red)
    {
        // A new Rgba32 image starts with every pixel zero, so everything outside the rectangle is
        // fully transparent.
        var image = new Image<Rgba32>(w, h);
        for (int y = red.Top; y < red.Bottom; y++)
            for (int x = red.Left; x < red.Right; x++)
                image[x, y] = new Rgba32(255, 0, 0, 255);
        return image;
    }

    /// <summary>
    /// The loose bounds accept red pixels softened by scaling, as long as they stay clearly red and
    /// mostly opaque.
    /// </summary>
    private static bool IsRed(Rgba32 p) => p.R > 200 && p.G < 60 && p.B < 60 && p.A > 200;

    [Fact]
    public void FileNameFormatter_FillsThePattern_PreviewsIt_AndNeverOverwrites()
    {
        // A null pattern gives the default name: the file name without directory or extension,
        // plus _nobg.
        Assert.Equal("photo_nobg", FileNameFormatter.Format(null, Path.Combine(_dir, "photo.jpg"), 1));
        Assert.Equal("photo_3", FileNameFormatter.Format("{original}_{index}", "photo.jpg", 3));
        // Preview fills the pattern with the sample name photo and adds .png.
        Assert.Equal("photo_cut.png", FileNameFormatter.Preview("{original}_cut"));

        string path = Path.Combine(_dir, "a.png");
        Assert.Equal(path, FileNameFormatter.GetUniqueFilePath(path));
        File.WriteAllText(path, "");
        File.WriteAllText(Path.Combine(_dir, "a_1.png"), "");
        // With a.png and a_1.png both taken, the next free name counts on to a_2.png, so no
        // existing file is overwritten.
        Assert.Equal(Path.Combine(_dir, "a_2.png"), FileNameFormatter.GetUniqueFilePath(path));
    }

    [Fact]
    public void ArchiveOfImages_IsExtractedWithItsFolders()
    {
        string archivePath = Path.Combine(_dir, "images.zip");
        using (var stream = File.Create(archivePath))
        using (var writer = WriterFactory.OpenWriter(stream, ArchiveType.Zip, new WriterOptions(CompressionType.Deflate)))
        {
            foreach (var entry in new[] { "a.png", "sub/b.png" })
            {
                using var image = new Image<Rgba32>(8, 6);
                using var png = new MemoryStream();
                image.SaveAsPng(png);
                // The stream is rewound after saving, or the writer would read from its end and
                // store an empty entry.
                png.Position = 0;
                writer.Write(entry, png, DateTime.Now);
            }
        }

        string outDir = Path.Combine(_dir, "out");
        // The entry sub/b.png must come out under a sub folder in the output directory.
        ArchiveHelper.ExtractArchive(archivePath, outDir);

        foreach (var extracted in new[] { Path.Combine(outDir, "a.png"), Path.Combine(outDir, "sub", "b.png") })
        {
            var info = Image.Identify(extracted);
            Assert.Equal(8, info.Width);
        }
    }

    [Fact]
    public void ExtractAndCleanup_DeletesTheArchive_OrReportsABadOne()
    {
        // The language files ship as strings.xx.resx.7z and are extracted next to the archive.
        string good = Path.Combine(_dir, "strings.de.resx.7z");
        using (var stream = File.Create(good))
        using (var writer = WriterFactory.OpenWriter(stream, ArchiveType.SevenZip, new WriterOptions(CompressionType.LZMA)))
            writer.Write("strings.de.resx", new MemoryStream(new byte[] { 60, 114, 111, 111, 116, 47, 62 }), DateTime.Now);

        // Passing null as the output folder extracts the file next to the archive. On success, the
        // archive itself is deleted.
        Assert.True(ArchiveHelper.ExtractAndCleanup(good, null));
        Assert.False(File.Exists(good));
        Assert.Equal("<root/>", File.ReadAllText(Path.Combine(_dir, "strings.de.resx")));

        string bad = Path.Combine(_dir, "bad.zip");
        File.WriteAllText(bad, "not an archive");
        Assert.ThrowsAny<Exception>(() => ArchiveHelper.ExtractArchive(bad, Path.Combine(_dir, "bad")));
        // A broken archive makes ExtractArchive throw, while ExtractAndCleanup returns false and
        // leaves the file in place.
        Assert.False(ArchiveHelper.ExtractAndCleanup(bad, _dir));
        Assert.True(File.Exists(bad));
    }

    [Fact]
    public void PassportPhoto_HasThePresetSize_SubjectPlaced_BackgroundAround()
    {
        var preset = PassportPhotoProcessor.GetPresets().First(p => p.Country == "United States");
        using var subject = Subject(100, 200, new Rectangle(30, 60, 40, 80));

        // 40x80 subject filling half the 600x600 frame: 150x300, centred at x 225..374, y 150..449, then moved down 60px.
        using var photo = PassportPhotoProcessor.CreatePassportPhoto(subject, preset, "#0000FF", 0.5, 0.1);

        Assert.Equal((preset.WidthPx, preset.HeightPx), (photo.Width, photo.Height));
        // With the 60 px downward shift (0.1 of 600), the subject spans y 210 to 509. Row 480 lies
        // inside it, while row 180 lies above it and shows the blue background.
        Assert.True(IsRed(photo[300, 480]));
        Assert.Equal(new Rgba32(0, 0, 255, 255), photo[300, 180]);
        // (100, 300) lies left of the subject's x 225 to 374, so it is background too.
        Assert.Equal(new Rgba32(0, 0, 255, 255), photo[100, 300]);
        Assert.Equal(new Rgba32(0, 0, 255, 255), photo[0, 0]);
    }

    [Fact]
    public void ProductPhoto_HasTheMarketplaceSize_OnItsBackground()
    {
        var preset = MarketplacePresets.GetAll().First(p => p.Name == "WooCommerce");
        using var subject = Subject(50, 50, new Rectangle(10, 20, 20, 10));

        // 0.85 is the share of the frame the subject fills. The result must be the 1200x1200
        // marketplace size, with the red subject at the centre and white above it.
        using var product = MarketplacePresets.CreateProductImage(subject, preset, 0.85);

        Assert.Equal((1200, 1200), (product.Width, product.Height));
        Assert.True(IsRed(product[600, 600]));
        Assert.Equal(new Rgba32(255, 255, 255, 255), product[600, 100]);
    }

    [Fact]
    public void Sticker_IsOutlinedInTheChosenColour_OnATransparentSquare()
    {
        using var subject = Subject(100, 100, new Rectangle(30, 30, 40, 40));

        // The result must be a 300x300 transparent square with the subject outlined in white.
        using var sticker = StickerExporter.CreateStickerCustom(subject, 10, Color.White, 300, 0);

        Assert.Equal((300, 300), (sticker!.Width, sticker.Height));
        Assert.Equal(0, sticker[0, 0].A);
        // Across the middle row: transparent, then the white outline, then the red subject.
        int firstOpaque = Enumerable.Range(0, 300).First(x => sticker[x, 150].A > 200);
        int firstRed = Enumerable.Range(0, 300).First(x => IsRed(sticker[x, 150]));
        var outline = sticker[firstOpaque + 2, 150];
        // More than 4 pixels between them show a real outline, and the pixel 2 in from its start
        // must be near white.
        Assert.True(firstRed - firstOpaque > 4);
        Assert.True(outline.R > 200 && outline.G > 200 && outline.B > 200);
    }

    [Fact]
    public void HeicInput_IsTurnedIntoAPngTheTabCanLoad()
    {
        // 16x16 red HEIC (HEVC), made with libheif's heif-enc.
        const string RedHeic =
            "AAAAHGZ0eXBoZWljAAAAAG1pZjFoZWljbWlhZgAAAa1tZXRhAAAAAAAAACFoZGxyAAAAAAAAAABwaWN0AAAAAAAAAAAAAAAAAAAAAA5waXRtAAAAAAACAAAAEGlkYXQAAAAAABAAEAAAADhpbG9jAQAAAERAAAIAAQAAAAAAAAHRAAEAAAAAAAAANAACAAEAAAAAAAAAAQAAAAAAAAAIAAAAOGlpbmYAAAAAAAIAAAAVaW5mZQIAAAEAAQAAaHZjMQAAAAAVaW5mZQIAAAAAAgAAZ3JpZAAAAADYaXBycAAAALZpcGNvAAAAdmh2Y0MBA3AAAAAAAAAAAAAe8AD8/fj4AAAPAyAAAQAYQAEMAf//A3AAAAMAkAAAAwAAAwAeugJAIQABACpCAQEDcAAAAwCQAAADAAADAB6gIIEFluqumubgQEDAgAAAAwCAAAADAIQiAAEABkQBwXPBiQAAABRpc3BlAAAAAAAAAEAAAABAAAAAFGlzcGUAAAAAAAAAEAAAABAAAAAQcGl4aQAAAAADCAgIAAAAGmlwbWEAAAAAAAAAAgABAoECAAICA4QAAAAaaXJlZgAAAAAAAAAOZGltZwACAAEAAQAAADxtZGF0AAAAMCgBrxMhZmNA+BD3Z//rvBX/lWs/8zex6c7IR0DA0iCAm0BIk11QCxYQgId2pVbc+A==";
        string heicPath = Path.Combine(_dir, "photo.heic");
        File.WriteAllBytes(heicPath, Convert.FromBase64String(RedHeic));

        // The conversion writes a temporary PNG. The finally block deletes it even when an
        // assertion fails.
        string pngPath = HeicConverter.ConvertToTempPng(heicPath);
        try
        {
            using var png = Image.Load<Rgba32>(pngPath);
            Assert.Equal((16, 16), (png.Width, png.Height));
            // The centre pixel of the 16x16 result must still read as red after decoding.
            Assert.True(IsRed(png[8, 8]));
        }
        finally
        {
            File.Delete(pngPath);
        }
    }
}
