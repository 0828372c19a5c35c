using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities;

/// <summary>
/// Professional shadow generation and compositing for the Shadow Editor.
/// Three modes:
///   1. GenerateDropShadow - offset + blur a duplicate of the subject
///   2. PreserveOriginal - extract existing shadow from the original image
///   3. ContactShadow - generate a soft ambient occlusion shadow for grounded subjects
/// </summary>
public static class ShadowProcessor
{
    // ---------------------------------------------------------------
    // Shadow mode selection
    // ---------------------------------------------------------------
    public enum ShadowMode
    {
        /// <summary>No shadow - subject has transparent background</summary>
        None,

        /// <summary>Generate a soft drop shadow from the subject outline</summary>
        GenerateDropShadow,

        /// <summary>Extract and preserve the original shadow pixels</summary>
        PreserveOriginal,

        /// <summary>Generate a soft ambient occlusion shadow directly beneath the subject (for grounded subjects like portraits)</summary>
        ContactShadow
    }

    // ---------------------------------------------------------------
    // Shadow settings
    // ---------------------------------------------------------------
    public class ShadowSettings
    {
        public ShadowMode Mode { get; set; } = ShadowMode.None;

        /// <summary>Shadow offset X (positive = right)</summary>
        public float OffsetX { get; set; } = 10f;

        /// <summary>Shadow offset Y (positive = down)</summary>
        public float OffsetY { get; set; } = 10f;

        /// <summary>Gaussian blur sigma for shadow softness</summary>
        public float Blur { get; set; } = 15f;

        /// <summary>Shadow opacity (0.0 - 1.0)</summary>
        public float Opacity { get; set; } = 0.5f;

        /// <summary>Shadow color (default black)</summary>
        public Color ShadowColor { get; set; } = Color.Black;
    }

    // ---------------------------------------------------------------
    // GENERATE: Drop shadow from subject mask
    // ---------------------------------------------------------------

