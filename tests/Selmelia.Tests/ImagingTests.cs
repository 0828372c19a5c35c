/*
 * Checks the ImageSharp imaging helpers by building small images pixel by pixel, running one
 * helper on them and reading back single pixels. The cases cover blending a cut-out over solid and
 * gradient backgrounds, fitting a picture file as a background in two ways, the canvas geometry of
 * the outline and reflection effects, a thick polyline drawn into an L8 mask, and text aligned to
 * a bottom-right origin. Most checks go through AssertPixel, so small rounding differences from
 * blending and resampling do not fail a test. HalfTransparentSubject supplies one half-opaque
 * pixel that shows how much of a background comes through.
 */
using System.Numerics;
using Selmelia.Utilities;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Xunit;

namespace Selmelia.Tests;

// Backgrounds behind the cut-out (BackgroundCompositor's ImageSharp core, as CompositeWithSolidColor /
// CompositeWithGradient run it), the outline and reflection effects, and the ImageSharp.Drawing stand-in
// as MaskEditor's brush stroke and the animated watermark call it.
public class ImagingTests
{
    /// <summary>
    /// Allows ±2 on every channel, alpha included. For example, an expected 128 accepts 126 to 130,
    /// and an expected 0 accepts 0 to 2 because a byte cannot go below zero.
    /// </summary>
    private static void AssertPixel(Rgba32 expected, Rgba32 actual)
    {
        Assert.InRange(actual.R, expected.R - 2, expected.R + 2);
        Assert.InRange(actual.G, expected.G - 2, expected.G + 2);
        Assert.InRange(actual.B, expected.B - 2, expected.B + 2);
        Assert.InRange(actual.A, expected.A - 2, expected.A + 2);
    }

    // 11x11, transparent but for a half-transparent red centre pixel.
    private static Image<Rgba32> HalfTransparentSubject()
    {
        var subject = new Image<Rgba32>(11, 11);
        // An alpha of 128/255 (about 0.502) lets roughly half of any background show through this
        // one pixel.
        subject[5, 5] = new Rgba32(255, 0, 0, 128);
        return subject;
    }

    [Fact]
    public void SolidAndGradientBackgrounds_ShowThroughTheSubject_AlongTheAngle()
    {
        using var subject = HalfTransparentSubject();

        // The corner stays pure blue because the subject is clear there. At the centre, red at
        // 0.502 over opaque blue gives R ≈ 255·0.502 = 128 and B ≈ 255·0.498 = 127, and alpha ends
        // at 255 because the background is opaque.
        using var solid = BackgroundCompositor.CompositeOver(subject, new Image<Rgba32>(11, 11, new Rgba32(0, 0, 255)));
        AssertPixel(new Rgba32(0, 0, 255, 255), solid[0, 0]);
        AssertPixel(new Rgba32(128, 0, 127, 255), solid[5, 5]);

        var black = new Rgba32(0, 0, 0);
        var white = new Rgba32(255, 255, 255);
        // At angle 0 the colour varies with x only: the bottom-left pixel (x = 0) is black and the
        // top-right pixel (x = 10) is white. At the centre, half red over grey 128 gives R ≈ 128 +
        // 64 = 192 (191 is within tolerance) and G = B ≈ 128·0.498 ≈ 64.
        using var horizontal = BackgroundCompositor.CompositeOver(subject, BackgroundCompositor.FillGradient(new Image<Rgba32>(11, 11), black, white, 0));
        AssertPixel(black, horizontal[0, 10]);
        AssertPixel(white, horizontal[10, 0]);
        AssertPixel(new Rgba32(128, 128, 128), horizontal[5, 0]);
        AssertPixel(new Rgba32(191, 64, 64), horizontal[5, 5]); // half red over mid grey

        // At 90 degrees the colour varies with y only, so the top-right pixel is black and the
        // bottom-left pixel is white, the reverse of the angle-0 case.
        using var vertical = BackgroundCompositor.FillGradient(new Image<Rgba32>(11, 11), black, white, 90);
        AssertPixel(black, vertical[10, 0]);
        AssertPixel(white, vertical[0, 10]);

        // At 45 degrees the ramp runs from top-left to bottom-right. The two remaining corners lie
        // at the same point along it, so they must match each other whatever their exact value.
        using var diagonal = BackgroundCompositor.FillGradient(new Image<Rgba32>(11, 11), black, white, 45);
        AssertPixel(black, diagonal[0, 0]);
        AssertPixel(white, diagonal[10, 10]);
        AssertPixel(diagonal[10, 0], diagonal[0, 10]);
    }

