using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Renders SAM mask overlays and point prompts for the background removal canvas.
    /// </summary>
    public class MaskOverlayRenderer
    {
        /// <summary>
        /// Color for the mask overlay (semi-transparent blue tint)
        /// </summary>
        public Color MaskColor { get; set; } = Color.FromArgb(102, 0, 120, 255); // 40% #0078FF

        /// <summary>
        /// Opacity of the mask overlay (0.0 to 1.0)
        /// </summary>
        public double MaskOpacity { get; set; } = 0.4;

        /// <summary>
        /// Size of point prompt markers in pixels
        /// </summary>
        public double PointSize { get; set; } = 12;

        /// <summary>
        /// Color for positive (include) points
        /// </summary>
        public Color PositivePointColor { get; set; } = Colors.LimeGreen;

        /// <summary>
        /// Color for negative (exclude) points
        /// </summary>
        public Color NegativePointColor { get; set; } = Colors.Red;

        /// <summary>
        /// Creates a bitmap overlay for the given mask
        /// </summary>
        /// <param name="mask">Binary mask (L8 grayscale where > 128 = foreground)</param>
        /// <returns>Frozen BitmapSource with colored overlay</returns>
        public BitmapSource? CreateOverlayBitmap(Image<L8>? mask)
        {
            if (mask == null) return null;

            int width = mask.Width;
            int height = mask.Height;

            // Create BGRA pixel buffer
            byte[] pixels = new byte[width * height * 4];

            byte r = MaskColor.R;
            byte g = MaskColor.G;
            byte b = MaskColor.B;
            // MaskColor's own alpha is ignored; only MaskOpacity sets transparency. 0.4 × 255
            // gives 102.
            byte baseAlpha = (byte)(MaskOpacity * 255);

            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    Span<L8> maskRow = accessor.GetRowSpan(y);
                    int offset = y * width * 4;
                    for (int x = 0; x < width; x++)
                    {
                        int idx = offset + x * 4;
                        byte value = maskRow[x].PackedValue;

                        if (value > 128)
                        {
                            // Foreground - show tint
                            // Scale alpha based on distance from threshold for soft edges
                            byte alpha = (byte)(((value - 128) * baseAlpha) / 127);
                            // BGRA byte order for Bgra32 PixelFormat
                            pixels[idx] = b;
                            pixels[idx + 1] = g;
                            pixels[idx + 2] = r;
                            pixels[idx + 3] = alpha;
                        }
                        else
                        {
                            // Background - transparent
                            pixels[idx] = 0;
                            pixels[idx + 1] = 0;
                            pixels[idx + 2] = 0;
                            pixels[idx + 3] = 0;
                        }
                    }
                }
            });

            // Create BitmapSource from pixel buffer
            var bitmap = BitmapSource.Create(
                width,
                height,
                96, 96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                pixels,
                width * 4);

            // Freezing lets the bitmap be used on threads other than the one that created it.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Creates an inverted overlay where background is tinted instead of foreground.
        /// Shows the tint on areas that will be kept after inversion.
        /// </summary>
        public BitmapSource? CreateInvertedOverlayBitmap(Image<L8>? mask)
        {
            if (mask == null) return null;

            int width = mask.Width;
            int height = mask.Height;

            // Create BGRA pixel buffer
            byte[] pixels = new byte[width * height * 4];

            byte r = MaskColor.R;
            byte g = MaskColor.G;
            byte b = MaskColor.B;
            byte baseAlpha = (byte)(MaskOpacity * 255);

            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    Span<L8> maskRow = accessor.GetRowSpan(y);
                    int offset = y * width * 4;
                    for (int x = 0; x < width; x++)
                    {
                        int idx = offset + x * 4;
                        byte value = maskRow[x].PackedValue;

                        if (value < 128)
                        {
                            // Background (after inversion will be kept) - show tint
                            byte alpha = (byte)(((128 - value) * baseAlpha) / 128);
                            // BGRA byte order for Bgra32 PixelFormat
                            pixels[idx] = b;
                            pixels[idx + 1] = g;
                            pixels[idx + 2] = r;
                            pixels[idx + 3] = alpha;
                        }
                        else
                        {
                            // Foreground (after inversion will be removed) - transparent
                            pixels[idx] = 0;
                            pixels[idx + 1] = 0;
                            pixels[idx + 2] = 0;
                            pixels[idx + 3] = 0;
                        }
                    }
                }
            });

            var bitmap = BitmapSource.Create(
                width,
                height,
                96, 96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                pixels,
                width * 4);

            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Creates an overlay bitmap downscaled to fit the given maximum display dimensions.
        /// </summary>
        public BitmapSource? CreateOverlayBitmap(Image<L8>? mask, int maxDisplayWidth, int maxDisplayHeight)
        {
            if (mask == null) return null;

            long maskPixels = (long)mask.Width * mask.Height;
            long displayPixels = (long)maxDisplayWidth * maxDisplayHeight;
            // Only pixel counts are compared, so a 4000×100 mask against a 1000×1000 box is
            // returned at full size. Non-positive limits also skip scaling.
            if (maskPixels <= displayPixels || maxDisplayWidth <= 0 || maxDisplayHeight <= 0)
                return CreateOverlayBitmap(mask);

            // The scaled mask has exactly the display box size, so its aspect ratio follows the
            // box. Nearest-neighbour keeps only values that exist in the source, with no blended
            // ones around the 128 threshold.
            using var scaled = mask.Clone(ctx => ctx.Resize(maxDisplayWidth, maxDisplayHeight, KnownResamplers.NearestNeighbor));
            return CreateOverlayBitmap(scaled);
        }

        /// <summary>
        /// Creates an inverted overlay bitmap downscaled to fit the given maximum display dimensions.
        /// </summary>
        public BitmapSource? CreateInvertedOverlayBitmap(Image<L8>? mask, int maxDisplayWidth, int maxDisplayHeight)
        {
            if (mask == null) return null;

            long maskPixels = (long)mask.Width * mask.Height;
            long displayPixels = (long)maxDisplayWidth * maxDisplayHeight;
            if (maskPixels <= displayPixels || maxDisplayWidth <= 0 || maxDisplayHeight <= 0)
                return CreateInvertedOverlayBitmap(mask);

            using var scaled = mask.Clone(ctx => ctx.Resize(maxDisplayWidth, maxDisplayHeight, KnownResamplers.NearestNeighbor));
            return CreateInvertedOverlayBitmap(scaled);
        }

        /// <summary>
        /// Renders point prompts to a DrawingContext
        /// </summary>
        /// <param name="dc">Drawing context to render to</param>
        /// <param name="points">Collection of points to render</param>
        /// <param name="imageRect">The rectangle representing the image bounds</param>
        /// <param name="imageWidth">Original image width</param>
        /// <param name="imageHeight">Original image height</param>
        public void RenderPoints(DrawingContext dc, IReadOnlyList<SAMProcessor.PointPrompt> points, Rect imageRect, int imageWidth, int imageHeight)
        {
            // A null context or an empty list draws nothing.
            if (dc == null || points == null || points.Count == 0) return;

            // Scale maps image pixels to display units for each axis. Because this is double
            // division, a zero image width or height yields infinity or NaN instead of throwing.
            double scaleX = imageRect.Width / imageWidth;
            double scaleY = imageRect.Height / imageHeight;
            double halfSize = PointSize / 2;

            var positiveBrush = new SolidColorBrush(PositivePointColor);
            var negativeBrush = new SolidColorBrush(NegativePointColor);
            var outlineBrush = new SolidColorBrush(Colors.White);
            var outlinePen = new Pen(new SolidColorBrush(Colors.Black), 2);

            positiveBrush.Freeze();
            negativeBrush.Freeze();
            outlineBrush.Freeze();
            outlinePen.Freeze();

            foreach (var point in points)
            {
                double displayX = imageRect.X + point.X * scaleX;
                double displayY = imageRect.Y + point.Y * scaleY;

                var brush = point.IsPositive ? positiveBrush : negativeBrush;

                // Draw black outline ring, then the filled marker
                var center = new Point(displayX, displayY);
                // The 2-pixel pen centred on radius+1 spans radius to radius+2, so the black ring
                // sits just outside the filled disc drawn next.
                dc.DrawEllipse(null, outlinePen, center, halfSize + 1, halfSize + 1);
                dc.DrawEllipse(brush, null, center, halfSize, halfSize);

                // Draw inner indicator (+ for positive, - for negative)
                var indicatorPen = new Pen(outlineBrush, 2);
                indicatorPen.Freeze();

                // With the default PointSize of 12, each arm of the plus or minus reaches 3.6
                // pixels from the centre.
                double indicatorHalf = halfSize * 0.6;

                if (point.IsPositive)
                {
                    // Plus sign
                    dc.DrawLine(indicatorPen,
                        new Point(displayX - indicatorHalf, displayY),
                        new Point(displayX + indicatorHalf, displayY));
                    dc.DrawLine(indicatorPen,
                        new Point(displayX, displayY - indicatorHalf),
                        new Point(displayX, displayY + indicatorHalf));
                }
                else
                {
                    // Minus sign
                    dc.DrawLine(indicatorPen,
                        new Point(displayX - indicatorHalf, displayY),
                        new Point(displayX + indicatorHalf, displayY));
                }
            }
        }

        /// <summary>
        /// Creates a list of geometry objects representing point hit areas for interaction
        /// </summary>
        public List<(int Index, EllipseGeometry Geometry)> CreatePointHitAreas(
            IReadOnlyList<SAMProcessor.PointPrompt> points,
            Rect imageRect,
            int imageWidth,
            int imageHeight)
        {
            var hitAreas = new List<(int, EllipseGeometry)>();

            if (points == null || points.Count == 0) return hitAreas;

            double scaleX = imageRect.Width / imageWidth;
            double scaleY = imageRect.Height / imageHeight;
            // With the default PointSize of 12, the hit radius is 10 against a drawn radius of 6,
            // or 8 including the outline.
            double hitSize = PointSize / 2 + 4; // Slightly larger than visual for easier clicking

            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                double displayX = imageRect.X + point.X * scaleX;
                double displayY = imageRect.Y + point.Y * scaleY;

                var geometry = new EllipseGeometry(
                    new Point(displayX, displayY),
                    hitSize,
                    hitSize);
                geometry.Freeze();

                // Index is the position in points, so it matches only while that list keeps its
                // order.
                hitAreas.Add((i, geometry));
            }

            return hitAreas;
        }

        /// <summary>
        /// Creates a DrawingBrush containing all points for efficient rendering
        /// </summary>
        public DrawingBrush? CreatePointsVisualBrush(
            IReadOnlyList<SAMProcessor.PointPrompt>? points,
            int imageWidth,
            int imageHeight)
        {
            if (points == null || points.Count == 0) return null;

            var drawingGroup = new DrawingGroup();

            using (var dc = drawingGroup.Open())
            {
                // Points are already in image coordinates, so we render at 1:1
                RenderPoints(dc, points, new Rect(0, 0, imageWidth, imageHeight), imageWidth, imageHeight);
            }

            var brush = new DrawingBrush(drawingGroup);
            // The absolute viewbox covers the whole image and Fill stretches it onto the painted
            // area, so markers keep their place relative to the image at any display size.
            brush.Viewbox = new Rect(0, 0, imageWidth, imageHeight);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Stretch = Stretch.Fill;
            brush.Freeze();

            return brush;
        }
    }
}
