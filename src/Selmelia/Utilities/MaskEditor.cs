using System;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Handles mask editing functionality for AI inpainting
    /// </summary>
    public class MaskEditor : IDisposable
    {
        private Image<L8> _currentMask;  // Current/working mask
        private Image<L8> _baseMask;     // Original AI mask to reset to
        private readonly List<MaskEditAction> _undoStack = new List<MaskEditAction>();
        private int _undoIndex = -1;
        private bool _disposed;

        /// <summary>
        /// Current brush size in pixels
        /// </summary>
        public int BrushSize { get; set; } = 20;

        /// <summary>
        /// Brush hardness (0-100)
        /// </summary>
        public int BrushHardness { get; set; } = 80;

        /// <summary>
        /// Maximum undo history
        /// </summary>
        public int MaxUndoHistory { get; set; } = 20;

        /// <summary>
        /// Get the current mask for inpainting
        /// </summary>
        public Image<L8> CurrentMask => _currentMask;

        /// <summary>
        /// Whether the mask has been modified
        /// </summary>
        public bool IsMaskDirty { get; private set; }

        /// <summary>
        /// Check if can undo
        /// </summary>
        public bool CanUndo => _undoIndex > 0;

        /// <summary>
        /// Check if can redo
        /// </summary>
        public bool CanRedo => _undoIndex < _undoStack.Count - 1;

        /// <summary>
        /// Event fired when mask changes
        /// </summary>
        public event EventHandler MaskChanged;

        /// <summary>
        /// Create a mask editor from an AI-generated mask
        /// </summary>
        public void SetBaseMask(Image<L8> mask)
        {
            // Dispose old mask if exists
            _baseMask?.Dispose();
            // The argument is cloned, so the caller keeps ownership of the image it passed in.
            // Passing null clears the base mask.
            _baseMask = mask?.Clone();
            
            // Initialize current mask to base mask if not already set by SAM
            if (_currentMask == null && mask != null)
            {
                _currentMask = mask.Clone();
                // The initial snapshot is recorded only when this call creates the current mask. A
                // base mask set after SAM leaves the history untouched.
                SaveUndoState("Initial");
            }
        }

        /// <summary>
        /// Set SAM mask with combination options
        /// </summary>
        public enum MaskCombineMode
        {
            /// <summary>
            /// Use only SAM mask (default)
            /// </summary>
            SAMOnly = 0,
            
            /// <summary>
            /// Keep only AI-generated mask
            /// </summary>
            AIOnly = 1,
            
            /// <summary>
            /// Union of both masks (OR operation)
            /// </summary>
            Union = 2,
            
            /// <summary>
            /// Intersection of both masks (AND operation)
            /// </summary>
            Intersection = 3,
            
            /// <summary>
            /// Use SAM to refine AI mask boundaries
            /// </summary>
            SAMRefinement = 4,
            
            /// <summary>
            /// Use SAM mask to add content (positive points)
            /// </summary>
            SAMGuidedKeep = 5,
            
            /// <summary>
            /// Use SAM mask to remove content (negative points)
            /// </summary>
            SAMGuidedRemove = 6,
            
            /// <summary>
            /// Use SAM boundaries with AI-generated fill
            /// </summary>
            SAMBoundaryAIAlpha = 7
        }
        
        /// <summary>
        /// Set SAM-generated mask based on combination mode
        /// </summary>
        public void SetSAMMask(Image<L8> mask, MaskCombineMode combineMode = MaskCombineMode.SAMOnly)
        {
            if (mask == null) return;

            // With a base mask, all four SAM-guided modes rebuild the current mask from the base,
            // and any edits on the current mask are discarded. Without a base mask, SAMGuidedKeep
            // and SAMGuidedRemove fall through to a plain replace. SAMBoundaryAIAlpha falls
            // through to CombineMasks, which leaves the current mask unchanged for it.
            if (_baseMask != null && (combineMode == MaskCombineMode.SAMRefinement ||
                                      combineMode == MaskCombineMode.SAMGuidedKeep ||
                                      combineMode == MaskCombineMode.SAMGuidedRemove ||
                                      combineMode == MaskCombineMode.SAMBoundaryAIAlpha))
            {
                // For SAM refinement modes, apply SAM to refine AI mask
                _currentMask?.Dispose();
                _currentMask = CombineSAMWithBase(_baseMask, mask);
            }
            else if (_currentMask == null || combineMode == MaskCombineMode.SAMOnly || 
                     combineMode == MaskCombineMode.SAMGuidedKeep || combineMode == MaskCombineMode.SAMGuidedRemove)
            {
                // Replace current mask with SAM mask
                _currentMask?.Dispose();
                _currentMask = mask.Clone();
            }
            else
            {
                // Combine SAM mask with current mask
                CombineMasks(_currentMask, mask, combineMode);
            }

            IsMaskDirty = true;
            SaveUndoState($"SAM Mask ({combineMode})");
            OnMaskChanged();
        }

        /// <summary>
        /// Combine SAM mask with base AI mask for better refinement
        /// </summary>
        private Image<L8> CombineSAMWithBase(Image<L8> aiMask, Image<L8> samMask)
        {
            // Create result from AI mask
            var result = aiMask.Clone();
            
            // Resize SAM mask if needed
            Image<L8> resizedSam = samMask;
            // The resized copy is owned here and disposed after use. The caller's SAM mask is
            // never mutated on this path.
            bool samResized = false;
            
            if (samMask.Width != aiMask.Width || samMask.Height != aiMask.Height)
            {
                // Both images must share dimensions before ProcessPixelRows walks their rows
                // together with one index.
                resizedSam = samMask.Clone();
                resizedSam.Mutate(ctx => ctx.Resize(aiMask.Width, aiMask.Height));
                samResized = true;
            }
            
            // Use SAM to refine AI mask boundaries
            result.ProcessPixelRows(resizedSam, (resultAccessor, samAccessor) =>
            {
                for (int y = 0; y < result.Height; y++)
                {
                    var resultRow = resultAccessor.GetRowSpan(y);
                    var samRow = samAccessor.GetRowSpan(y);
                    
                    for (int x = 0; x < result.Width; x++)
                    {
                        byte aiValue = resultRow[x].PackedValue;
                        byte samValue = samRow[x].PackedValue;
                        
                        // If SAM is very confident (high or low), use it
                        // Otherwise, blend for smooth transition
                        if (samValue < 50) // SAM says remove
                        {
                            // SAM below 50 clears the pixel whatever the AI mask held, and SAM
                            // above 200 leaves the AI value as it is.
                            resultRow[x] = new L8(0);
                        }
                        else if (samValue > 200) // SAM says keep
                        {
                            // Keep AI mask value
                        }
                        else
                        {
                            // Blend for transition zones
                            float blend = (samValue - 50) / 150.0f;
                            // Pixels with SAM values from 50 to 200 scale the AI value linearly by
                            // (samValue - 50) / 150. For example, SAM 125 gives a factor of 0.5,
                            // so an AI value of 200 becomes 100. At 50 the factor is 0 and at 200
                            // it is 1, so the ramp meets both hard branches without a jump.
                            resultRow[x] = new L8((byte)(aiValue * blend));
                        }
                    }
                }
            });
            
            if (samResized) resizedSam.Dispose();
            return result;
        }

        /// <summary>
        /// Combine two masks using specified operation
        /// </summary>
        public void CombineMasks(Image<L8> mask1, Image<L8> mask2, MaskCombineMode mode)
        {
            if (mask1 == null || mask2 == null) return;
            
            // Ensure masks are same size
            if (mask2.Width != mask1.Width || mask2.Height != mask1.Height)
            {
                // This resizes the caller's mask2 in place, so a SAM mask passed to SetSAMMask can
                // come back with the current mask's dimensions.
                mask2.Mutate(ctx => ctx.Resize(mask1.Width, mask1.Height));
            }

            // Apply combination
            mask1.ProcessPixelRows(mask2, (accessor1, accessor2) =>
            {
                for (int y = 0; y < mask1.Height; y++)
                {
                    var row1 = accessor1.GetRowSpan(y);
                    var row2 = accessor2.GetRowSpan(y);

                    for (int x = 0; x < mask1.Width; x++)
                    {
                        byte value1 = row1[x].PackedValue;
                        byte value2 = row2[x].PackedValue;
                        byte result;

                        switch (mode)
                        {
                            case MaskCombineMode.Union:
                                result = Math.Max(value1, value2);
                                break;
                            case MaskCombineMode.Intersection:
                                result = Math.Min(value1, value2);
                                break;
                            case MaskCombineMode.SAMRefinement:
                                // Use SAM to refine AI mask boundaries
                                // SAM mask2 acts as a guide for where AI mask1 should be applied
                                result = CombineForRefinement(value1, value2);
                                break;
                            case MaskCombineMode.AIOnly:
                                result = value1;
                                break;
                            case MaskCombineMode.SAMOnly:
                                result = value2;
                                break;
                            default:
                                // Modes without their own case here (SAMGuidedKeep,
                                // SAMGuidedRemove, SAMBoundaryAIAlpha) keep mask1 as it is.
                                result = value1;
                                break;
                        }

                        row1[x] = new L8(result);
                    }
                }
            });
        }
        
        /// <summary>
        /// Intelligently combine masks for refinement
        /// </summary>
        private static byte CombineForRefinement(byte aiValue, byte samValue)
        {
            // If AI mask has high confidence, keep it
            if (aiValue > 200 || aiValue < 50)
            {
                // AI values above 200 or below 50 are kept. Values in between are averaged with
                // SAM. For example, AI 120 with SAM 255 gives 187, and AI 120 with SAM 0 gives 60.
                return aiValue;
            }
            
            // Otherwise blend based on SAM's confidence
            return (byte)((aiValue + samValue) / 2);
        }

        /// <summary>
        /// Apply brush stroke at specified points
        /// </summary>
        public void ApplyBrushStroke(IEnumerable<System.Windows.Point> points, bool isEraser)
        {
            // A stroke records no undo state. It becomes undoable only once SaveUndoState is
            // called, typically when the stroke ends.
            if (_currentMask == null || points == null) return;

            byte brushValue = isEraser ? (byte)0 : (byte)255;
            Color brushColor = brushValue == 255 ? Color.White : Color.Black;

            // Convert to ImageSharp points
            var pointList = new List<PointF>();
            foreach (var p in points)
            {
                pointList.Add(new PointF((float)p.X, (float)p.Y));
            }

            if (pointList.Count == 0) return;

            if (pointList.Count == 1)
            {
                // Single point - draw circle
                float radius = BrushSize / 2f;
                // The diameter equals BrushSize, so the default of 20 gives a radius of 10 pixels.
                var ellipse = new EllipsePolygon(pointList[0], radius);
                _currentMask.Mutate(ctx => ctx.Fill(brushColor, ellipse));
            }
            else
            {
                // Multiple points - draw lines with thickness
                var pen = Pens.Solid(brushColor, BrushSize);
                var path = new SixLabors.ImageSharp.Drawing.PathBuilder();
                path.AddLines(pointList);
                
                _currentMask.Mutate(ctx =>
                {
                    // The line is drawn first, and a filled circle of the same diameter is then
                    // placed at every point. This rounds the ends and the joints between segments.
                    ctx.Draw(pen, path.Build());
                    
                    // Also fill circles at each point for rounded ends
                    float radius = BrushSize / 2f;
                    foreach (var point in pointList)
                    {
                        var ellipse = new EllipsePolygon(point, radius);
                        ctx.Fill(brushColor, ellipse);
                    }
                });
            }

            IsMaskDirty = true;
            OnMaskChanged();
        }

        /// <summary>
        /// Apply brush stroke at a single point
        /// </summary>
        public void ApplyBrushPoint(int x, int y, bool isEraser)
        {
            if (_currentMask == null) return;

            byte brushValue = isEraser ? (byte)0 : (byte)255;
            Color brushColor = brushValue == 255 ? Color.White : Color.Black;

            float radius = BrushSize / 2f;
            var ellipse = new EllipsePolygon(new PointF(x, y), radius);
            // A single dab updates the mask but, like ApplyBrushStroke, adds no undo entry.
            _currentMask.Mutate(ctx => ctx.Fill(brushColor, ellipse));

            IsMaskDirty = true;
            OnMaskChanged();
        }

        /// <summary>
        /// Save current state for undo
        /// </summary>
        public void SaveUndoState(string description = "Edit")
        {
            if (_currentMask == null) return;

            // Remove any future states if we're not at the end
            while (_undoStack.Count > _undoIndex + 1)
            {
                // A new state after an undo drops every redo entry past the current position.
                _undoStack.RemoveAt(_undoStack.Count - 1);
            }

            // Save current state as byte array
            var pixels = new byte[_currentMask.Width * _currentMask.Height];
            // Each snapshot is a full copy of width × height bytes, so a 1024 × 1024 mask costs
            // about 1 MB per undo entry.
            _currentMask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < _currentMask.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < _currentMask.Width; x++)
                    {
                        pixels[y * _currentMask.Width + x] = row[x].PackedValue;
                    }
                }
            });

            var action = new MaskEditAction
            {
                MaskData = pixels,
                Width = _currentMask.Width,
                Height = _currentMask.Height,
                Description = description
            };

            _undoStack.Add(action);
            // The new snapshot becomes the current position, so the entry at _undoIndex always
            // matches the live mask.
            _undoIndex = _undoStack.Count - 1;

            // Limit undo history
            while (_undoStack.Count > MaxUndoHistory)
            {
                // Trimming from the front keeps the newest MaxUndoHistory snapshots. _undoIndex
                // moves down with the list so it still points at the latest snapshot.
                _undoStack.RemoveAt(0);
                _undoIndex--;
            }
        }

        /// <summary>
        /// Undo last action
        /// </summary>
        public bool Undo()
        {
            if (!CanUndo) return false;

            // Index 0 is the oldest snapshot and is never undone past, so at least two saved
            // states are needed before Undo does anything.
            _undoIndex--;
            // IsMaskDirty is left as it is, so undoing back to the initial state still reports the
            // mask as modified.
            RestoreState(_undoStack[_undoIndex]);
            OnMaskChanged();
            return true;
        }

        /// <summary>
        /// Redo last undone action
        /// </summary>
        public bool Redo()
        {
            if (!CanRedo) return false;

            _undoIndex++;
            RestoreState(_undoStack[_undoIndex]);
            OnMaskChanged();
            return true;
        }

        /// <summary>
        /// Restore state from undo action
        /// </summary>
        private void RestoreState(MaskEditAction action)
        {
            if (action == null) return;

            _currentMask?.Dispose();
            // Restoring replaces the image object. Anyone still holding the instance from
            // CurrentMask has a disposed image, while clones from GetMaskClone are unaffected.
            _currentMask = new Image<L8>(action.Width, action.Height);

            _currentMask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < action.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < action.Width; x++)
                    {
                        row[x] = new L8(action.MaskData[y * action.Width + x]);
                    }
                }
            });
        }

        /// <summary>
        /// Reset mask to original AI-generated mask
        /// </summary>
        public void ResetToBaseMask()
        {
            if (_baseMask == null) return;

            _currentMask?.Dispose();
            _currentMask = _baseMask.Clone();
            // A reset adds an undo entry, so it can be undone like any other edit.
            SaveUndoState("Reset to AI Mask");
            OnMaskChanged();
        }

        /// <summary>
        /// Create a blank mask (all black or white)
        /// </summary>
        public void CreateBlankMask(int width, int height, bool white = false)
        {
            _currentMask?.Dispose();
            // A new L8 image starts all black (0).
            _currentMask = new Image<L8>(width, height);

            if (white)
            {
                _currentMask.Mutate(ctx => ctx.Fill(Color.White));
            }

            // Creating a blank mask starts a fresh history with this mask as its only entry.
            _undoStack.Clear();
            _undoIndex = -1;
            IsMaskDirty = false;
            SaveUndoState("New Mask");
            OnMaskChanged();
        }
        
        /// <summary>
        /// Reset mask to empty state (all black)
        /// </summary>
        public void ResetMask()
        {
            // The size is kept so later brush strokes still line up with the image. With no
            // current mask there is nothing to size from, and only the base and history are
            // cleared.
            if (_currentMask != null)
            {
                var width = _currentMask.Width;
                var height = _currentMask.Height;
                
                _currentMask.Dispose();
                _currentMask = new Image<L8>(width, height);
                // Starts as all black (0) by default
            }
            
            _baseMask?.Dispose();
            _baseMask = null;
            // No snapshot is saved here, so CanUndo stays false until the next SaveUndoState.
            _undoStack.Clear();
            _undoIndex = -1;
            IsMaskDirty = false;
            OnMaskChanged();
        }

        /// <summary>
        /// Invert the current mask
        /// </summary>
        public void InvertMask()
        {
            if (_currentMask == null) return;

            _currentMask.Mutate(ctx => ctx.Invert());
            SaveUndoState("Invert");
            OnMaskChanged();
        }

        /// <summary>
        /// Feather mask edges by blurring
        /// </summary>
        public void FeatherMask(float radius)
        {
            // A zero or negative radius is ignored and adds no undo entry.
            if (_currentMask == null || radius <= 0) return;

            _currentMask.Mutate(ctx => ctx.GaussianBlur(radius));
            SaveUndoState($"Feather ({radius}px)");
            OnMaskChanged();
        }

        /// <summary>
        /// Expand or contract mask edges
        /// </summary>
        public void ExpandContract(int pixels)
        {
            if (_currentMask == null || pixels == 0) return;

            // The sigma is a third of the requested distance, so 6 pixels blurs with sigma 2.
            float sigma = Math.Abs(pixels) / 3.0f;
            // Thresholding the blurred mask low (100) lets gray fringe become white and grows the
            // mask. Thresholding it high (155) turns the fringe black and shrinks it.
            byte threshold = pixels > 0 ? (byte)100 : (byte)155;

            _currentMask.Mutate(ctx => ctx.GaussianBlur(sigma));
            _currentMask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < _currentMask.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < _currentMask.Width; x++)
                    {
                        byte val = row[x].PackedValue;
                        // The output is strictly 0 or 255, so any earlier feathering is lost.
                        row[x] = new L8(val > threshold ? (byte)255 : (byte)0);
                    }
                }
            });

            SaveUndoState(pixels > 0 ? $"Expand ({pixels}px)" : $"Contract ({-pixels}px)");
            OnMaskChanged();
        }

        /// <summary>
        /// Get a clone of the current mask
        /// </summary>
        public Image<L8> GetMaskClone()
        {
            // The clone belongs to the caller and survives later edits, undo and Dispose of this
            // editor.
            return _currentMask?.Clone();
        }

        /// <summary>
        /// Apply mask to an image (mask becomes alpha channel)
        /// </summary>
        public Image<SixLabors.ImageSharp.PixelFormats.Rgba32> ApplyMaskToImage(
            Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image)
        {
            if (image == null || _currentMask == null)
                return image?.Clone();

            // A new image is returned on every path, including a bare clone when there is no mask.
            // The caller owns and disposes it.
            var result = image.Clone();
            
            // Ensure mask matches image size
            Image<L8> resizedMask = _currentMask;
            bool wasResized = false;
            
            if (_currentMask.Width != image.Width || _currentMask.Height != image.Height)
            {
                // A mismatched mask is resized on a copy, so the editor's mask keeps its own
                // dimensions.
                resizedMask = _currentMask.Clone();
                resizedMask.Mutate(ctx => ctx.Resize(image.Width, image.Height));
                wasResized = true;
            }

            result.ProcessPixelRows(resizedMask, (imgAccessor, maskAccessor) =>
            {
                for (int y = 0; y < result.Height; y++)
                {
                    var imgRow = imgAccessor.GetRowSpan(y);
                    var maskRow = maskAccessor.GetRowSpan(y);

                    for (int x = 0; x < result.Width; x++)
                    {
                        var pixel = imgRow[x];
                        byte maskValue = maskRow[x].PackedValue;
                        // Color channels are copied and alpha is replaced by the mask value, which
                        // discards any alpha the source image had.
                        imgRow[x] = new SixLabors.ImageSharp.PixelFormats.Rgba32(
                            pixel.R, pixel.G, pixel.B, maskValue);
                    }
                }
            });

            if (wasResized)
                resizedMask.Dispose();

            return result;
        }

        private void OnMaskChanged()
        {
            MaskChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _currentMask?.Dispose();
                _baseMask?.Dispose();
                // The fields are nulled so that later calls hit the null guards instead of
                // touching disposed images.
                _currentMask = null;
                _baseMask = null;
                _undoStack.Clear();
                _disposed = true;
            }
        }

        /// <summary>
        /// Represents a mask editing action for undo/redo
        /// </summary>
        private class MaskEditAction
        {
            public byte[] MaskData { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public string Description { get; set; }
        }
    }
}
