/*
 * Softens the partly transparent edge band of a grayscale alpha mask by blending it with an
 * edge-aware guided-filter result computed from the color image. The mask is changed in place: its
 * values are copied first, the filter runs on the image and mask, and each mid-range pixel is
 * rewritten as a mix of its original and filtered values. Null inputs or mismatched sizes leave
 * the mask untouched.
 */
using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Diagnostics;

namespace Selmelia.Utilities
{
    public static class TrimapAlphaMatting
    {
        public static void Refine(Image<Rgba32> image, Image<L8> mask)
        {
            if (image == null || mask == null) return;
            if (image.Width != mask.Width || image.Height != mask.Height) return;

            var sw = Stopwatch.StartNew();

            int width = mask.Width;
            int height = mask.Height;
            int totalPixels = width * height;

            double megaPixels = (width * height) / 1048576.0;
            double scaleFactor = Math.Sqrt(megaPixels); 
            // The radius grows with the square root of the pixel count. A 1024x1024 image (1 MP)
            // gives radius 8, 4096x4096 gives 32, and 512x512 (factor 0.5) is raised to the
            // minimum of 6.
            scaleFactor = Math.Clamp(scaleFactor, 0.5, 4.0);

            // The copy keeps the pre-filter values, because the loop below overwrites the mask row
            // by row.
            byte[] originalMask = new byte[totalPixels];
            mask.CopyPixelDataTo(originalMask);

            int paddingRadius = Math.Max(6, (int)(8 * scaleFactor));
            
            float epsilon = 0.003f; 
            
            using (var guidedImage = FastGuidedFilter.Apply(image, mask, paddingRadius, epsilon, 2))
            {
                byte[] guidedData = new byte[totalPixels];
                guidedImage.CopyPixelDataTo(guidedData);

                mask.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < height; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        int rowOffset = y * width;

                        for (int x = 0; x < width; x++)
                        {
                            int idx = rowOffset + x;
                            byte original = originalMask[idx];

                            if (original > 245 || original < 8) continue;

                            byte refinedGuided = guidedData[idx];
                            
                            float distFromExtreme;
                            // The weight rises linearly from 0 at 8 to 1 at 128 and falls back
                            // toward 0 at 245, so pixels near half alpha take the most filtered
                            // value, at most 70%.
                            if (original <= 128)
                                distFromExtreme = (original - 8f) / 120f; 
                            else
                                distFromExtreme = (245f - original) / 117f;

                            distFromExtreme = Math.Clamp(distFromExtreme, 0f, 1f);

                            float boost = distFromExtreme * 0.7f; 

                            // Clamping stops the filter from dragging strong pixels far down or
                            // weak ones far up. At an original of 220, a filtered 150 is raised to
                            // 202, boost is about 0.15, and the result is 217.
                            if (original > 200) 
                            {
                                refinedGuided = (byte)Math.Max(refinedGuided, original * 0.92f);
                            }
                            else if (original < 40) 
                            {
                                refinedGuided = (byte)Math.Min(refinedGuided, (original * 1.3f) + 10);
                            }

                            byte finalAlpha = (byte)((original * (1f - boost)) + (refinedGuided * boost));
                            row[x] = new L8(finalAlpha);
                        }
                    }
                });

                sw.Stop();
            }
        }
    }
}
