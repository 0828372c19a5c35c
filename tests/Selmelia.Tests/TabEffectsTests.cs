using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Selmelia.Tests;

// The ImageSharp helpers the tab's effect chain (RunPostProcessingPipeline) runs the cutout through.
public class TabEffectsTests
{
    // A 10x10 opaque red square in the middle of a transparent 30x30 cutout.
    private static Image<Rgba32> Cutout()
    {
        var image = new Image<Rgba32>(30, 30);
        for (int y = 10; y < 20; y++)
            for (int x = 10; x < 20; x++)
                image[x, y] = new Rgba32(255, 0, 0, 255);
        return image;
    }

    [Fact]
    public void Echo_DrawsFadingCopiesBehindTheSubject_InTheChosenDirection()
    {
        using var subject = Cutout();
        using var result = EchoEffectProcessor.Apply(subject, 3, EchoEffectProcessor.Direction.Right, 5, 0.6f);

        // The canvas grows by copies × spacing on the chosen side only: 30 + 3×5 = 45.
        Assert.Equal(30 + 3 * 5, result.Width);
        Assert.Equal(30, result.Height);
        Assert.Equal(255, result[15, 15].A);             // the subject stays opaque on top
        Assert.Equal(0, result[5, 15].A);                // nothing to its left
        byte nearest = result[22, 15].A;                 // first copy, 5 px to the right
        // The subject spans x 10..19 and copy k spans 10 + 5k..19 + 5k, so x 33 lies only in the
        // third copy (25..34).
        byte furthest = result[33, 15].A;                // third copy only
        Assert.InRange(nearest, 100, 254);
        // Later copies are fainter than nearer ones.
        Assert.InRange(furthest, 1, nearest - 1);
    }

    [Fact]
    public void DropShadow_FallsBehindTheSubject_AtTheOffset()
    {
        using var subject = Cutout();
        using var mask = new Image<L8>(30, 30);
        for (int y = 0; y < 30; y++)
            for (int x = 0; x < 30; x++)
                mask[x, y] = new L8(subject[x, y].A);

        var settings = new ShadowProcessor.ShadowSettings
        {
            Mode = ShadowProcessor.ShadowMode.GenerateDropShadow,
            OffsetX = 8, OffsetY = 8, Blur = 0, Opacity = 0.5f, ShadowColor = Color.Black
        };
        // Blur 0 keeps the shadow's edge hard, so exact pixel values can be asserted.
        using var shadow = ShadowProcessor.GenerateDropShadow(mask, settings);
        using var result = ShadowProcessor.CompositeWithShadow(subject, shadow);

        Assert.Equal(new Rgba32(255, 0, 0, 255), result[15, 15]);  // subject untouched
        // The shadow square spans 18..27, so (25, 25) is shadow, outside the subject; 255×0.5
        // gives alpha 127.
        Assert.Equal(new Rgba32(0, 0, 0, 127), result[25, 25]);    // shadow below-right of it
        Assert.Equal(0, result[5, 5].A);                            // transparent elsewhere
    }
}
