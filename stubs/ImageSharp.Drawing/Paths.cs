// Stand-in for the shapes of SixLabors.ImageSharp.Drawing, which this project may not use (newer releases need a
// paid licence). Only what MaskEditor's brush draws: a disc (EllipsePolygon) and an open polyline
// (PathBuilder.AddLines(...).Build()). DrawingExtensions (Processing.cs) rasterises them.
using System;
using System.Collections.Generic;

namespace SixLabors.ImageSharp.Drawing
{
    /// <summary>A shape the drawing extensions can rasterise.</summary>
    public interface IPath
    {
        /// <summary>Bounding box of the outline.</summary>
        RectangleF Bounds { get; }

        /// <summary>Distance from <paramref name="point"/> to the outline; negative inside a closed shape.</summary>
        float Distance(PointF point);
    }

    /// <summary>A circle around a centre point.</summary>
    public sealed class EllipsePolygon : IPath
    {
        private readonly PointF _center;
        private readonly float _radius;

        public EllipsePolygon(PointF center, float radius)
        {
            _center = center;
            _radius = radius;
        }

        /// <summary>
        /// This is an exact circle, unlike ImageSharp's EllipsePolygon, whose outline is a polygon
        /// approximating the ellipse.
        /// </summary>
        public RectangleF Bounds => new RectangleF(_center.X - _radius, _center.Y - _radius, _radius * 2, _radius * 2);

        public float Distance(PointF point)
        {
            float dx = point.X - _center.X, dy = point.Y - _center.Y;
            return MathF.Sqrt(dx * dx + dy * dy) - _radius;
        }
    }

    /// <summary>Builds an open path from connected line segments.</summary>
    public sealed class PathBuilder
    {
        private readonly List<PointF> _points = new List<PointF>();

        public PathBuilder AddLines(IEnumerable<PointF> points)
        {
            _points.AddRange(points);
            return this;
        }

        public IPath Build() => new Polyline(_points.ToArray());
    }

    /// <summary>Open polyline: it has no inside, only a distance to its segments.</summary>
    internal sealed class Polyline : IPath
    {
        private readonly PointF[] _points;

        public Polyline(PointF[] points) => _points = points;

        public RectangleF Bounds
        {
            get
            {
                if (_points.Length == 0) return RectangleF.Empty;
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                foreach (var p in _points)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                }
                return RectangleF.FromLTRB(minX, minY, maxX, maxY);
            }
        }

        public float Distance(PointF point)
        {
            float best = float.MaxValue;
            for (int i = 0; i < _points.Length; i++)
            {
                PointF a = _points[i];
                PointF b = i + 1 < _points.Length ? _points[i + 1] : a;
                float abX = b.X - a.X, abY = b.Y - a.Y;
                float lengthSq = abX * abX + abY * abY;
                float t = lengthSq > 0 ? Math.Clamp(((point.X - a.X) * abX + (point.Y - a.Y) * abY) / lengthSq, 0f, 1f) : 0f;
                float dx = point.X - (a.X + t * abX), dy = point.Y - (a.Y + t * abY);
                best = Math.Min(best, MathF.Sqrt(dx * dx + dy * dy));
            }
            return best;
        }
    }
}