    [Fact]
    public void ImageBackground_FillCovers_FitLetterboxes_MissingFileStaysClear()
    {
        // A GUID in the file name keeps parallel or repeated runs from sharing one temp file.
        string path = Path.Combine(Path.GetTempPath(), $"bg_{Guid.NewGuid():N}.png");
        // The 40x20 red image has a 2:1 aspect ratio, so covering a square crops it and fitting
        // into a square leaves empty rows.
        using (var wide = new Image<Rgba32>(40, 20, new Rgba32(255, 0, 0)))
            wide.SaveAsPng(path);
        try
        {
            // Fill scales the image until it covers the whole 10x10 canvas, so even the corner is
            // red. Fit scales it to 10x5 inside that canvas. For a path that does not exist, the
            // call returns an image instead of throwing.
            using var fill = BackgroundCompositor.CreateImageBackground(10, 10, path, BackgroundCompositor.ImageFitMode.Fill, 0);
            using var fit = BackgroundCompositor.CreateImageBackground(10, 10, path, BackgroundCompositor.ImageFitMode.Fit, 0);
            using var missing = BackgroundCompositor.CreateImageBackground(10, 10, path + ".gone", BackgroundCompositor.ImageFitMode.Fill, 0);

            // Fit keeps the requested canvas size, not the 10x5 size of the scaled picture.
            Assert.Equal((10, 10), (fit.Width, fit.Height));
            AssertPixel(new Rgba32(255, 0, 0), fill[0, 0]);
            // With the 10x5 picture inside a 10-row canvas, row 0 falls in a bar and row 5 falls
            // inside the picture.
            Assert.Equal(0, fit[0, 0].A);                 // bars above and below
            AssertPixel(new Rgba32(255, 0, 0), fit[0, 5]);
            // A missing file yields a fully transparent canvas of the requested size.
            Assert.Equal(0, missing[5, 5].A);
        }
        finally
        {
            // Deleting the file in finally removes the temp PNG even when an assertion above
            // fails.
            File.Delete(path);
        }
    }

    [Fact]
    public void Outline_RingsTheSubject_OnAGrownCanvas()
    {
        // The opaque 4x4 square covers columns and rows 3 to 6 of a 10x10 image.
        using var subject = new Image<Rgba32>(10, 10);
        for (int y = 3; y < 7; y++)
            for (int x = 3; x < 7; x++)
                subject[x, y] = new Rgba32(255, 0, 0);

        // A thickness of 3 adds 3 pixels on every side, so 10 becomes 16 and the subject moves by
        // (3, 3). Its left edge moves from x = 3 to x = 6, so x = 4 is 2 px out and x = 1 is 5 px
        // out. Its bottom edge moves from y = 6 to y = 9, so y = 11 is 2 px below.
        using var outlined = OutlineProcessor.ApplyOutline(subject, 3, Color.Lime, 1f, 0);

        Assert.NotNull(outlined);
        Assert.Equal((16, 16), (outlined.Width, outlined.Height));
        AssertPixel(new Rgba32(255, 0, 0), outlined[8, 8]);         // subject, moved by the thickness
        AssertPixel(new Rgba32(0, 255, 0), outlined[4, 8]);         // 2 px left of it
        AssertPixel(new Rgba32(0, 255, 0), outlined[8, 11]);        // 2 px below it
        Assert.Equal(0, outlined[1, 8].A);                          // 5 px away
        // A thickness of 0 returns null rather than a copy, so callers must check the result
        // before using it.
        Assert.Null(OutlineProcessor.ApplyOutline(subject, 0, Color.Lime, 1f, 0));
    }

    [Fact]
    public void Reflection_MirrorsTheSubjectBelowItsBottom_Fading()
    {
        // Only rows 2 to 5 are opaque, so the content is 4 rows tall and ends at row 5, well above
        // the image's last row (9).
        using var subject = new Image<Rgba32>(6, 10);
        for (int x = 0; x < 6; x++)
        {
            subject[x, 2] = new Rgba32(255, 0, 0);
            subject[x, 3] = new Rgba32(255, 0, 0);
            subject[x, 4] = new Rgba32(0, 0, 255);
            subject[x, 5] = new Rgba32(0, 255, 0); // bottom row of the subject
        }

        // The expectations below show that the reflection starts after a one-row gap below the
        // lowest opaque row, not below the image edge. The first mirrored row gets alpha 127
        // (255·0.5), and only 2 of the 4 subject rows are mirrored. The canvas grows from 10 to 16
        // rows while the subject keeps its place.
        using var reflected = ReflectionProcessor.ApplyReflection(subject, 0.5f, 0.5f, 1);

        Assert.NotNull(reflected);
        Assert.Equal((6, 16), (reflected.Width, reflected.Height));
        AssertPixel(new Rgba32(0, 255, 0), reflected[2, 5]);       // subject untouched
        Assert.Equal(0, reflected[2, 6].A);                        // the gap
        AssertPixel(new Rgba32(0, 255, 0, 127), reflected[2, 7]);  // bottom row first, at the given opacity
        // The second mirrored row is the blue row 4, and its alpha falls to about half of the
        // first mirrored row's alpha (63).
        AssertPixel(new Rgba32(0, 0, 255, 63), reflected[2, 8]);   // then the row above, fainter
        Assert.Equal(0, reflected[2, 9].A);                        // half the subject's height only
    }

