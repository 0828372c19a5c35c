// Stand-in for the text rasteriser of SixLabors.ImageSharp.Drawing, which this project may not use (newer releases
// need a paid licence). SixLabors.Fonts lays the text out and hands over the glyph outlines; they are flattened to
// polygons and filled (non-zero winding) with 4x4 anti-aliasing for DrawingExtensions.DrawText.
using System;
using System.Collections.Generic;
using System.Numerics;
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    internal sealed class GlyphOutlineRenderer : IGlyphRenderer
    {
        private const int SubSamples = 4;
        private readonly List<(Vector2 A, Vector2 B)> _edges = new List<(Vector2 A, Vector2 B)>();
        private Vector2 _figureStart;
        private Vector2 _current;

        public void BeginText(in FontRectangle bounds)
        {
        }

        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

        public void BeginFigure()
        {
        }

        public void MoveTo(Vector2 point)
        {
            _figureStart = point;
            _current = point;
        }

        public void LineTo(Vector2 point)
        {
            _edges.Add((_current, point));
            _current = point;
        }

        public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
        {
            Vector2 start = _current;
            for (int i = 1; i <= 8; i++)
            {
                float t = i / 8f, u = 1f - t;
                LineTo(u * u * start + 2 * u * t * secondControlPoint + t * t * point);
            }
        }

        public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
        {
            Vector2 start = _current;
            for (int i = 1; i <= 12; i++)
            {
                float t = i / 12f, u = 1f - t;
                LineTo(u * u * u * start + 3 * u * u * t * secondControlPoint + 3 * u * t * t * thirdControlPoint + t * t * t * point);
            }
        }

        public void EndFigure()
        {
            if (_current != _figureStart) LineTo(_figureStart);
        }

        public void EndGlyph()
        {
        }

        public void EndText()
        {
        }

        /// <summary>
        /// Reports no decorations, so SetDecoration is left empty and underline, overline or
        /// strikeout requested in the text options is not drawn here, unlike ImageSharp.Drawing,
        /// which draws them.
        /// </summary>
        public TextDecorations EnabledDecorations() => TextDecorations.None;

        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
        {
        }

        /// <summary>Coverage (0..1, row-major) of the collected outlines over <paramref name="area"/>.</summary>
        public float[] Rasterize(out Rectangle area)
        {
            if (_edges.Count == 0)
            {
                area = Rectangle.Empty;
                return Array.Empty<float>();
            }

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var (a, b) in _edges)
            {
                minX = Math.Min(minX, Math.Min(a.X, b.X)); maxX = Math.Max(maxX, Math.Max(a.X, b.X));
                minY = Math.Min(minY, Math.Min(a.Y, b.Y)); maxY = Math.Max(maxY, Math.Max(a.Y, b.Y));
            }
            area = Rectangle.FromLTRB((int)MathF.Floor(minX), (int)MathF.Floor(minY), (int)MathF.Ceiling(maxX) + 1, (int)MathF.Ceiling(maxY) + 1);

            var coverage = new float[area.Width * area.Height];
            var crossings = new List<(float X, int Direction)>();
            for (int row = 0; row < area.Height; row++)
            {
                for (int s = 0; s < SubSamples; s++)
                {
                    float sy = area.Y + row + (s + 0.5f) / SubSamples;
                    crossings.Clear();
                    foreach (var (a, b) in _edges)
                    {
                        if ((a.Y <= sy && b.Y > sy) || (b.Y <= sy && a.Y > sy))
                            crossings.Add((a.X + (sy - a.Y) * (b.X - a.X) / (b.Y - a.Y), b.Y > a.Y ? 1 : -1));
                    }
                    crossings.Sort((p, q) => p.X.CompareTo(q.X));

                    int winding = 0;
                    float spanStart = 0;
                    foreach (var (x, direction) in crossings)
                    {
                        int before = winding;
                        winding += direction;
                        if (before == 0 && winding != 0)
                            spanStart = x;
                        else if (before != 0 && winding == 0)
                            AddSpan(coverage, area, row, spanStart - area.X, x - area.X);
                    }
                }
            }
            return coverage;
        }

        // Adds one sub-scanline's span [x0, x1) (relative to the area) to the pixels it overlaps.
        private static void AddSpan(float[] coverage, Rectangle area, int row, float x0, float x1)
        {
            x0 = Math.Max(0, x0);
            x1 = Math.Min(area.Width, x1);
            for (int px = (int)x0; px < x1; px++)
            {
                float overlap = Math.Min(x1, px + 1) - Math.Max(x0, px);
                if (overlap > 0) coverage[row * area.Width + px] += overlap / SubSamples;
            }
        }
    }
}
