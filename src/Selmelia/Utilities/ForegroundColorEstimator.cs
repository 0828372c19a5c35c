using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Foreground colour estimation for semi-transparent edge pixels (blur-fusion,
    /// Forte &amp; Pitié, "Approximate Fast Foreground Colour Estimation", 2021).
    /// An edge pixel's colour is a mix of subject and old background: I = a·F + (1 − a)·B.
    /// F is estimated from the local alpha-weighted mean of the subject and the local
    /// (1 − a)-weighted mean of the background, so the background colour no longer bleeds into the cut-out.
    /// </summary>
    public static class ForegroundColorEstimator
    {
        /// <summary>
        /// Replaces, in place, the colour of each pixel whose mask value lies between 0 and 255
        /// with its estimated foreground colour. Alpha is left as it is.
        /// </summary>
        /// <param name="image">Cut-out whose RGB is the colour of the original photo.</param>
        /// <param name="mask">Alpha mask, the size of the image.</param>
        /// <param name="radius">Radius of the box window for the local subject/background means.</param>
        /// <param name="iterations">Refinement passes; each pass starts from the previous estimate.</param>
        public static void EstimateForeground(Image<Rgba32> image, Image<L8> mask, int radius, int iterations)
        {
            int w = image.Width;
            int h = image.Height;
            int n = w * h;

            var pixels = new Rgba32[n];
            image.CopyPixelDataTo(pixels);
            var maskBytes = new byte[n];
            mask.CopyPixelDataTo(maskBytes);

            var alpha = new float[n];
            var invAlpha = new float[n];
            for (int i = 0; i < n; i++)
            {
                alpha[i] = maskBytes[i] / 255f;
                invAlpha[i] = 1f - alpha[i];
            }

            var tmp = new float[n];
            var alphaSum = new float[n];
            var invAlphaSum = new float[n];
            BoxSum(alpha, alphaSum, tmp, w, h, radius);
            BoxSum(invAlpha, invAlphaSum, tmp, w, h, radius);

            // Per channel: observed colour, foreground and background estimates (both start at the observed colour)
            var observed = new float[3][];
            var fg = new float[3][];
            var bg = new float[3][];
            for (int c = 0; c < 3; c++)
            {
                observed[c] = new float[n];
                for (int i = 0; i < n; i++)
                {
                    var p = pixels[i];
                    observed[c][i] = (c == 0 ? p.R : c == 1 ? p.G : p.B) / 255f;
                }
                fg[c] = (float[])observed[c].Clone();
                bg[c] = (float[])observed[c].Clone();
            }

            var weighted = new float[n];
            var fgSum = new float[n];
            var bgSum = new float[n];

            for (int iter = 0; iter < iterations; iter++)
            {
                for (int c = 0; c < 3; c++)
                {
                    var f = fg[c];
                    var b = bg[c];
                    var obs = observed[c];

                    for (int i = 0; i < n; i++) weighted[i] = f[i] * alpha[i];
                    BoxSum(weighted, fgSum, tmp, w, h, radius);
                    for (int i = 0; i < n; i++) weighted[i] = b[i] * invAlpha[i];
                    BoxSum(weighted, bgSum, tmp, w, h, radius);

                    for (int i = 0; i < n; i++)
                    {
                        float a = alpha[i];
                        float fBlur = fgSum[i] / (alphaSum[i] + 1e-5f);
                        float bBlur = bgSum[i] / (invAlphaSum[i] + 1e-5f);

                        // Put back the part of the observed colour that the blurred estimates don't explain
                        float residual = obs[i] - a * fBlur - (1f - a) * bBlur;
                        f[i] = Math.Clamp(fBlur + a * residual, 0f, 1f);
                        b[i] = Math.Clamp(bBlur, 0f, 1f);
                    }
                }
            }

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < h; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * w + x;
                        byte m = maskBytes[i];
                        if (m == 0 || m == 255) continue;

                        row[x] = new Rgba32(
                            (byte)(fg[0][i] * 255f + 0.5f),
                            (byte)(fg[1][i] * 255f + 0.5f),
                            (byte)(fg[2][i] * 255f + 0.5f),
                            row[x].A);
                    }
                }
            });
        }

        /// <summary>
        /// Sum over the (2r+1)×(2r+1) window around each pixel, clipped at the image border
        /// (separable running sums).
        /// </summary>
        private static void BoxSum(float[] src, float[] dst, float[] tmp, int w, int h, int r)
        {
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                float sum = 0f;
                for (int x = 0; x <= Math.Min(r, w - 1); x++) sum += src[row + x];
                for (int x = 0; x < w; x++)
                {
                    tmp[row + x] = sum;
                    if (x + r + 1 < w) sum += src[row + x + r + 1];
                    if (x - r >= 0) sum -= src[row + x - r];
                }
            }

            for (int x = 0; x < w; x++)
            {
                float sum = 0f;
                for (int y = 0; y <= Math.Min(r, h - 1); y++) sum += tmp[y * w + x];
                for (int y = 0; y < h; y++)
                {
                    dst[y * w + x] = sum;
                    if (y + r + 1 < h) sum += tmp[(y + r + 1) * w + x];
                    if (y - r >= 0) sum -= tmp[(y - r) * w + x];
                }
            }
        }
    }
}
