using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Utility for applying echo/trail effect during GIF processing
    /// </summary>
    public static class EchoEffectProcessor
    {
        public enum Direction
        {
            Left,
            Right,
            Up,
            Down
        }

        /// <summary>
        /// Apply echo effect to an image
        /// </summary>
        /// <param name="subject">Original image (foreground isolated)</param>
        /// <param name="copyCount">Number of echo copies (2-5)</param>
        /// <param name="direction">Echo offset direction</param>
        /// <param name="distance">Distance between copies in pixels</param>
        /// <param name="baseOpacity">Opacity of the closest copy (clamped to 0.1-0.9)</param>
        /// <returns>Image with echo effect applied (original drawn over its offset copies)</returns>
        public static Image<Rgba32> Apply(
            Image<Rgba32> subject,
            int copyCount = 3,
            Direction direction = Direction.Right,
            int distance = 30,
            float baseOpacity = 0.5f)
        {
            // Validate parameters
            copyCount = Math.Clamp(copyCount, 2, 5);
            distance = Math.Max(1, distance);
            baseOpacity = Math.Clamp(baseOpacity, 0.1f, 0.9f);

            // Calculate offset for each direction
            int offsetX = 0;
            int offsetY = 0;

            switch (direction)
            {
                case Direction.Left:
                    offsetX = -1;
                    offsetY = 0;
                    break;
                case Direction.Right:
                    offsetX = 1;
                    offsetY = 0;
                    break;
                case Direction.Up:
                    offsetX = 0;
                    offsetY = -1;
                    break;
                case Direction.Down:
                    offsetX = 0;
                    offsetY = 1;
                    break;
            }

            // Calculate max offset to contain all copies
            int horizontalEchoSpace = Math.Abs(offsetX) * distance * copyCount;
            int verticalEchoSpace = Math.Abs(offsetY) * distance * copyCount;

            // Expanded canvas to hold original + all echo copies
            int expandedWidth = subject.Width + horizontalEchoSpace;
            int expandedHeight = subject.Height + verticalEchoSpace;

            // Original is shifted to leave room for echoes going left or up
            int originalX = offsetX < 0 ? horizontalEchoSpace : 0;
            int originalY = offsetY < 0 ? verticalEchoSpace : 0;

            // Create expanded canvas
            var result = new Image<Rgba32>(expandedWidth, expandedHeight);

            // Draw copies in reverse order (furthest to closest to original)
            for (int copyIndex = copyCount; copyIndex >= 1; copyIndex--)
            {
                // Opacity decays linearly outward: closest copy has baseOpacity
                // Formula: opacity = baseOpacity * (1 - (copyIndex - 1) / copyCount)
                float copyOpacity = baseOpacity * (1f - (float)(copyIndex - 1) / (float)copyCount);

                // Position offset for this copy (distance in direction)
                // copyIndex 1 = closest (distance*1), copyIndex 5 = furthest (distance*5)
                int copyOffsetX = originalX + offsetX * distance * copyIndex;
                int copyOffsetY = originalY + offsetY * distance * copyIndex;

                // Create copy with opacity applied
                using (var copy = subject.Clone())
                {
                    copy.ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < copy.Height; y++)
                        {
                            var row = accessor.GetRowSpan(y);
                            for (int x = 0; x < row.Length; x++)
                            {
                                var pixel = row[x];
                                // Apply opacity to alpha channel
                                byte newAlpha = (byte)(pixel.A * copyOpacity);
                                row[x] = new Rgba32(pixel.R, pixel.G, pixel.B, newAlpha);
                            }
                        }
                    });

                    // Composite this copy onto the result canvas
                    CompositeOver(result, copy, copyOffsetX, copyOffsetY);
                }
            }

            // Draw original on top with full opacity
            CompositeOver(result, subject, originalX, originalY);

            return result;
        }

        /// <summary>
        /// Composite src image over dst at specified offset
        /// Simple alpha-over compositing (src over dst)
        /// </summary>
        private static void CompositeOver(Image<Rgba32> dst, Image<Rgba32> src, int offsetX, int offsetY)
        {
            dst.ProcessPixelRows(src, (dstAccessor, srcAccessor) =>
            {
                for (int srcY = 0; srcY < src.Height; srcY++)
                {
                    int dstY = srcY + offsetY;

                    // Skip if outside destination bounds
                    if (dstY < 0 || dstY >= dst.Height)
                        continue;

                    var srcRow = srcAccessor.GetRowSpan(srcY);
                    var dstRow = dstAccessor.GetRowSpan(dstY);

                    for (int srcX = 0; srcX < src.Width; srcX++)
                    {
                        int dstX = srcX + offsetX;

                        // Skip if outside destination bounds
                        if (dstX < 0 || dstX >= dst.Width)
                            continue;

                        var srcPixel = srcRow[srcX];

                        // Skip transparent pixels
                        if (srcPixel.A == 0)
                            continue;

                        var dstPixel = dstRow[dstX];

                        // Alpha blend (Porter-Duff Over)
                        float srcAlpha = srcPixel.A / 255f;
                        float dstAlpha = dstPixel.A / 255f;
                        float outAlpha = srcAlpha + dstAlpha * (1 - srcAlpha);

                        if (outAlpha < 0.001f)
                        {
                            dstRow[dstX] = new Rgba32(0, 0, 0, 0);
                            continue;
                        }

                        byte outR = (byte)((srcPixel.R * srcAlpha + dstPixel.R * dstAlpha * (1 - srcAlpha)) / outAlpha);
                        byte outG = (byte)((srcPixel.G * srcAlpha + dstPixel.G * dstAlpha * (1 - srcAlpha)) / outAlpha);
                        byte outB = (byte)((srcPixel.B * srcAlpha + dstPixel.B * dstAlpha * (1 - srcAlpha)) / outAlpha);
                        byte outA = (byte)(outAlpha * 255);

                        dstRow[dstX] = new Rgba32(outR, outG, outB, outA);
                    }
                }
            });
        }
    }
}
