/*
 * Drives the selection helpers the way the tab's mouse handlers do, then checks both the resulting
 * state and how many change events were raised. Mask builds an L8 image from a per-pixel function,
 * so each case can state its mask in one expression. The cases cover the point cap and its events,
 * when a mask counts as dirty, how the two SAM combine modes treat an existing AI mask, the round
 * brush and eraser, and the bounded undo history.
 */
using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Selmelia.Tests;

// The selection pieces the tab's mouse handlers drive: points (Click mode), the mask editor (SAM result,
// Smart Brush, refine after removal) and the undo history.
public class InteractionTests
{
    /// <summary>
    /// The caller owns the returned image and disposes it. Every case here does so with using.
    /// </summary>
    private static Image<L8> Mask(int width, int height, Func<int, int, byte> value)
    {
        var mask = new Image<L8>(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                mask[x, y] = new L8(value(x, y));
        return mask;
    }

    [Fact]
    public void ClickedPoints_ReachTheSubscriber_UntilTheCapIsHit()
    {
        var points = new InteractionPointManager(maxPoints: 20); // as the tab makes it
        int changes = 0;
        points.PointsChanged += (s, e) => changes++;

        // AddPoint returns true when the point was stored. Each stored point raises PointsChanged
        // once.
        Assert.True(points.AddPoint(10, 20, isPositive: true));
        Assert.True(points.AddPoint(30, 40, isPositive: false));
        Assert.Equal(2, changes);
        Assert.Equal((10, 20, true), (points.Points[0].X, points.Points[0].Y, points.Points[0].IsPositive));
        Assert.False(points.Points[1].IsPositive);

        // This adds 18 more points, so the count reaches exactly the cap of 20.
        for (int i = 2; i < 20; i++) points.AddPoint(i, i, true);
        // The 21st point is refused: the call returns false, the count stays at 20 and no event
        // fires, so changes is still 20.
        Assert.False(points.AddPoint(99, 99, true));
        Assert.Equal(20, points.Count);
        Assert.Equal(20, changes);
    }

    [Fact]
    public void ClearingNoPoints_StaysQuiet_AndRestoredPointsKeepTheCap()
    {
        var points = new InteractionPointManager(maxPoints: 3);
        int changes = 0;
        points.PointsChanged += (s, e) => changes++;

        points.Clear(); // every image load clears; with no points SAM must not run
        // Clearing an empty list raises no event.
        Assert.Equal(0, changes);

        // Restoring 5 points with a cap of 3 keeps 3. The whole batch raises a single event, not
        // one per point.
        points.RestorePoints(Enumerable.Range(0, 5).Select(i => new SAMProcessor.PointPrompt(i, i, true)));
        Assert.Equal(3, points.Count);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void SamMask_MakesTheBlankMaskDirty_AndResetCleansIt()
    {
        using var editor = new MaskEditor();
        int changes = 0;
        editor.MaskChanged += (s, e) => changes++;
        // A freshly created blank mask does not count as dirty.
        editor.CreateBlankMask(4, 3);
        Assert.False(editor.IsMaskDirty);

        using var sam = Mask(4, 3, (x, y) => x < 2 ? (byte)255 : (byte)0);
        // With no base mask set, SAMGuidedKeep copies the SAM mask as it is: column 1 reads 255
        // and column 3 reads 0.
        editor.SetSAMMask(sam, MaskEditor.MaskCombineMode.SAMGuidedKeep);

        Assert.True(editor.IsMaskDirty); // processing only takes the user's mask when dirty
        Assert.Equal(255, editor.CurrentMask[1, 1].PackedValue);
        Assert.Equal(0, editor.CurrentMask[3, 1].PackedValue);

        // ResetMask returns to a blank mask of the same 4x3 size and clears the dirty flag.
        editor.ResetMask();
        Assert.False(editor.IsMaskDirty);
        Assert.Equal((4, 3), (editor.CurrentMask.Width, editor.CurrentMask.Height));
        Assert.Equal(0, editor.CurrentMask[1, 1].PackedValue);
        // The three events come from CreateBlankMask, SetSAMMask and ResetMask, one each.
        Assert.Equal(3, changes);
    }

    [Fact]
    public void SamMask_AfterRemoval_RefinesTheAiMask()
    {
        using var editor = new MaskEditor();
        // Every AI pixel is 180, so each output below shows how one SAM value changes that same
        // input.
        using var ai = Mask(3, 1, (x, y) => 180);
        editor.SetBaseMask(ai);

        // SAM says remove / keep / unsure
        using var sam = Mask(3, 1, (x, y) => x switch { 0 => 10, 1 => 230, _ => 125 });
        // SAM 10 zeroes the pixel (0), SAM 230 keeps the AI value (180), and SAM 125 halves it
        // (90).
        editor.SetSAMMask(sam, MaskEditor.MaskCombineMode.SAMGuidedKeep);

        Assert.Equal(0, editor.CurrentMask[0, 0].PackedValue);
        Assert.Equal(180, editor.CurrentMask[1, 0].PackedValue);
        Assert.Equal(90, editor.CurrentMask[2, 0].PackedValue);

        // Undo puts a saved selection back as it was (SAMOnly), not refined through the AI mask again
        using var saved = Mask(3, 1, (x, y) => 100);
        // SAMOnly ignores the AI base mask and takes the given values unchanged, so 100 stays 100.
        editor.SetSAMMask(saved, MaskEditor.MaskCombineMode.SAMOnly);
        Assert.Equal(100, editor.CurrentMask[1, 0].PackedValue);
    }

    [Fact]
    public void BrushPoint_PaintsARoundSpotIntoTheMask()
    {
        // The brush diameter is 10, so the spot reaches 5 px from its centre.
        using var editor = new MaskEditor { BrushSize = 10 };
        editor.CreateBlankMask(40, 40);

        // (23, 20) lies 3 px from the centre and is painted, while (27, 20) lies 7 px away and is
        // not. (25, 25) lies √50 ≈ 7.07 px away, outside the circle but inside its 10x10 bounding
        // box, which shows the spot is round rather than square.
        editor.ApplyBrushPoint(20, 20, isEraser: false);

        Assert.True(editor.IsMaskDirty);
        Assert.Equal(255, editor.CurrentMask[20, 20].PackedValue);
        Assert.Equal(255, editor.CurrentMask[23, 20].PackedValue);
        Assert.Equal(0, editor.CurrentMask[27, 20].PackedValue);
        Assert.Equal(0, editor.CurrentMask[25, 25].PackedValue); // outside the circle, inside its box

        // The eraser, applied at the same point and size, sets the pixel back to 0.
        editor.ApplyBrushPoint(20, 20, isEraser: true);
        Assert.Equal(0, editor.CurrentMask[20, 20].PackedValue);
    }

    [Fact]
    public void UndoHistory_KeepsOnlyTheNewestStates()
    {
        // Saving s0 to s4 with room for 3 leaves s4 as the current state and s1, s2 and s3 to
        // undo; s0 is dropped.
        var undo = new UndoManager<string>(maxHistorySize: 3);
        foreach (var state in new[] { "s0", "s1", "s2", "s3", "s4" }) undo.SaveState(state);

        Assert.Equal(3, undo.UndoCount);
        Assert.Equal("s3", undo.Undo());
        Assert.Equal("s2", undo.Undo());
        Assert.Equal("s1", undo.Undo());
        // Once the history is exhausted, Undo returns null and leaves the state at s1, so the
        // following Redo moves forward to s2.
        Assert.Null(undo.Undo());
        Assert.Equal("s2", undo.Redo());
    }
}
