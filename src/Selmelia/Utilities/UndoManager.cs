using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Generic undo/redo manager
    /// </summary>
    /// <typeparam name="T">The type of state to manage</typeparam>
    public class UndoManager<T> where T : class
    {
        /// <summary>
        /// The current state is kept outside both stacks; the undo stack holds only earlier states
        /// and the redo stack only later ones.
        /// </summary>
        private readonly Stack<T> _undoStack = new Stack<T>();
        private readonly Stack<T> _redoStack = new Stack<T>();
        private readonly int _maxHistorySize;
        
        // Current state
        private T _currentState;
        
        /// <summary>
        /// Raised after every change, including Clear and SetInitialState, once all fields already
        /// hold their new values.
        /// </summary>
        public event EventHandler StateChanged;
        
        /// <summary>
        /// The limit bounds only the undo stack. A limit of zero or less empties the undo stack on
        /// every save, so undo never becomes available.
        /// </summary>
        public UndoManager(int maxHistorySize = 50)
        {
            _maxHistorySize = maxHistorySize;
        }
        
        /// <summary>
        /// Check if undo is available
        /// </summary>
        public bool CanUndo => _undoStack.Count > 0;
        
        /// <summary>
        /// Check if redo is available
        /// </summary>
        public bool CanRedo => _redoStack.Count > 0;
        
        /// <summary>
        /// Gets the number of states that can be undone
        /// </summary>
        public int UndoCount => _undoStack.Count;
        
        /// <summary>
        /// Gets the number of states that can be redone
        /// </summary>
        public int RedoCount => _redoStack.Count;
        
        /// <summary>
        /// Gets the current state
        /// </summary>
        public T CurrentState => _currentState;
        
        /// <summary>
        /// Save a new state, pushing old current state to undo stack
        /// </summary>
        public void SaveState(T state)
        {
            // A null state is ignored: no history change, redo is kept, and no event is raised.
            if (state == null) return;
            
            // Save current state to undo stack if it exists
            if (_currentState != null)
            {
                _undoStack.Push(_currentState);
                
                // Limit stack size if needed
                if (_undoStack.Count > _maxHistorySize)
                {
                    // Keep only the most recent states (ToArray returns newest first)
                    var newestFirst = _undoStack.ToArray();
                    _undoStack.Clear();
                    
                    for (int i = _maxHistorySize - 1; i >= 0; i--)
                    {
                        _undoStack.Push(newestFirst[i]);
                    }
                }
            }
            
            // Clear redo stack since we're branching
            _redoStack.Clear();
            
            // Set new current state
            _currentState = state;
            
            OnStateChanged();
        }
        
        /// <summary>
        /// Undo to previous state, returns the new current state
        /// </summary>
        public T Undo()
        {
            // Returns null when there is nothing to undo, and the current state stays as it was.
            if (!CanUndo) return null;
            
            // Save current state to redo stack
            if (_currentState != null)
            {
                _redoStack.Push(_currentState);
            }
            
            // Pop and set previous state
            _currentState = _undoStack.Pop();
            
            OnStateChanged();
            
            return _currentState;
        }
        
        /// <summary>
        /// Redo to next state, returns the new current state
        /// </summary>
        public T Redo()
        {
            if (!CanRedo) return null;
            
            // Save current state back to undo stack
            if (_currentState != null)
            {
                // This push is not trimmed, but it only returns a state that Undo moved off this
                // stack, so the count stays within what it was before.
                _undoStack.Push(_currentState);
            }
            
            // Pop and set next state
            _currentState = _redoStack.Pop();
            
            OnStateChanged();
            
            return _currentState;
        }
        
        /// <summary>
        /// Clear all history
        /// </summary>
        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            _currentState = null;
            OnStateChanged();
        }
        
        /// <summary>
        /// Set the initial state without saving to undo stack (for loading)
        /// </summary>
        public void SetInitialState(T state)
        {
            // Unlike SaveState, this accepts null and drops all history in both directions.
            _currentState = state;
            _undoStack.Clear();
            _redoStack.Clear();
            OnStateChanged();
        }
        
        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// State container for a specific image edit version (Snapshot)
    /// </summary>
    public class ImageEditState
    {
        // Image state - keep as path
        public string ResultImagePath { get; set; }
        
        // Edge refinement state
        public EdgeRefinementState EdgeSettings { get; set; }
        
        // Metadata
        public DateTime Timestamp { get; set; }
        public string Description { get; set; }
        
        // Additional editing state (SAM/mask related)
        public bool HasMaskState { get; set; }
        public byte[] MaskData { get; set; }
        public int MaskWidth { get; set; }
        public int MaskHeight { get; set; }
        public List<SAMPointSnapshot> Points { get; set; }
        
        // Background state
        public string BackgroundType { get; set; } // "transparent", "solid", "image"
        public Color? BackgroundColor { get; set; }
        
        // Effects state
        public bool IsEnhanceEnabled { get; set; }
        public bool IsSmartCropEnabled { get; set; }
        public bool IsShadowEnabled { get; set; }
        public float ShadowBlur { get; set; }
        public float ShadowOpacity { get; set; }
        public bool IsReflectionEnabled { get; set; }
        public float ReflectionOpacity { get; set; }
        public float ReflectionOffset { get; set; }
        public bool IsOutlineEnabled { get; set; }
        public float OutlineThickness { get; set; }
        public float OutlineOpacity { get; set; }
        public Color? OutlineColor { get; set; }
        public bool IsEchoEnabled { get; set; }
        public int EchoCopies { get; set; }
        public int EchoDistance { get; set; }
        public float EchoOpacity { get; set; }
        public int EchoDirection { get; set; }
        
        // Adjustment state
        public float Brightness { get; set; }
        public float Contrast { get; set; }
        public float Saturation { get; set; }
        
        // Crop state (for smart crop)
        public float CropPadding { get; set; }

        // New fields for robust state restoration
        public Color? GradientStartColor { get; set; }
        public Color? GradientEndColor { get; set; }
        public double GradientAngle { get; set; }
        public string BackgroundImagePath { get; set; }
        public float BackgroundBlur { get; set; }
        public int ImageFitMode { get; set; } // 0 = Fill, 1 = Fit
        public bool UseOriginalBackground { get; set; }
        /// <summary>
        /// Clone copies this bitmap by reference, so both states share the same BitmapSource
        /// object.
        /// </summary>
        public BitmapSource RawResultSnapshot { get; set; }

        /// <summary>
        /// Create a deep copy of this state
        /// </summary>
        public ImageEditState Clone()
        {
            return new ImageEditState
            {
                ResultImagePath = ResultImagePath, // Strings are immutable, so reference copy is fine
                EdgeSettings = EdgeSettings?.Clone(),
                Timestamp = Timestamp,
                Description = Description,
                HasMaskState = HasMaskState,
                MaskData = MaskData != null ? (byte[])MaskData.Clone() : null,
                MaskWidth = MaskWidth,
                MaskHeight = MaskHeight,
                Points = Points?.Select(p => new SAMPointSnapshot { X = p.X, Y = p.Y, IsPositive = p.IsPositive }).ToList(),
                BackgroundType = BackgroundType,
                BackgroundColor = BackgroundColor,
                
                // Effects
                IsEnhanceEnabled = IsEnhanceEnabled,
                IsSmartCropEnabled = IsSmartCropEnabled,
                IsShadowEnabled = IsShadowEnabled,
                ShadowBlur = ShadowBlur,
                ShadowOpacity = ShadowOpacity,
                IsReflectionEnabled = IsReflectionEnabled,
                ReflectionOpacity = ReflectionOpacity,
                ReflectionOffset = ReflectionOffset,
                IsOutlineEnabled = IsOutlineEnabled,
                OutlineThickness = OutlineThickness,
                OutlineOpacity = OutlineOpacity,
                OutlineColor = OutlineColor,
                IsEchoEnabled = IsEchoEnabled,
                EchoCopies = EchoCopies,
                EchoDistance = EchoDistance,
                EchoOpacity = EchoOpacity,
                EchoDirection = EchoDirection,

                // Adjustments
                Brightness = Brightness,
                Contrast = Contrast,
                Saturation = Saturation,
                CropPadding = CropPadding,

                // Robust State Restoration fields
                GradientStartColor = GradientStartColor,
                GradientEndColor = GradientEndColor,
                GradientAngle = GradientAngle,
                BackgroundImagePath = BackgroundImagePath,
                BackgroundBlur = BackgroundBlur,
                ImageFitMode = ImageFitMode,
                UseOriginalBackground = UseOriginalBackground,
                RawResultSnapshot = RawResultSnapshot
            };
        }
    }

    /// <summary>
    /// Simple class to snapshot point state
    /// </summary>
    public class SAMPointSnapshot
    {
        public int X { get; set; }
        public int Y { get; set; }
        public bool IsPositive { get; set; }
    }

    /// <summary>
    /// State for edge refinement settings
    /// </summary>
    public class EdgeRefinementState
    {
        public int FeatherRadius { get; set; }
        public int SmoothAmount { get; set; }
        public int SharpenAmount { get; set; }
        
        public EdgeRefinementState Clone()
        {
            return new EdgeRefinementState
            {
                FeatherRadius = FeatherRadius,
                SmoothAmount = SmoothAmount,
                SharpenAmount = SharpenAmount
            };
        }
    }
}