    /// <summary>
    /// Generate a professional drop shadow from the subject's alpha mask.
    /// The mask represents the subject shape (white = subject, black = transparent).
    /// The shadow is a duplicate of this shape, offset and blurred.
    /// </summary>
    public static Image<Rgba32> GenerateDropShadow(
        Image<L8> mask,
        ShadowSettings settings)
    {
        // Null input gives null. Otherwise the caller owns, and must dispose, the new image.
        if (mask == null || settings == null) return null;

        int w = mask.Width;
        int h = mask.Height;

        // Step 1: Clone the mask so we don't destroy the original
        using var shadowMask = mask.Clone();

        // Step 2: Blur the shadow mask to create soft edges
        if (settings.Blur > 0)
        {
            // The blur runs before the offset, on a clone of the same size, so the softened edge
            // moves together with the shape.
            shadowMask.Mutate(x => x.GaussianBlur(settings.Blur));
        }

        // Step 3: Read blurred mask data
        byte[] maskData = new byte[w * h];
        shadowMask.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    maskData[y * w + x] = row[x].PackedValue;
                }
            }
        });

        // Step 4: Create output image with transparent background
        var shadow = new Image<Rgba32>(w, h);

        // Step 5: Compose shadow - place blurred mask at offset position
        int offsetX = (int)settings.OffsetX;
        // The cast truncates toward zero, so 10.7 becomes 10 and -3.9 becomes -3.
        int offsetY = (int)settings.OffsetY;

        // Only RGB is taken from ShadowColor; its own alpha has no effect.
        var shadowPixelColor = settings.ShadowColor.ToPixel<Rgba32>();
        byte shadowR = shadowPixelColor.R;
        byte shadowG = shadowPixelColor.G;
        byte shadowB = shadowPixelColor.B;

        shadow.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                // Output row y reads mask row y - offsetY, which moves the shape by +offset. With
                // offset 10, output row 10 shows mask row 0, and rows 0 to 9 stay empty.
                int srcY = y - offsetY;

                for (int x = 0; x < w; x++)
                {
                    int srcX = x - offsetX;

                    if (srcX < 0 || srcX >= w || srcY < 0 || srcY >= h)
                    {
                        // The shadow is clipped to the mask's canvas, so any part shifted past an
                        // edge is dropped.
                        row[x] = new Rgba32(0, 0, 0, 0);
                        continue;
                    }

                    // Use blurred mask value as shadow alpha, modulated by opacity
                    byte shadowAlpha = (byte)(maskData[srcY * w + srcX] * settings.Opacity);

                    // Alpha is mask × Opacity, e.g. 200 × 0.5 = 100, truncated. Opacity is meant
                    // to stay within 0–1 so this fits a byte. Colour channels are straight, not
                    // premultiplied.
                    row[x] = new Rgba32(shadowR, shadowG, shadowB, shadowAlpha);
                }
            }
        });

        return shadow;
    }

    // ---------------------------------------------------------------
    // PRESERVE: Extract existing shadow from original image
    // ---------------------------------------------------------------

    /// <summary>
    /// Detect and extract shadow pixels from the original image.
    /// Uses the AI mask to identify the subject area, then finds
    /// darker pixels that likely constitute the original shadow.
    ///
    /// Strategy:
    /// 1. Expand subject mask (dilate) to include near-shadow edges
    /// 2. Analyze surrounding pixel brightness/darkness
    /// 3. Shadow = pixels that are darker than the background in the expanded area
    /// 4. Smooth the resulting shadow mask
    /// </summary>
    public static Image<L8> DetectOriginalShadow(
        Image<Rgba32> original,
        Image<L8> subjectMask)
    {
        if (original == null || subjectMask == null) return null;

        int w = original.Width;
        int h = original.Height;

        // Ensure mask matches image dimensions
        using var sizedMask = (subjectMask.Width != w || subjectMask.Height != h) ? subjectMask.Clone(x => x.Resize(w, h)) : null;
        // sizedMask is null when the sizes already match; using accepts null. The caller's mask is
        // never resized or disposed here.
        if (sizedMask != null) subjectMask = sizedMask;

        // Step 1: Compute average background brightness (where subject mask is low)
        byte[] subjMaskData = new byte[w * h];
        subjectMask.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    subjMaskData[y * w + x] = row[x].PackedValue;
                }
            }
        });

        float totalBrightness = 0;
        int bgPixelCount = 0;

        // Pre-compute brightness array for efficient multi-pass reuse
        float[] brightnessData = new float[w * h];
        original.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    var pixel = row[x];
                    // Brightness is the unweighted mean of R, G and B, in the range 0–255.
                    float brightness = (pixel.R + pixel.G + pixel.B) / 3f;
                    brightnessData[y * w + x] = brightness;

                    // Background = low subject mask value
                    if (subjMaskData[y * w + x] < 50)
                    {
                        totalBrightness += brightness;
                        bgPixelCount++;
                    }
                }
            }
        });

        // If no pixel qualifies as background, e.g. the mask covers the whole image, there is no
        // reference brightness and null is returned.
        if (bgPixelCount == 0) return null;

        float avgBackground = totalBrightness / bgPixelCount;
        // The shadow threshold is 65% of the mean background brightness; a mean of 200 gives 130.
        float shadowThreshold = avgBackground * 0.65f;

        // Step 2: Dilate the subject mask to cover shadow-adjacent areas
        using var dilatedMask = subjectMask.Clone();
        // Blurring works as a soft dilation, spreading subject values outward with a falloff by
        // distance.
        dilatedMask.Mutate(x => x.GaussianBlur(8));

        // Get dilated mask data
        byte[] dilMaskData = new byte[w * h];
        dilatedMask.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    dilMaskData[y * w + x] = row[x].PackedValue;
                }
            }
        });

        // Step 3: Extract shadow = pixels that are:
        //   - Not in the core subject area (subjectMask <= 128)
        //   - Within the dilated expanded area
        //   - Darker than surrounding background
        var shadowResult = new Image<L8>(w, h);
        shadowResult.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    int idx = y * w + x;

                    // Skip core subject pixels
                    if (subjMaskData[idx] > 128)
                    {
                        row[x] = new L8(0);
                        continue;
                    }

                    // Only consider dilated area
                    byte dilVal = dilMaskData[idx];
                    // Pixels where the blurred mask is below 20 are treated as too far from the
                    // subject to hold its shadow.
                    if (dilVal < 20)
                    {
                        row[x] = new L8(0);
                        continue;
                    }

                    // Shadow = darker than average background
                    float brightness = brightnessData[idx];
                    if (brightness < shadowThreshold)
                    {
                        // How dark relative to background
                        float darkness = 1f - (brightness / shadowThreshold);
                        // Weight by dilated mask falloff
                        float proximityWeight = dilVal / 255f;
                        float shadowStrength = darkness * proximityWeight;

                        // Boost to make it visible
                        byte value = (byte)(shadowStrength * 200);
                        // Both factors are at most 1, so the value never exceeds 200.
                        row[x] = new L8(value);
                    }
                    else
                    {
                        row[x] = new L8(0);
                    }
                }
            }
        });

        // Step 4: Smooth the shadow mask
        shadowResult.Mutate(x => x.GaussianBlur(2));

        return shadowResult;
    }

    /// <summary>
    /// Apply a shadow layer to a subject image.
    /// The shadow is composited BEHIND the subject (shadow renders first).
    /// </summary>
    public static Image<Rgba32> CompositeWithShadow(
        Image<Rgba32> subject,
        Image<Rgba32> shadow)
    {
        if (subject == null) return null;
        if (shadow == null)
        {
            // No shadow - return subject as-is
            return subject.Clone();
        }

        int w = subject.Width;
        int h = subject.Height;

        // Ensure shadow matches subject dimensions
        Image<Rgba32> shadowToUse = shadow;
        bool needsDispose = false;

        if (shadow.Width != w || shadow.Height != h)
        {
            shadowToUse = shadow.Clone();
            // Resizing stretches the shadow to the subject size rather than cropping it, so its
            // offset scales as well.
            shadowToUse.Mutate(x => x.Resize(w, h));
            needsDispose = true;
        }

        // Copy shadow pixel data into direct arrays
        byte[] shadowR = new byte[w * h];
        byte[] shadowG = new byte[w * h];
        byte[] shadowB = new byte[w * h];
        byte[] shadowA = new byte[w * h];

        shadowToUse.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    int idx = y * w + x;
                    var p = row[x];
                    shadowR[idx] = p.R;
                    shadowG[idx] = p.G;
                    shadowB[idx] = p.B;
                    shadowA[idx] = p.A;
                }
            }
        });

        // Clone subject and composite shadow BEHIND it
        var result = subject.Clone();
        result.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);

                for (int x = 0; x < w; x++)
                {
                    int idx = y * w + x;
                    var subjPixel = row[x];

                    // If subject pixel is opaque, keep it on top
                    if (subjPixel.A == 255)
                        continue;

                    // If subject pixel is transparent, use shadow
                    if (subjPixel.A == 0)
                    {
                        row[x] = new Rgba32(shadowR[idx], shadowG[idx], shadowB[idx], shadowA[idx]);
                        continue;
                    }

                    // Blend: subject on top of shadow
                    float subjAlpha = subjPixel.A / 255f;
                    float shadowAlpha = shadowA[idx] / 255f;
                    // This is "over" compositing with straight alpha. For example, subject alpha
                    // 128 (0.502) over shadow alpha 100 (0.392) gives 0.502 + 0.392 × 0.498 ≈
                    // 0.697, stored as 177.
                    float outAlpha = subjAlpha + shadowAlpha * (1 - subjAlpha);

                    if (outAlpha > 0)
                    {
                        // The numerator is a premultiplied sum, so dividing by outAlpha turns it
                        // back into straight colour. outAlpha is above zero here because subjAlpha
                        // is.
                        byte outR = (byte)((subjPixel.R * subjAlpha + shadowR[idx] * shadowAlpha * (1 - subjAlpha)) / outAlpha);
                        byte outG = (byte)((subjPixel.G * subjAlpha + shadowG[idx] * shadowAlpha * (1 - subjAlpha)) / outAlpha);
                        byte outB = (byte)((subjPixel.B * subjAlpha + shadowB[idx] * shadowAlpha * (1 - subjAlpha)) / outAlpha);
                        byte outA = (byte)(outAlpha * 255);
                        row[x] = new Rgba32(outR, outG, outB, outA);
                    }
                }
            }
        });

        // Cleanup shadow clone if we created one for resizing
        if (needsDispose)
            shadowToUse.Dispose();

        return result;
    }

    // ---------------------------------------------------------------
    // PRESERVE MODE: Apply original shadow to transparent background
    // ---------------------------------------------------------------

    /// <summary>
    /// Preserves the ORIGINAL shadow pixels from the source image.
    /// Instead of generating a drop shadow, this extracts the actual pixels
    /// that were in the original image (which the AI included in its mask).
    /// Used in PRESERVE mode where we keep the original shadow look.
    /// </summary>
    public static Image<Rgba32> ExtractShadowLayer(
        Image<Rgba32> original,
        Image<L8> shadowMask)
    {
        if (original == null || shadowMask == null) return null;

        int w = original.Width;
        int h = original.Height;

        // Ensure mask matches image dimensions
        Image<L8> workingMask = shadowMask;
        bool needsDispose = false;
        if (shadowMask.Width != w || shadowMask.Height != h)
        {
            workingMask = shadowMask.Clone();
            workingMask.Mutate(x => x.Resize(w, h));
            needsDispose = true;
        }

        // Get mask data
        byte[] maskData = new byte[w * h];
        workingMask.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    maskData[y * w + x] = row[x].PackedValue;
                }
            }
        });

        // Create shadow layer: where mask is "inside" (shadow region), use original pixel
        // The mask from AI model contains the shadow as non-zero alpha values
        var shadowLayer = new Image<Rgba32>(w, h);
        // The paired row access needs images of equal size. Both are w × h because the mask was
        // resized to match.
        original.ProcessPixelRows(shadowLayer, (origAccessor, shadowAccessor) =>
        {
            for (int y = 0; y < h; y++)
            {
                var origRow = origAccessor.GetRowSpan(y);
                var shadowRow = shadowAccessor.GetRowSpan(y);

                for (int x = 0; x < w; x++)
                {
                    int maskIdx = y * w + x;
                    byte maskVal = maskData[maskIdx];

                    // Where mask has significant alpha, keep the original pixel color
                    // This preserves the original shadow
                    if (maskVal > 10)
                    {
                        // Lower threshold to capture faint shadows, use original color
                        var origPixel = origRow[x];
                        // Preserve the shadow color but take alpha from the mask
                        byte shadowR = (byte)(origPixel.R * 0.3f); // Darken the shadow color
                        // Each channel is scaled to 30% of the original, so 200 becomes 60, while
                        // alpha comes straight from the mask.
                        byte shadowG = (byte)(origPixel.G * 0.3f);
                        byte shadowB = (byte)(origPixel.B * 0.3f);
                        byte shadowA = maskVal;
                        shadowRow[x] = new Rgba32(shadowR, shadowG, shadowB, shadowA);
                    }
                    else
                    {
                        // Mask values of 10 or less produce fully transparent pixels.
                        shadowRow[x] = new Rgba32(0, 0, 0, 0);
                    }
                }
            }
        });

        // Cleanup resize temp
        if (needsDispose)
            workingMask.Dispose();

        return shadowLayer;
    }

    // ---------------------------------------------------------------
    // GENERATE MODE: Ambient Occlusion Contact Shadow (for grounded subjects)
    // ---------------------------------------------------------------

    /// <summary>
    /// Apply a soft ambient occlusion shadow beneath the subject.
    /// Shadow is detected from the bottom contact edge of the inside mask and spreads
    /// downward with a gradual fade. Then subject edges are restored on top.
    /// </summary>
    public static Image<Rgba32> ApplyContactShadow(
        Image<Rgba32> subject,
        float opacity = 0.35f,
        float spread = 1.0f)
    {
        if (subject == null) return null;

        int w = subject.Width;
        int h = subject.Height;

        // Step 1: Read alpha into array
        byte[] maskData = new byte[w * h];
        subject.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                    maskData[y * w + x] = row[x].A;
            }
        });

        // Step 2: Find bottom edge of mask
        int[] bottomEdge = new int[w];
        int minSubjX = w, maxSubjX = 0, maxSubjY = 0;

        for (int x = 0; x < w; x++)
        {
            bottomEdge[x] = -1;
            // The scan runs bottom-up, so the first alpha above 128 is the lowest subject pixel in
            // that column. A value of -1 marks a column with no subject.
            for (int y = h - 1; y >= 0; y--)
            {
                if (maskData[y * w + x] > 128)
                {
                    bottomEdge[x] = y;
                    if (x < minSubjX) minSubjX = x;
                    if (x > maxSubjX) maxSubjX = x;
                    if (y > maxSubjY) maxSubjY = y;
                    break;
                }
            }
        }

        // minSubjX stays at w when no column has a pixel above 128. This test therefore catches
        // both an empty subject and one only a single column wide, and returns an unchanged copy.
        if (minSubjX >= maxSubjX)
            return subject.Clone();

        // Step 3: Expand canvas DOWNWARD for shadow room (for feet, etc.)
        // Natural environments: soft, gradual ambient shadow
        int subjWidth = maxSubjX - minSubjX;
        // The shadow depth is 15% of the subject width, with a minimum of 10 rows. A
        // 400-pixel-wide subject gives 60.
        int desiredShadowHeight = Math.Max((int)(subjWidth * 0.15f), 10);
        int spaceBelow = h - maxSubjY - 1;
        // The canvas grows only when the space under the lowest subject row is smaller than the
        // shadow height plus a 5-pixel margin. For example, with h 500, maxSubjY 480 and a desired
        // height of 60, spaceBelow is 19, so expandBottom is 46 and the result is 546 rows tall.
        int expandBottom = Math.Max(0, desiredShadowHeight - spaceBelow + 5);
        int expandedHeight = h + expandBottom;

        // Step 4: Shadow mask with softer corners + natural gradient falloff
        using var extendedMask = new Image<L8>(w, expandedHeight);
        extendedMask.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < expandedHeight; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    int edgeY = (x >= 0 && x < w) ? bottomEdge[x] : -1;
                    if (edgeY < 0)
                    {
                        row[x] = new L8(0);
                        continue;
                    }

                    // Each column's shadow starts just below that column's own bottom edge. Gaps
                    // under overhangs get shadow too, and the subject is drawn over it later.
                    int distBelow = y - edgeY;
                    if (distBelow > 0 && distBelow <= desiredShadowHeight)
                    {
                        // Natural fall: smooth gradient, no artificial effects
                        float t = 1f - (float)distBelow / desiredShadowHeight;
                        // Squaring gives a quadratic fade. For example, 30 rows down out of 60
                        // gives t = 0.5, then 0.25, so the value is 55; one row down gives about
                        // 212.
                        t = t * t;  // Quadratic for even smoother falloff
                        row[x] = new L8((byte)(t * 220));
                    }
                    else
                    {
                        row[x] = new L8(0);
                    }
                }
            }
        });

        // Softer, more natural blur - reduce effect artifacts
        float hBlur = Math.Max(subjWidth * 0.04f * spread, 4f);  // Even softer for natural look
        extendedMask.Mutate(x => x.GaussianBlur(hBlur));

        // Step 5: Composite — shadow where subject is absent, subject where it's present
        var compositeSub = new Image<Rgba32>(w, expandedHeight);

        // Fill shadow area
        compositeSub.ProcessPixelRows(extendedMask, (dstAcc, maskAcc) =>
        {
            for (int y = 0; y < expandedHeight; y++)
            {
                var dstRow = dstAcc.GetRowSpan(y);
                var maskRow = maskAcc.GetRowSpan(y);

                for (int x = 0; x < w; x++)
                {
                    // opacity scales the blurred mask, so before blurring the peak alpha is 220 ×
                    // 0.35 = 77 at the default.
                    byte shadowVal = (byte)(maskRow[x].PackedValue * opacity);
                    dstRow[x] = new Rgba32(0, 0, 0, shadowVal);
                }
            }
        });

        // Restore subject edges (top part of expanded canvas)
        compositeSub.ProcessPixelRows(subject, (dstAcc, srcAcc) =>
        {
            // Only the first h rows hold subject pixels. Added rows below keep shadow alone.
            for (int y = 0; y < h; y++)
            {
                var dstRow = dstAcc.GetRowSpan(y);
                var srcRow = srcAcc.GetRowSpan(y);

                for (int x = 0; x < w; x++)
                {
                    var sp = srcRow[x];
                    // An opaque subject pixel replaces the shadow, and a fully transparent one
                    // leaves it untouched. Partial alpha is blended over it.
                    if (sp.A == 255)
                    {
                        dstRow[x] = sp;
                        continue;
                    }

                    if (sp.A > 0)
                    {
                        var bp = dstRow[x];
                        float fA = sp.A / 255f;
                        float bA = bp.A / 255f;
                        float oA = fA + bA * (1 - fA);
                        if (oA > 0)
                        {
                            byte outR = (byte)((sp.R * fA + bp.R * bA * (1 - fA)) / oA);
                            byte outG = (byte)((sp.G * fA + bp.G * bA * (1 - fA)) / oA);
                            byte outB = (byte)((sp.B * fA + bp.B * bA * (1 - fA)) / oA);
                            dstRow[x] = new Rgba32(outR, outG, outB, (byte)(oA * 255));
                        }
                    }
                }
            }
        });

        // The returned image is h + expandBottom rows tall, so it can be taller than the input.
        // Callers must not assume it matches the subject's size.
        return compositeSub;
    }

    /// <summary>
    /// Backwards-compatible wrapper — converts L8 mask to contact shadow.
    /// Use <c>ApplyContactShadow(Image&lt;Rgba32&gt;)</c> when possible.
    /// </summary>
    public static Image<Rgba32> GenerateContactShadow(
        Image<L8> mask,
        float opacity = 0.35f,
        float spread = 1.0f)
    {
        if (mask == null) return null;

        int w = mask.Width;
        int h = mask.Height;

        // Create an Rgba32 image where the mask is alpha (white = full alpha)
        using var temp = new Image<Rgba32>(w, h);
        temp.ProcessPixelRows(mask, (dstAcc, maskAcc) =>
        {
            for (int y = 0; y < h; y++)
            {
                var dstRow = dstAcc.GetRowSpan(y);
                var maskRow = maskAcc.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    // Mask luminance becomes alpha over black; white means fully present.
                    byte a = maskRow[x].PackedValue;
                    dstRow[x] = new Rgba32(0, 0, 0, a);
                }
            }
        });

        // ApplyContactShadow always returns a new image, so disposing temp on return leaves the
        // result intact.
        return ApplyContactShadow(temp, opacity, spread);
    }
}
