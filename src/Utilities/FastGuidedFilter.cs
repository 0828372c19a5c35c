using System.Diagnostics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities;

/// <summary>
/// Fast Guided Filter for edge-aware alpha refinement.
/// 
/// Based on the guided image filter; the coefficients are computed at a
/// reduced resolution for speed and applied at full resolution.
/// </summary>
public static class FastGuidedFilter
{
    /// <summary>
    /// Apply Fast Guided Filter to refine alpha matte using original image as guide.
    /// 
    /// Default parameters:
    /// - radius=20: Window size for filter
    /// - eps=0.01: Smoothing parameter
    /// - subsample=4: Process at 1/4 resolution
    /// </summary>
    /// <param name="guide">Original image (RGB, used as guide)</param>
    /// <param name="input">Alpha matte to refine (L8 grayscale)</param>
    /// <param name="radius">Filter radius (default 20)</param>
    /// <param name="epsilon">Smoothing parameter (default 0.01)</param>
    /// <param name="subsample">Subsample factor for speed (default 4)</param>
    /// <returns>Refined alpha matte</returns>
    public static Image<L8> Apply(
        Image<Rgba32> guide,
        Image<L8> input,
        int radius = 20,
        float epsilon = 0.01f,
        int subsample = 4)
    {
        if (guide is null) throw new ArgumentNullException(nameof(guide));
        if (input is null) throw new ArgumentNullException(nameof(input));

        // Both factors are clamped to at least 1 so that the divisions below never divide by zero.
        // A zero or negative radius would also leave the box windows empty.
        subsample = Math.Max(1, subsample);
        radius = Math.Max(1, radius);
        
        var sw = Stopwatch.StartNew();
        
        // The output takes the guide's size. The input is resized to the same subsampled grid as
        // the guide, so its own dimensions need not match.
        int origW = guide.Width;
        int origH = guide.Height;
        
        // Step 1: Resize to the subsampled resolution
        int subW = Math.Max(1, origW / subsample);
        int subH = Math.Max(1, origH / subsample);
        // The window shrinks with the image. For example, radius 20 with subsample 4 gives a
        // radius of 5 on the small grid.
        int subRadius = Math.Max(1, radius / subsample);
        int pixels = subW * subH;
        
        using var guideSmall = guide.Clone(ctx => ctx.Resize(subW, subH));
        // Both small images share subW x subH, so index i refers to the same pixel in every array
        // below.
        using var inputSmall = input.Clone(ctx => ctx.Resize(subW, subH));
        
        // Step 2: Convert to float arrays [0, 1]
        var I_r = new float[pixels]; // Guide R
        var I_g = new float[pixels]; // Guide G  
        var I_b = new float[pixels]; // Guide B
        var p = new float[pixels];   // Input alpha
        
        guideSmall.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < subH; y++)
            {
                var row = accessor.GetRowSpan(y);
                int rowOffset = y * subW;
                for (int x = 0; x < subW; x++)
                {
                    I_r[rowOffset + x] = row[x].R / 255f;
                    I_g[rowOffset + x] = row[x].G / 255f;
                    I_b[rowOffset + x] = row[x].B / 255f;
                }
            }
        });
        
        inputSmall.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < subH; y++)
            {
                var row = accessor.GetRowSpan(y);
                int rowOffset = y * subW;
                for (int x = 0; x < subW; x++)
                {
                    // For L8, the packed value is the single 8-bit luminance byte.
                    p[rowOffset + x] = row[x].PackedValue / 255f;
                }
            }
        });
        
        // Step 3: Compute per-pixel terms
        var IpR = new float[pixels]; // guide_R * input
        var IpG = new float[pixels]; // guide_G * input
        var IpB = new float[pixels]; // guide_B * input
        // These products are needed for the covariances in step 5, which use mean(XY) -
        // mean(X)*mean(Y).
        var II_RR = new float[pixels]; // guide_R * guide_R
        var II_RG = new float[pixels]; // guide_R * guide_G
        var II_RB = new float[pixels]; // guide_R * guide_B
        var II_GG = new float[pixels]; // guide_G * guide_G
        var II_GB = new float[pixels]; // guide_G * guide_B
        var II_BB = new float[pixels]; // guide_B * guide_B
        
        for (int i = 0; i < pixels; i++)
        {
            float r = I_r[i], g = I_g[i], b = I_b[i], pVal = p[i];
            IpR[i] = r * pVal;
            IpG[i] = g * pVal;
            IpB[i] = b * pVal;
            II_RR[i] = r * r;
            II_RG[i] = r * g;
            II_RB[i] = r * b;
            II_GG[i] = g * g;
            II_GB[i] = g * b;
            II_BB[i] = b * b;
        }
        
        // Step 4: Box filter (mean filter) each term
        var meanI_r = BoxBlur(I_r, subW, subH, subRadius);
        var meanI_g = BoxBlur(I_g, subW, subH, subRadius);
        var meanI_b = BoxBlur(I_b, subW, subH, subRadius);
        var meanP = BoxBlur(p, subW, subH, subRadius);
        var meanIpR = BoxBlur(IpR, subW, subH, subRadius);
        var meanIpG = BoxBlur(IpG, subW, subH, subRadius);
        var meanIpB = BoxBlur(IpB, subW, subH, subRadius);
        var meanII_RR = BoxBlur(II_RR, subW, subH, subRadius);
        var meanII_RG = BoxBlur(II_RG, subW, subH, subRadius);
        var meanII_RB = BoxBlur(II_RB, subW, subH, subRadius);
        var meanII_GG = BoxBlur(II_GG, subW, subH, subRadius);
        var meanII_GB = BoxBlur(II_GB, subW, subH, subRadius);
        var meanII_BB = BoxBlur(II_BB, subW, subH, subRadius);
        
        // Step 5: Per pixel, solve (Sigma + eps*U) * a = cov(I, p) with the 3x3
        // color covariance matrix Sigma, then b = mean(p) - a . mean(I)
        var a_r = new float[pixels];
        var a_g = new float[pixels];
        var a_b = new float[pixels];
        var b_coef = new float[pixels];
        
        for (int i = 0; i < pixels; i++)
        {
            float meanPVal = meanP[i];
            
            // The covariance of each guide channel with alpha is taken over the window.
            float covR = meanIpR[i] - meanI_r[i] * meanPVal;
            float covG = meanIpG[i] - meanI_g[i] * meanPVal;
            float covB = meanIpB[i] - meanI_b[i] * meanPVal;
            
            // Epsilon is added only to the diagonal. This regularizes the matrix so it can be
            // inverted, and a larger epsilon shrinks a toward 0, giving smoother output.
            float varRR = meanII_RR[i] - meanI_r[i] * meanI_r[i] + epsilon;
            float varRG = meanII_RG[i] - meanI_r[i] * meanI_g[i];
            float varRB = meanII_RB[i] - meanI_r[i] * meanI_b[i];
            float varGG = meanII_GG[i] - meanI_g[i] * meanI_g[i] + epsilon;
            float varGB = meanII_GB[i] - meanI_g[i] * meanI_b[i];
            float varBB = meanII_BB[i] - meanI_b[i] * meanI_b[i] + epsilon;
            
            // The determinant of the symmetric 3x3 matrix is found by cofactor expansion along the
            // first row.
            float det = varRR * (varGG * varBB - varGB * varGB)
                      - varRG * (varRG * varBB - varRB * varGB)
                      + varRB * (varRG * varGB - varRB * varGG);
            
            // Below this threshold the window is treated as flat. With a = 0 the output there is
            // just the local mean of alpha.
            if (MathF.Abs(det) < 1e-10f)
            {
                // Degenerate case - use mean
                a_r[i] = 0f;
                a_g[i] = 0f;
                a_b[i] = 0f;
                b_coef[i] = meanPVal;
                continue;
            }
            
            float invDet = 1f / det;
            // By Cramer's rule, each coefficient is the determinant with one column replaced by
            // the covariance vector, divided by det.
            a_r[i] = invDet * (covR * (varGG * varBB - varGB * varGB)
                             - covG * (varRG * varBB - varRB * varGB)
                             + covB * (varRG * varGB - varRB * varGG));
            a_g[i] = invDet * (varRR * (covG * varBB - covB * varGB)
                             - covR * (varRG * varBB - varGB * varRB)
                             + varRB * (varRG * covB - covG * varRB));
            a_b[i] = invDet * (varRR * (varGG * covB - varGB * covG)
                             - varRG * (varRG * covB - varRB * covG)
                             + covR * (varRG * varGB - varGG * varRB));
            b_coef[i] = meanPVal - a_r[i] * meanI_r[i] - a_g[i] * meanI_g[i] - a_b[i] * meanI_b[i];
        }
        
        // Step 6: Average coefficients a and b
        var meanA_r = BoxBlur(a_r, subW, subH, subRadius);
        var meanA_g = BoxBlur(a_g, subW, subH, subRadius);
        var meanA_b = BoxBlur(a_b, subW, subH, subRadius);
        var meanB = BoxBlur(b_coef, subW, subH, subRadius);
        
        // Step 7: Upsample the coefficients bilinearly and apply the filter at original resolution
        var result = new Image<L8>(origW, origH);
        
        // Apply: q = a_r * I_r + a_g * I_g + a_b * I_b + b
        float scaleX = (float)(subW - 1) / Math.Max(1, origW - 1);
        float scaleY = (float)(subH - 1) / Math.Max(1, origH - 1);
        
        guide.ProcessPixelRows(result, (guideAccessor, resultAccessor) =>
        {
            for (int y = 0; y < origH; y++)
            {
                var guideRow = guideAccessor.GetRowSpan(y);
                var resultRow = resultAccessor.GetRowSpan(y);
                float subYF = y * scaleY;
                // The clamp keeps float rounding from indexing past the last row.
                int sy0 = Math.Min((int)subYF, subH - 1);
                // On the last row sy1 equals sy0, so both rows blend to the same value.
                int sy1 = Math.Min(sy0 + 1, subH - 1);
                float fy = subYF - sy0;
                
                for (int x = 0; x < origW; x++)
                {
                    float subXF = x * scaleX;
                    int sx0 = Math.Min((int)subXF, subW - 1);
                    int sx1 = Math.Min(sx0 + 1, subW - 1);
                    float fx = subXF - sx0;
                    
                    // Bilinear interpolation of mean coefficients at subsampled res
                    float a_r_val = BilinearSample(meanA_r, subW, sx0, sy0, sx1, sy1, fx, fy);
                    float a_g_val = BilinearSample(meanA_g, subW, sx0, sy0, sx1, sy1, fx, fy);
                    float a_b_val = BilinearSample(meanA_b, subW, sx0, sy0, sx1, sy1, fx, fy);
                    float b_val = BilinearSample(meanB, subW, sx0, sy0, sx1, sy1, fx, fy);
                    
                    // Apply guided filter at original resolution using guide RGB
                    float guideR = guideRow[x].R / 255f;
                    float guideG = guideRow[x].G / 255f;
                    float guideB = guideRow[x].B / 255f;
                    
                    // This is the linear model q = a . I + b, evaluated with the full-resolution
                    // guide colour.
                    float filtered = a_r_val * guideR + a_g_val * guideG + a_b_val * guideB + b_val;
                    
                    // The linear model can overshoot [0, 1], so the result is clamped. The byte
                    // cast truncates rather than rounds, so 0.999 becomes 254.
                    resultRow[x] = new L8((byte)(Math.Clamp(filtered, 0f, 1f) * 255f));
                }
            }
        });
        
        sw.Stop();
        return result;
    }
    
    /// <summary>
    /// Separable sliding-window box blur, O(1) per pixel.
    /// </summary>
    private static float[] BoxBlur(float[] data, int width, int height, int radius)
    {
        var result = new float[data.Length];
        var temp = new float[data.Length];
        
        // Horizontal pass (for each row, compute local averages)
        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * width;
            float sum = 0f;
            int count = 0;
            
            // Initialize window
            for (int x = 0; x <= Math.Min(radius, width - 1); x++)
            {
                sum += data[rowOffset + x];
                count++;
            }
            // Dividing by count rather than the full window size means border pixels average only
            // the samples that exist. With radius 2, column 0 averages 3 values.
            temp[rowOffset] = sum / count;
            
            // Slide window (only update at edges)
            for (int x = 1; x < width; x++)
            {
                // As the window moves right, it adds column x + radius and drops column x - radius
                // - 1. Each bound is skipped when it falls outside the row.
                int addIdx = x + radius;
                if (addIdx < width)
                {
                    sum += data[rowOffset + addIdx];
                    count++;
                }
                
                int removeIdx = x - radius - 1;
                if (removeIdx >= 0)
                {
                    sum -= data[rowOffset + removeIdx];
                    count--;
                }
                
                // The count is never zero, because the window always contains column x itself.
                temp[rowOffset + x] = sum / count;
            }
        }
        
        // Vertical pass (for each column, compute local averages)
        for (int x = 0; x < width; x++)
        {
            float sum = 0f;
            int count = 0;
            
            for (int y = 0; y <= Math.Min(radius, height - 1); y++)
            {
                sum += temp[y * width + x];
                count++;
            }
            result[x] = sum / count;
            
            for (int y = 1; y < height; y++)
            {
                int addIdx = y + radius;
                if (addIdx < height)
                {
                    sum += temp[addIdx * width + x];
                    count++;
                }
                
                int removeIdx = y - radius - 1;
                if (removeIdx >= 0)
                {
                    sum -= temp[removeIdx * width + x];
                    count--;
                }
                
                result[y * width + x] = sum / count;
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Bilinear interpolation helper
    /// </summary>
    private static float BilinearSample(float[] data, int width,
        int x0, int y0, int x1, int y1, float fx, float fy)
    {
        float v00 = data[y0 * width + x0];
        float v10 = data[y0 * width + x1];
        float v01 = data[y1 * width + x0];
        float v11 = data[y1 * width + x1];
        
        // fx and fy weight x1 and y1. A value of 0 returns the x0/y0 sample unchanged.
        float v0 = v00 * (1 - fx) + v10 * fx;
        float v1 = v01 * (1 - fx) + v11 * fx;
        
        return v0 * (1 - fy) + v1 * fy;
    }
}