    [Fact]
    public void MaskBrushStroke_DrawsAThickRoundedPolyline()
    {
        // The mask starts at 0 everywhere, so any 255 read back was painted by the stroke.
        using var mask = new Image<L8>(40, 40);
        var points = new List<PointF> { new PointF(5, 10), new PointF(30, 10), new PointF(30, 35) };
        var path = new PathBuilder();
        path.AddLines(points);

        // A pen of width 6 covers 3 px on each side of the path. Row 12 is 2 px from the first
        // segment (y = 10) and falls inside; row 15 is 5 px away and falls outside. The corner
        // point (20, 22) is 10 px from both segments. The start at x = 5 reaches at most x = 2,
        // which leaves x = 0 clear.
        mask.Mutate(ctx => ctx.Draw(Pens.Solid(Color.White, 6), path.Build())); // as MaskEditor.ApplyBrushStroke

        Assert.Equal(255, mask[17, 10].PackedValue);
        Assert.Equal(255, mask[17, 12].PackedValue);  // within half the width
        Assert.Equal(0, mask[17, 15].PackedValue);
        Assert.Equal(255, mask[30, 22].PackedValue);  // second segment
        Assert.Equal(0, mask[20, 22].PackedValue);    // inside the corner, off the line
        Assert.Equal(0, mask[0, 10].PackedValue);     // before the start's round cap
    }

    [Fact]
    public void WatermarkText_PaintsGlyphs_AlignedToTheBottomRightOrigin()
    {
        // Taking the alphabetically first installed family makes the test run with whatever fonts
        // the machine has. First throws if no fonts are installed at all.
        var family = SystemFonts.Collection.Families.OrderBy(f => f.Name).First(); // Segoe UI / Arial are not on Linux
        var font = family.CreateFont(20, FontStyle.Bold);
        // On a black background, any pixel with a non-zero red channel has been touched by the
        // text.
        using var image = new Image<Rgba32>(300, 60, new Rgba32(0, 0, 0));

        // as AnimatedMediaProcessor.DrawWatermark draws its text
        var options = new RichTextOptions(font)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Origin = new Vector2(290, 50)
        };
        // A white brush at alpha 180 over black leaves R ≈ 180 where a glyph fully covers a pixel,
        // and lower values at anti-aliased edges.
        image.Mutate(ctx => ctx.DrawText(options, "bgclear.example", new SolidBrush(Color.FromRgba(255, 255, 255, 180))));

        int painted = 0, minX = int.MaxValue, maxX = 0, maxY = 0, brightest = 0;
        for (int y = 0; y < 60; y++)
            for (int x = 0; x < 300; x++)
            {
                // Anti-aliased edge pixels have small but non-zero red values, so they count as
                // painted and widen the measured extent.
                if (image[x, y].R == 0) continue;
                painted++;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                brightest = Math.Max(brightest, image[x, y].R);
            }

        // The lower bound of 100 shows that real glyphs were drawn. The upper bound is every pixel
        // above the origin's row.
        Assert.InRange(painted, 100, 300 * 50);
        Assert.InRange(brightest, 175, 185);          // the brush's alpha
        // With right alignment the ink ends at or just left of x = 290. The range leaves room for
        // the last glyph's side bearing.
        Assert.InRange(maxX, 280, 291);               // ends at the origin
        Assert.InRange(maxY, 40, 52);
        // The width is measured without an origin. The painted span may differ from it by a few
        // pixels because ink extents do not match advance widths exactly, hence the range of width
        // − 6 to width + 2.
        float width = TextMeasurer.MeasureSize("bgclear.example", new RichTextOptions(font)).Width;
        Assert.InRange(maxX - minX, width - 6, width + 2);
    }
}
