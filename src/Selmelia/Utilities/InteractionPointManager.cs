using System;
using System.Collections.Generic;
using System.Linq;
using Selmelia.Utilities;

namespace Selmelia.Utilities
{
    using PointPrompt = SAMProcessor.PointPrompt;
    using SubjectSelectionMode = Selmelia.Views.RemoveBackgroundTab.SAMSelectionMode;

    /// <summary>
    /// Manages a centralized collection of click-based interaction points for SAM selection.
    /// Supports both positive (include) and negative (exclude) points.
    /// </summary>
    public class InteractionPointManager
    {
        private readonly List<PointPrompt> _points = new List<PointPrompt>();
        private readonly int _maxPoints;
        private SubjectSelectionMode _mode;
        
        /// <summary>
        /// Raised when the points collection changes (add, remove, clear).
        /// </summary>
        public event EventHandler PointsChanged;
        
        public InteractionPointManager(int maxPoints = 20)
        {
            _maxPoints = maxPoints;
        }
        
        /// <summary>
        /// Gets a read-only view of all current points.
        /// </summary>
        public IReadOnlyList<PointPrompt> Points => _points.AsReadOnly();
        
        /// <summary>
        /// Gets the count of positive (include) points.
        /// </summary>
        public int PositiveCount => _points.Count(p => p.IsPositive);
        
        /// <summary>
        /// Gets the count of negative (exclude) points.
        /// </summary>
        public int NegativeCount => _points.Count(p => !p.IsPositive);
        
        /// <summary>
        /// Gets the total count of all points.
        /// </summary>
        public int Count => _points.Count;
        
        /// <summary>
        /// Returns true if there are any points.
        /// </summary>
        public bool HasPoints => _points.Count > 0;
        
        /// <summary>
        /// Returns true if more points can be added.
        /// </summary>
        public bool CanAddMore => _points.Count < _maxPoints;
        
        /// <summary>
        /// The current subject selection mode.
        /// </summary>
        public SubjectSelectionMode Mode
        {
            get => _mode;
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    ModeChanged?.Invoke(this, EventArgs.Empty);
                    // Mode change triggers reprocessing
                    if (_points.Count > 0)
                    {
                        OnPointsChanged();
                    }
                }
            }
        }
        
        /// <summary>
        /// Raised when the mode changes (for UI updates).
        /// </summary>
        public event EventHandler ModeChanged;
        
        /// <summary>
        /// Adds a new interaction point.
        /// </summary>
        /// <param name="x">X coordinate in source image space.</param>
        /// <param name="y">Y coordinate in source image space.</param>
        /// <param name="isPositive">True for include, false for exclude.</param>
        /// <returns>True if added successfully, false if max points reached.</returns>
        public bool AddPoint(int x, int y, bool isPositive)
        {
            if (_points.Count >= _maxPoints)
                return false;
            
            _points.Add(new PointPrompt(x, y, isPositive));
            OnPointsChanged();
            return true;
        }
        
        /// <summary>
        /// Removes the most recently added point.
        /// </summary>
        /// <returns>The removed point, or null if empty.</returns>
        public PointPrompt RemoveLastPoint()
        {
            if (_points.Count == 0)
                return null;
            
            var removed = _points[_points.Count - 1];
            _points.RemoveAt(_points.Count - 1);
            OnPointsChanged();
            return removed;
        }
        
        /// <summary>
        /// Removes a point at the specified index.
        /// </summary>
        /// <param name="index">Zero-based index of the point to remove.</param>
        /// <returns>True if removed successfully.</returns>
        public bool RemovePointAt(int index)
        {
            if (index < 0 || index >= _points.Count)
                return false;
            
            _points.RemoveAt(index);
            OnPointsChanged();
            return true;
        }
        
        /// <summary>
        /// Removes all points within a certain distance of the specified coordinates.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        /// <param name="radius">Maximum distance to consider.</param>
        /// <returns>Number of points removed.</returns>
        public int RemovePointsNear(int x, int y, int radius = 10)
        {
            int radiusSq = radius * radius;
            int removed = _points.RemoveAll(p =>
            {
                int dx = p.X - x;
                int dy = p.Y - y;
                return (dx * dx + dy * dy) <= radiusSq;
            });
            
            if (removed > 0)
                OnPointsChanged();
            
            return removed;
        }
        
        /// <summary>
        /// Removes all points.
        /// </summary>
        public void Clear()
        {
            if (_points.Count > 0)
            {
                _points.Clear();
                OnPointsChanged();
            }
        }
        
        /// <summary>
        /// Removes all positive (include) points.
        /// </summary>
        public void ClearPositivePoints()
        {
            if (_points.RemoveAll(p => p.IsPositive) > 0)
                OnPointsChanged();
        }
        
        /// <summary>
        /// Removes all negative (exclude) points.
        /// </summary>
        public void ClearNegativePoints()
        {
            if (_points.RemoveAll(p => !p.IsPositive) > 0)
                OnPointsChanged();
        }
        
        /// <summary>
        /// Gets the point nearest to the specified coordinates.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        /// <param name="maxDistance">Maximum distance to consider.</param>
        /// <returns>Tuple of (Point, Index) or null if no point within maxDistance.</returns>
        public (PointPrompt Point, int Index)? GetNearestPoint(int x, int y, int maxDistance = 20)
        {
            if (_points.Count == 0)
                return null;
            
            int maxDistSq = maxDistance * maxDistance;
            int nearestIndex = -1;
            int nearestDistSq = int.MaxValue;
            
            for (int i = 0; i < _points.Count; i++)
            {
                int dx = _points[i].X - x;
                int dy = _points[i].Y - y;
                int distSq = dx * dx + dy * dy;
                
                if (distSq < nearestDistSq && distSq <= maxDistSq)
                {
                    nearestDistSq = distSq;
                    nearestIndex = i;
                }
            }
            
            return nearestIndex >= 0 ? (_points[nearestIndex], nearestIndex) : null;
        }
        
        /// <summary>
        /// Returns a clone of all points for use in processing.
        /// </summary>
        public List<PointPrompt> ClonePoints()
        {
            return _points.Select(p => new PointPrompt(p.X, p.Y, p.IsPositive)).ToList();
        }
        
        /// <summary>
        /// Restores points from a saved backup.
        /// </summary>
        /// <param name="points">Points to restore.</param>
        public void RestorePoints(IEnumerable<PointPrompt> points)
        {
            _points.Clear();
            if (points != null)
            {
                foreach (var point in points.Take(_maxPoints))
                {
                    _points.Add(new PointPrompt(point.X, point.Y, point.IsPositive));
                }
            }
            OnPointsChanged();
        }
        
        private void OnPointsChanged()
        {
            PointsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
