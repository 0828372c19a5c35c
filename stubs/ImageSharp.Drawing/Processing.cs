// Stand-in for the drawing processors of SixLabors.ImageSharp.Drawing, which this project may not use (newer releases
// need a paid licence). Only what the program calls: Fill(Color), Fill(Color, IPath), Draw(Pen, IPath) (MaskEditor's
// brush) and DrawText(RichTextOptions, string, SolidBrush) (AnimatedMediaProcessor's watermark). Shapes are
// rasterised with anti-aliased edges and blended source-over onto any pixel format.
using System;
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    /// <summary>A solid line of a given colour and width.</summary>
    public sealed class Pen
    {
        public Pen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }

        public float Width { get; }
    }

    public static class Pens
    {
        public static Pen Solid(Color color, float width) => new Pen(color, width);
    }

    /// <summary>A single colour to paint with.</summary>
    public sealed class SolidBrush
    {
        public SolidBrush(Color color) => Color = color;

        public Color Color { get; }
    }

    /// <summary>Text layout options (font, origin, alignment) for DrawText.</summary>
    public class RichTextOptions : TextOptions
    {
        public RichTextOptions(Font font) : base(font)
        {
        }
    }

    public static class DrawingExtensions
    {
        /// <summary>Paints the whole image with <paramref name="color"/>.</summary>
        public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color)
            => source.ApplyProcessor(new CoverageProcessor(color, null, (x, y) => 1f));

        /// <summary>Paints the inside of <paramref name="path"/>.</summary>
        public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color, IPath path)
            => source.ApplyProcessor(new CoverageProcessor(color, path.Bounds,
                (x, y) => Math.Clamp(0.5f - path.Distance(new PointF(x + 0.5f, y + 0.5f)), 0f, 1f)));

        /// <summary>Strokes the outline of <paramref name="path"/> with the pen's width (round ends and joins).</summary>
        public static IImageProcessingContext Draw(this IImageProcessingContext source, Pen pen, IPath path)
        {
            float half = pen.Width / 2f;
            RectangleF bounds = path.Bounds;
            bounds.Inflate(half, half);
            return source.ApplyProcessor(new CoverageProcessor(pen.Color, bounds,
                (x, y) => Math.Clamp(half + 0.5f - Math.Abs(path.Distance(new PointF(x + 0.5f, y + 0.5f))), 0f, 1f)));
        }

        /// <summary>Draws <paramref name="text"/> laid out by <paramref name="textOptions"/>.</summary>
        public static IImageProcessingContext DrawText(this IImageProcessingContext source, RichTextOptions textOptions, string text, SolidBrush brush)
        {
            var glyphs = new GlyphOutlineRenderer();
            TextRenderer.RenderTextTo(glyphs, text, textOptions);
            var coverage = glyphs.Rasterize(out Rectangle area);
            return source.ApplyProcessor(new CoverageProcessor(brush.Color, area, (x, y) =>
            {
                int cx = x - area.X, cy = y - area.Y;
                return cx < 0 || cy < 0 || cx >= area.Width || cy >= area.Height ? 0f : Math.Min(1f, coverage[cy * area.Width + cx]);
            }));
        }
    }

    /// <summary>Blends a colour onto every frame, weighted per pixel by a coverage function (0..1).</summary>
    internal sealed class CoverageProcessor : IImageProcessor
    {
        private readonly Color _color;
        private readonly RectangleF? _area;
        private readonly Func<int, int, float> _coverage;

        public CoverageProcessor(Color color, RectangleF? area, Func<int, int, float> coverage)
        {
            _color = color;
            _area = area;
            _coverage = coverage;
        }

        public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle)
            where TPixel : unmanaged, IPixel<TPixel>
            => new Applier<TPixel>(this, source, sourceRectangle);

        private sealed class Applier<TPixel> : IImageProcessor<TPixel>
            where TPixel : unmanaged, IPixel<TPixel>
        {
            private readonly CoverageProcessor _processor;
            private readonly Image<TPixel> _source;
            private readonly Rectangle _rectangle;

            public Applier(CoverageProcessor processor, Image<TPixel> source, Rectangle rectangle)
            {
                _processor = processor;
                _source = source;
                _rectangle = rectangle;
            }

            public void Execute()
            {
                Rectangle bounds = _rectangle;
                if (_processor._area is RectangleF area)
                {
                    bounds = Rectangle.Intersect(bounds, Rectangle.FromLTRB(
                        (int)MathF.Floor(area.Left) - 1, (int)MathF.Floor(area.Top) - 1,
                        (int)MathF.Ceiling(area.Right) + 1, (int)MathF.Ceiling(area.Bottom) + 1));
                }
                if (bounds.Width <= 0 || bounds.Height <= 0) return;

                Vector4 color = _processor._color.ToPixel<RgbaVector>().ToScaledVector4();
                foreach (ImageFrame<TPixel> frame in _source.Frames)
                {
                    frame.ProcessPixelRows(accessor =>
                    {
                        for (int y = bounds.Top; y < bounds.Bottom; y++)
                        {
                            Span<TPixel> row = accessor.GetRowSpan(y);
                            for (int x = bounds.Left; x < bounds.Right; x++)
                            {
                                float a = color.W * _processor._coverage(x, y);
                                if (a <= 0f) continue;

                                // Source-over
                                Vector4 dst = row[x].ToScaledVector4();
                                float outA = a + dst.W * (1f - a);
                                Vector4 result = outA > 0f ? (color * a + dst * (dst.W * (1f - a))) / outA : Vector4.Zero;
                                result.W = outA;
                                row[x].FromScaledVector4(result);
                            }
                        }
                    });
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
