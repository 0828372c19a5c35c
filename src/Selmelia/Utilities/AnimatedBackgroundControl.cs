/*
 * Draws one of several named decorative background animations on a Canvas that clips its children
 * to its bounds. SetEffect stores the effect name. StartAnimation runs on load and after each
 * change. It clears the canvas, lets the matching Initialize method add shapes, and starts the
 * shared DispatcherTimer only if that method registered a tick handler. Timer-driven effects keep
 * each shape's motion state in its Tag and move the shape on every tick, either through
 * Canvas.Left/Top or through a stored TranslateTransform; Pulse, Gradient and Waves instead run
 * WPF animations that need no timer. StopAnimation runs on unload and before every rebuild, and it
 * stops the timer and detaches the stored handler so a rebuilt effect never runs an old handler as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Deriving from Canvas lets every effect place its shapes with Canvas.SetLeft/SetTop, or with
    /// a render transform, in pixel coordinates relative to this control.
    /// </summary>
    public class AnimatedBackgroundControl : Canvas
    {
        /// <summary>
        /// Created on the control's own Dispatcher at Render priority, so ticks run on the UI
        /// thread and may change Children directly. One timer serves every effect, and each
        /// initializer sets its own Interval.
        /// </summary>
        private DispatcherTimer _animationTimer = null!; // Will be initialized in constructor
        /// <summary>
        /// Holds the delegate the current effect attached, so StopAnimation can detach exactly that
        /// delegate. Null means the current effect uses no timer, or no effect is active;
        /// StartAnimation then leaves the timer stopped.
        /// </summary>
        private EventHandler? _currentTickHandler; // Store current timer event handler
        private Random _random = new Random();
        /// <summary>
        /// The elements the current effect created, in creation order. Tick handlers iterate this
        /// list rather than Children, and both are cleared together before an effect is built.
        /// </summary>
        private List<UIElement> _animationElements = new List<UIElement>();
        /// <summary>
        /// Starts as "None", which matches no case in StartAnimation, so the control stays empty
        /// until SetEffect names a known effect.
        /// </summary>
        private string _currentEffect = "None";
        private List<DateTime> _rippleStartTimes = new List<DateTime>();

        public AnimatedBackgroundControl()
        {
            // Building on Loaded means the effect is usually created after layout, when
            // ActualWidth and ActualHeight have values; before layout both are 0.
            this.Loaded += AnimatedBackgroundControl_Loaded;
            this.Unloaded += AnimatedBackgroundControl_Unloaded;
            // Several effects place shapes outside the visible area (floating shapes below the
            // bottom, meteors far above the top), and clipping keeps them from drawing over
            // neighbouring content.
            this.ClipToBounds = true;
            
            // Initialize the animation timer
            _animationTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher);
        }

        private void AnimatedBackgroundControl_Loaded(object sender, RoutedEventArgs e)
        {
            StartAnimation();
        }

        private void AnimatedBackgroundControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Only stops the timer and detaches the handler; the children stay in place, and the
            // next Loaded rebuilds them from scratch through StartAnimation.
            StopAnimation();
        }

        public void SetEffect(string effectName)
        {
            // The comparison is exact and case-sensitive. Passing the running effect's name again
            // keeps its elements and positions instead of restarting it.
            if (_currentEffect == effectName) return;

            StopAnimation();
            // An unknown name is stored unchanged and produces an empty canvas with the timer
            // stopped.
            _currentEffect = effectName;
            this.Children.Clear();
            _animationElements.Clear();
            StartAnimation();
        }

        private void StartAnimation()
        {
            // Stopping and detaching first ensures the new effect's handler is the only one on the
            // timer. Clearing Children and the list together keeps the two in step.
            StopAnimation();
            this.Children.Clear();
            _animationElements.Clear();

            // Each case takes sizes and start positions from the size the control has at this
            // moment; later, tick handlers read the current size only for edge checks and resets.
            switch (_currentEffect)
            {
                case "Particles":
                    InitializeParticlesEffect();
                    break;
                case "Pulse":
                    InitializePulseEffect();
                    break;
                case "Scanlines":
                    InitializeScanlinesEffect();
                    break;
                case "FloatingShapes":
                    InitializeFloatingShapesEffect();
                    break;
                case "Stars":
                    InitializeStarsEffect();
                    break;
                case "Gradient":
                    InitializeGradientEffect();
                    break;
                case "Waves":
                    InitializeWavesEffect();
                    break;
                case "Bubbles":
                    InitializeBubblesEffect();
                    break;
                case "Ripples":
                    InitializeRipplesEffect();
                    break;
                case "Snow":
                    InitializeSnowEffect();
                    break;
                case "Fireflies":
                    InitializeFirefliesEffect();
                    break;
                case "Rain":
                    InitializeRainEffect();
                    break;
                case "MeteorShower":
                    InitializeMeteorShowerEffect();
                    break;
            }

            // Pulse, Gradient and Waves register no handler because WPF animations drive them, so
            // the timer stays off for those effects and for unknown names.
            if (_currentTickHandler != null)
            {
                _animationTimer.Start();
            }
        }

        private void StopAnimation()
        {
            if (_animationTimer != null)
            {
                _animationTimer.Stop();
                if (_currentTickHandler != null)
                {
                    // Removing the handler by its stored delegate takes off exactly what was
                    // attached; otherwise a later effect would also run the earlier handler on
                    // every tick.
                    _animationTimer.Tick -= _currentTickHandler;
                    _currentTickHandler = null;
                }
            }
        }

        private void InitializeParticlesEffect()
        {
            // Create initial particles
            for (int i = 0; i < 25; i++)
            {
                // 25 particles, updated every 50 ms, which is 20 times per second.
                CreateParticle();
            }

            // Set up animation
            _animationTimer.Interval = TimeSpan.FromMilliseconds(50);
            _currentTickHandler = ParticlesEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void CreateParticle()
        {
            // The floors of 10 keep the Random.Next ranges below valid before layout. With a width
            // of 0, the call becomes Next(5, 5), which returns 5.
            int width = Math.Max(10, (int)this.ActualWidth);
            int height = Math.Max(10, (int)this.ActualHeight);

            // Width and height are drawn separately from 2..5, so particles can be slightly oval.
            // Because the upper bound of Next is exclusive, alpha falls in 100..199 and each
            // colour channel in 100..254.
            Ellipse particle = new Ellipse
            {
                Width = _random.Next(2, 6),
                Height = _random.Next(2, 6),
                Fill = new SolidColorBrush(Color.FromArgb(
                    (byte)_random.Next(100, 200),
                    (byte)_random.Next(100, 255),
                    (byte)_random.Next(100, 255),
                    (byte)_random.Next(100, 255)))
            };

            // Set random position
            Canvas.SetLeft(particle, _random.Next(5, width - 5));
            // Each velocity lies in (-1, 1) pixels per tick, so at 20 ticks per second no particle
            // moves faster than 20 px/s on either axis. The tick handler changes this same Tag
            // object in place.
            Canvas.SetTop(particle, _random.Next(5, height - 5));

            // Set random velocity and store it with the particle
            particle.Tag = new ParticleData
            {
                VelocityX = (_random.NextDouble() - 0.5) * 2,
                VelocityY = (_random.NextDouble() - 0.5) * 2
            };

            this.Children.Add(particle);
            _animationElements.Add(particle);
        }

        private void ParticlesEffect_Tick(object? sender, EventArgs e)
        {
            foreach (UIElement element in _animationElements)
            {
                if (element is Ellipse particle && particle.Tag is ParticleData data)
                {
                    // The new position is applied even on the tick that reaches an edge; only the
                    // sign of the velocity flips, so the particle turns back on the next tick.
                    // Example: left 0.4 with VelocityX -0.6 gives -0.2, VelocityX becomes 0.6, and
                    // the next tick brings the particle back to 0.4.
                    double left = Canvas.GetLeft(particle) + data.VelocityX;
                    double top = Canvas.GetTop(particle) + data.VelocityY;

                    // Bounce off edges
                    if (left <= 0 || left >= this.ActualWidth - particle.Width)
                    {
                        data.VelocityX = -data.VelocityX;
                    }

                    if (top <= 0 || top >= this.ActualHeight - particle.Height)
                    {
                        data.VelocityY = -data.VelocityY;
                    }

                    Canvas.SetLeft(particle, left);
                    Canvas.SetTop(particle, top);
                }
            }
        }

        private void InitializePulseEffect()
        {
            // Create a larger, slower pulsing light effect
            var gradient = new RadialGradientBrush();
            // White at alpha 50 in the centre fades to transparent at the rim, which gives a soft
            // glow with no hard edge.
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(50, 255, 255, 255), 0));
            gradient.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            
            var pulseLight = new Ellipse
            {
                Width = 200,
                Height = 200,
                Fill = gradient
            };

            // Center it
            Canvas.SetLeft(pulseLight, (this.ActualWidth - 200) / 2);
            Canvas.SetTop(pulseLight, (this.ActualHeight - 200) / 2);
            
            this.Children.Add(pulseLight);
            _animationElements.Add(pulseLight);

            // Create slow, smooth animation
            var animation = new DoubleAnimation
            {
                From = 0.8,
                To = 1.2,
                Duration = TimeSpan.FromSeconds(2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            // The scale runs from 0.8 to 1.2 over 2 s and back again (AutoReverse), so one full
            // pulse takes 4 s. At its peak the glow is 240 px across.
            var scaleTransform = new ScaleTransform();
            pulseLight.RenderTransform = scaleTransform;
            // Setting the origin to the centre makes the ellipse grow and shrink around its middle
            // instead of its top-left corner.
            pulseLight.RenderTransformOrigin = new Point(0.5, 0.5);
            
            // Using the same animation object for both axes keeps them in lockstep, so the glow
            // stays circular.
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }

        private void InitializeScanlinesEffect()
        {
            // Create subtle horizontal lines
            int lineCount = 20;
            // The spacing comes from the height. A 400 px control gives a line every 20 px; with a
            // height of 0, every line starts at 0.
            double spacing = this.ActualHeight / lineCount;

            for (int i = 0; i < lineCount; i++)
            {
                var line = new System.Windows.Shapes.Rectangle
                {
                    Width = this.ActualWidth,
                    Height = 1,
                    Fill = new SolidColorBrush(Color.FromArgb(25, 0, 255, 255)),
                    Opacity = 0.35,
                    SnapsToDevicePixels = true
                };

                Canvas.SetLeft(line, 0);
                Canvas.SetTop(line, i * spacing);
                
                this.Children.Add(line);
                _animationElements.Add(line);
            }

            // Slow, fluid scanline effect
            _animationTimer.Interval = TimeSpan.FromMilliseconds(100);
            // Moving 0.3 px per 100 ms tick is 3 px/s, so a line needs about 6.7 s to travel one
            // 20 px spacing.
            _currentTickHandler = ScanlinesEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void ScanlinesEffect_Tick(object? sender, EventArgs e)
        {
            foreach (UIElement element in _animationElements)
            {
                if (element is System.Windows.Shapes.Rectangle rect)
                {
                    double top = Canvas.GetTop(rect);
                    top += 0.3; // Slower scrolling
                    
                    // Reset when it reaches the bottom
                    if (top > this.ActualHeight)
                    {
                        Canvas.SetTop(rect, 0);
                    }
                    else
                    {
                        Canvas.SetTop(rect, top);
                    }
                }
            }
        }

        private void InitializeFloatingShapesEffect()
        {
            // Create subtle floating shapes
            for (int i = 0; i < 8; i++)
            {
                CreateFloatingShape();
            }

            // Set up animation
            _animationTimer.Interval = TimeSpan.FromMilliseconds(50);
            _currentTickHandler = FloatingShapesEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void CreateFloatingShape()
        {
            Shape shape;
            // Next(3) returns 0, 1 or 2: an ellipse, a rectangle, or, in the default case, a
            // triangle.
            int shapeType = _random.Next(3);

            switch (shapeType)
            {
                case 0:
                    shape = new Ellipse
                    {
                        Width = _random.Next(20, 50),
                        Height = _random.Next(20, 50)
                    };
                    break;
                case 1:
                    shape = new System.Windows.Shapes.Rectangle
                    {
                        Width = _random.Next(20, 50),
                        Height = _random.Next(20, 50)
                    };
                    break;
                default:
                    var polygon = new Polygon();
                    // The triangle always fits a fixed 50×50 box with its apex at the top centre;
                    // only the ellipses and rectangles get random sizes of 20..49 px.
                    polygon.Points.Add(new Point(25, 0));
                    polygon.Points.Add(new Point(50, 50));
                    polygon.Points.Add(new Point(0, 50));
                    shape = polygon;
                    break;
            }

            // Alpha 30..79 keeps the shapes faint against the content above them.
            shape.Fill = new SolidColorBrush(Color.FromArgb(
                (byte)_random.Next(30, 80),
                (byte)_random.Next(100, 255),
                (byte)_random.Next(100, 255),
                (byte)_random.Next(100, 255)));

            // Store velocity and rotation in the Tag
            shape.Tag = new FloatingShapeData
            {
                VelocityY = -(_random.NextDouble() * 0.5 + 0.2), // Move upward
                RotationSpeed = (_random.NextDouble() - 0.5) * 2  // Slow rotation
            };

            // VelocityY is -0.2..-0.7 px per tick, upward because Canvas Y grows downward.
            // RotationSpeed is -1..1 degrees per tick. The tick handler finds this RotateTransform
            // by type on RenderTransform, and the 0.5, 0.5 origin spins each shape about its own
            // centre.
            var rotate = new RotateTransform();
            shape.RenderTransform = rotate;
            shape.RenderTransformOrigin = new Point(0.5, 0.5);

            // Every shape starts 50 px below the bottom edge, so the effect opens empty and shapes
            // rise into view. At 0.5 px per 50 ms tick, a shape crosses a 400 px control in about
            // 40 s.
            Canvas.SetLeft(shape, _random.Next(0, (int)this.ActualWidth));
            Canvas.SetTop(shape, this.ActualHeight + 50);

            this.Children.Add(shape);
            _animationElements.Add(shape);
        }

        private void FloatingShapesEffect_Tick(object? sender, EventArgs e)
        {
            // Make a copy of the list to avoid collection modification issues
            foreach (UIElement element in _animationElements.ToArray())
            {
                // Runs on a snapshot taken by ToArray, so the loop reads a fixed set of elements.
                if (element is Shape shape && shape.Tag is FloatingShapeData data)
                {
                    // Move up
                    double top = Canvas.GetTop(shape) + data.VelocityY;
                    
                    // If off-screen, reset to bottom
                    if (top < -100)
                    {
                        Canvas.SetTop(shape, this.ActualHeight + 50);
                        Canvas.SetLeft(shape, _random.Next(0, (int)this.ActualWidth));
                    }
                    else
                    {
                        Canvas.SetTop(shape, top);
                    }
                    
                    // Rotate slowly
                    if (shape.RenderTransform is RotateTransform rotate)
                    {
                        // Rotation continues on every tick, including the tick on which the shape
                        // is reset.
                        rotate.Angle += data.RotationSpeed;
                    }
                }
            }
        }

        private void InitializeStarsEffect()
        {
            // Create stars with different brightness levels
            for (int i = 0; i < 30; i++)
            {
                // Creates up to 30 stars; CreateStar returns without adding anything when the
                // control is too small.
                CreateStar();
            }

            // Set up animation
            _animationTimer.Interval = TimeSpan.FromMilliseconds(50);
            _currentTickHandler = StarsEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void CreateStar()
        {
            int width = (int)this.ActualWidth;
            int height = (int)this.ActualHeight;
            
            // Skip creating stars if dimensions are too small
            if (width < 20 || height < 20)
                return;

            // Next(1, 3) gives a size of 1 or 2 px. The starting Opacity of 0.2..0.8 lasts only
            // until the first tick replaces it.
            var star = new Ellipse
            {
                Width = _random.Next(1, 3),
                Height = _random.Next(1, 3),
                Fill = System.Windows.Media.Brushes.White,
                Opacity = _random.NextDouble() * 0.6 + 0.2
            };

            // Store pulsing information in the Tag
            star.Tag = new StarData
            {
                PulseSpeed = _random.NextDouble() * 0.05 + 0.01,
                PulsePhase = _random.NextDouble() * Math.PI * 2
            };

            // PulseSpeed of 0.01..0.06 radians per 50 ms tick gives twinkle periods from about 5 s
            // (2π/0.06 ≈ 105 ticks) to about 31 s. The random PulsePhase keeps the stars out of
            // step with each other.
            Canvas.SetLeft(star, _random.Next(5, width - 5));
            Canvas.SetTop(star, _random.Next(5, height - 5));

            this.Children.Add(star);
            _animationElements.Add(star);
        }

        private void StarsEffect_Tick(object? sender, EventArgs e)
        {
            foreach (UIElement element in _animationElements)
            {
                if (element is Ellipse star && star.Tag is StarData data)
                {
                    // Update pulse phase
                    data.PulsePhase += data.PulseSpeed;
                    if (data.PulsePhase > Math.PI * 4)
                    {
                        // Subtracting 2π leaves the sine unchanged while keeping the phase
                        // bounded. Once the phase passes 4π it drops to just above 2π, so after
                        // the first wrap it stays between 2π and 4π.
                        data.PulsePhase -= Math.PI * 2;
                    }

                    // Calculate opacity based on pulse phase
                    star.Opacity = Math.Max(0.1, Math.Min(0.9, 0.5 + Math.Sin(data.PulsePhase) * 0.4));
                }
            }
        }

        private void InitializeGradientEffect()
        {
            // Translucent overlay with a diagonal gradient
            var bg1 = new System.Windows.Shapes.Rectangle
            {
                Width = this.ActualWidth * 2, // Larger to ensure coverage during rotation
                Height = this.ActualHeight * 2,
                CacheMode = new BitmapCache() // Enable caching for better performance
            };
            
            // Start and end points at 0.3 and 0.7 confine the colour change to the middle band of
            // the rectangle; outside that band, the end colours continue unchanged.
            var gradient1 = new LinearGradientBrush
            {
                StartPoint = new Point(0.3, 0.3),
                EndPoint = new Point(0.7, 0.7)
            };
            
            // More vibrant colors with slightly higher opacity
            gradient1.GradientStops.Add(new GradientStop(Color.FromArgb(18, 100, 150, 255), 0.0));
            // Alphas of 18..22 keep the overlay barely visible, a faint tint rather than a fill.
            gradient1.GradientStops.Add(new GradientStop(Color.FromArgb(22, 150, 120, 200), 0.5));
            gradient1.GradientStops.Add(new GradientStop(Color.FromArgb(18, 120, 180, 220), 1.0));
            
            bg1.Fill = gradient1;
            
            // Rotation transform for the layer
            var rotate1 = new RotateTransform();
            bg1.RenderTransform = rotate1;
            bg1.RenderTransformOrigin = new Point(0.5, 0.5);
            
            // Position at top-left, will be centered due to rotation origin
            Canvas.SetLeft(bg1, 0);
            Canvas.SetTop(bg1, 0);
            
            // Add to canvas
            this.Children.Add(bg1);
            _animationElements.Add(bg1);
            
            // Animate rotation - very slow (50 seconds per cycle)
            DoubleAnimation rotateAnim = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(50),
                RepeatBehavior = RepeatBehavior.Forever
            };
            
            // A full 360° turn every 50 s is 7.2° per second, and RepeatBehavior.Forever keeps it
            // turning without reversing.
            rotate1.BeginAnimation(RotateTransform.AngleProperty, rotateAnim);
        }

        private void InitializeWavesEffect()
        {
            // Create wave lines
            for (int i = 0; i < 3; i++)
            {
                // The three layers use the same curve but differ in phase and in bob duration.
                CreateWaveLayer(i);
            }
        }

        private void CreateWaveLayer(int layer)
        {
            var wave = new Path
            {
                Stroke = new SolidColorBrush(Color.FromArgb(40, 100, 200, 255)),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(20, 100, 200, 255))
            };

            var pathGeometry = new PathGeometry();
            // Starting the figure at the bottom-left corner and ending it at the bottom-right
            // fills the area from the curve down to the bottom edge. The figure is not explicitly
            // closed, but Fill still fills it.
            var pathFigure = new PathFigure
            {
                StartPoint = new Point(0, this.ActualHeight)
            };

            // Generate wave points
            for (int x = 0; x <= this.ActualWidth; x += 10)
            {
                // The curve is sampled every 10 px. Its wavelength is 2π/0.02 ≈ 314 px and its
                // amplitude is 30 px around 70% of the height, and each layer is shifted by π/3.
                // Example: at x = 0 on layer 1, sin(π/3) ≈ 0.87, so y = 0.7·H + 26.
                double y = this.ActualHeight * 0.7 + 
                           Math.Sin(x * 0.02 + layer * Math.PI / 3) * 30;
                pathFigure.Segments.Add(new LineSegment(new Point(x, y), true));
            }

            // Closes the curve down to the bottom-right corner. This also covers the last strip
            // when the width is not a multiple of 10.
            pathFigure.Segments.Add(new LineSegment(new Point(this.ActualWidth, this.ActualHeight), true));
            pathGeometry.Figures.Add(pathFigure);
            wave.Data = pathGeometry;

            this.Children.Add(wave);
            _animationElements.Add(wave);

            // Animate wave position
            var translate = new TranslateTransform();
            wave.RenderTransform = translate;
            
            // Each layer rises 20 px and sinks back over 3, 4 or 5 s each way, so the three layers
            // drift in and out of phase with each other.
            var animation = new DoubleAnimation
            {
                From = 0,
                To = -20,
                Duration = TimeSpan.FromSeconds(3 + layer),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            
            translate.BeginAnimation(TranslateTransform.YProperty, animation);
        }

        private void InitializeBubblesEffect()
        {
            // Create bubbles of different sizes
            for (int i = 0; i < 6; i++)
            {
                // Six bubbles, updated every 80 ms.
                CreateBubble();
            }

            // Set up animation
            _animationTimer.Interval = TimeSpan.FromMilliseconds(80);
            _currentTickHandler = BubblesEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void CreateBubble()
        {
            // Next(25, 55) gives diameters of 25..54 px. SizeMultiplier stores size/40, so a 40 px
            // bubble gets 1.0.
            int size = _random.Next(25, 55);
            
            var bubble = new Ellipse
            {
                Width = size,
                Height = size,
                Stroke = new SolidColorBrush(Color.FromArgb(60, 200, 230, 255)),
                StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(
                    20,
                    200, 230, 255)) // Slightly less transparent
            };

            // Store bubble data in the Tag
            bubble.Tag = new BubbleData
            {
                VelocityY = -(_random.NextDouble() * 0.4 + 0.25), // Slower rise
                SizeMultiplier = size / 40.0
            };

            Canvas.SetLeft(bubble, _random.Next(0, (int)this.ActualWidth));
            // Each bubble starts one diameter below the bottom edge, hidden from view. It rises by
            // 0.25..0.65 px per 80 ms tick, which is about 3..8 px/s.
            Canvas.SetTop(bubble, this.ActualHeight + size);

            this.Children.Add(bubble);
            _animationElements.Add(bubble);
        }

        private void BubblesEffect_Tick(object? sender, EventArgs e)
        {
            foreach (UIElement element in _animationElements.ToArray())
            {
                if (element is Ellipse bubble && bubble.Tag is BubbleData data)
                {
                    // Move up
                    double top = Canvas.GetTop(bubble) + data.VelocityY;
                    
                    // Reset if off-screen
                    if (top < -100)
                    {
                        Canvas.SetTop(bubble, this.ActualHeight + 60);
                        Canvas.SetLeft(bubble, _random.Next(0, (int)this.ActualWidth));
                    }
                    else
                    {
                        Canvas.SetTop(bubble, top);
                        
                        // Slight side-to-side motion
                        double left = Canvas.GetLeft(bubble);
                        // The sideways step is 0.5·sin(0.05·top), so it is tied to height. The
                        // bubble sways left and right once per 2π/0.05 ≈ 126 px of rise, and the
                        // steps add up in Canvas.Left without any horizontal bound.
                        Canvas.SetLeft(bubble, left + Math.Sin(top * 0.05) * 0.5);
                    }
                }
            }
        }

        private void InitializeRipplesEffect()
        {
            // Start with no ripples - they'll be added dynamically
            _animationTimer.Interval = TimeSpan.FromMilliseconds(50);
            _currentTickHandler = RipplesEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void RipplesEffect_Tick(object? sender, EventArgs e)
        {
            // Occasionally create new ripples
            if (_random.NextDouble() < 0.05 && _animationElements.Count < 8)
            {
                CreateRipple();
            }

            // Update existing ripples
            for (int i = _animationElements.Count - 1; i >= 0; i--)
            {
                if (_animationElements[i] is Ellipse ripple)
                {
                    // The Tag holds the creation time set in CreateRipple.
                    var startTime = (DateTime)ripple.Tag;
                    
                    // Remove old ripples
                    if ((DateTime.Now - startTime).TotalSeconds > 3)
                    {
                        this.Children.Remove(ripple);
                        _animationElements.RemoveAt(i);
                    }
                }
            }
        }

        private void CreateRipple()
        {
            var ripple = new Ellipse
            {
                Stroke = new SolidColorBrush(Color.FromArgb(80, 100, 150, 255)),
                StrokeThickness = 2
            };

            ripple.Tag = DateTime.Now;
        
            // Keeps a 100 px margin from the edges. With a width of 200 or less, Math.Max
            // collapses the call to Next(100, 100), which returns 100.
            int x = _random.Next(100, Math.Max(100, (int)this.ActualWidth - 100));
            int y = _random.Next(100, Math.Max(100, (int)this.ActualHeight - 100));
        
            Canvas.SetLeft(ripple, x);
            Canvas.SetTop(ripple, y);
        
            this.Children.Add(ripple);
            _animationElements.Add(ripple);
        
            // Animate the ripple expanding
            var widthAnim = new DoubleAnimation
            {
                From = 0,
                To = 200,
                Duration = TimeSpan.FromSeconds(3)
            };
        
            var opacityAnim = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(3)
            };
        
            // The same animation drives Width and Height, so the ripple grows from 0 to 200 px as
            // a circle.
            ripple.BeginAnimation(Ellipse.WidthProperty, widthAnim);
            ripple.BeginAnimation(Ellipse.HeightProperty, widthAnim);
            ripple.BeginAnimation(Ellipse.OpacityProperty, opacityAnim);
        
            var translate = new TranslateTransform();
            ripple.RenderTransform = translate;
        
            // Moving by -100 on both axes while the size grows from 0 to 200 keeps the circle
            // centred on (x, y). Both changes are linear over 3 s, so the shift always equals the
            // radius; at the end, the left edge is at x−100 and the radius is 100, putting the
            // centre at x.
            var moveAnim = new DoubleAnimation
            {
                From = 0,
                To = -100,
                Duration = TimeSpan.FromSeconds(3)
            };
        
            translate.BeginAnimation(TranslateTransform.XProperty, moveAnim);
            translate.BeginAnimation(TranslateTransform.YProperty, moveAnim);
        }

        private void InitializeSnowEffect()
        {
            // Create large snowflakes
            for (int i = 0; i < 15; i++)
            {
                // Fifteen flakes, updated every 80 ms.
                CreateSnowflake();
            }

            // Set up animation
            _animationTimer.Interval = TimeSpan.FromMilliseconds(80);
            _currentTickHandler = SnowEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void CreateSnowflake()
        {
            // Next(4, 7) gives flakes of 4..6 px.
            int size = _random.Next(4, 7); // Larger flakes
            
            var snowflake = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)) // Brighter
            };

            // Add drift data to the Tag
            snowflake.Tag = new SnowflakeData
            {
                VelocityY = 0.8 + _random.NextDouble() * 0.4, // Faster falling
                Drift = (_random.NextDouble() - 0.5) * 0.15 // More horizontal movement
            };

            // VelocityY is 0.8..1.2 px per 80 ms tick (10..15 px/s), and Drift is -0.075..0.075 px
            // per tick. Starting heights of -100..-1 stagger when the flakes enter.
            Canvas.SetLeft(snowflake, _random.Next(0, (int)this.ActualWidth));
            Canvas.SetTop(snowflake, _random.Next(-100, 0)); // Start higher above view

            this.Children.Add(snowflake);
            _animationElements.Add(snowflake);
        }

        private void SnowEffect_Tick(object? sender, EventArgs e)
        {
            foreach (UIElement element in _animationElements.ToArray())
            {
                if (element is Ellipse snowflake && snowflake.Tag is SnowflakeData data)
                {
                    double top = Canvas.GetTop(snowflake) + data.VelocityY;
                    double left = Canvas.GetLeft(snowflake) + data.Drift;
                    
                    // Reset if off-screen
                    if (top > this.ActualHeight + 10)
                    {
                        Canvas.SetTop(snowflake, -20);
                        Canvas.SetLeft(snowflake, _random.Next(0, (int)this.ActualWidth));
                        data.VelocityY = 0.8 + _random.NextDouble() * 0.4; // New random speed
                    }
                    else
                    {
                        Canvas.SetTop(snowflake, top);
                        Canvas.SetLeft(snowflake, left);
                    }
                }
            }
        }

        private void InitializeFirefliesEffect()
        {
            // Create fireflies with glowing effect
            for (int i = 0; i < 15; i++) // More fireflies for better visibility
            {
                CreateFirefly();
            }

            // Set up animation
            _animationTimer.Interval = TimeSpan.FromMilliseconds(80);
            _currentTickHandler = FirefliesEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void CreateFirefly()
        {
            // The floors of 20 keep Next(10, width − 10) valid when the control has not been laid
            // out.
            int width = Math.Max(20, (int)this.ActualWidth);
            int height = Math.Max(20, (int)this.ActualHeight);
            
            var firefly = new Ellipse
            {
                Width = _random.Next(4, 8), // Larger fireflies for visibility
                Height = _random.Next(4, 8),
                Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 150)) // More yellow-green like real fireflies
            };

            // Store glow data and movement
            firefly.Tag = new FireflyData
            {
                VelocityX = (_random.NextDouble() - 0.5) * 0.6, // Faster movement
                VelocityY = (_random.NextDouble() - 0.5) * 0.6,
                GlowPhase = _random.NextDouble() * Math.PI * 2
            };

            // Each velocity lies in -0.3..0.3 px per 80 ms tick, and the random GlowPhase
            // desynchronises the blinking.
            Canvas.SetLeft(firefly, _random.Next(10, width - 10));
            Canvas.SetTop(firefly, _random.Next(10, height - 10));

            this.Children.Add(firefly);
            _animationElements.Add(firefly);
        }

        private void FirefliesEffect_Tick(object? sender, EventArgs e)
        {
            foreach (UIElement element in _animationElements)
            {
                if (element is Ellipse firefly && firefly.Tag is FireflyData data)
                {
                    // Move firefly
                    double left = Canvas.GetLeft(firefly) + data.VelocityX;
                    double top = Canvas.GetTop(firefly) + data.VelocityY;
                    
                    // Wrap around edges
                    if (left < 10) left = Math.Max(10, this.ActualWidth - 10);
                    if (left > this.ActualWidth - 10) left = 10;
                    if (top < 10) top = Math.Max(10, this.ActualHeight - 10);
                    if (top > this.ActualHeight - 10) top = 10;
                    
                    Canvas.SetLeft(firefly, left);
                    Canvas.SetTop(firefly, top);
                    
                    // Update glow
                    data.GlowPhase += 0.08;
                    if (data.GlowPhase > Math.PI * 4)
                    {
                        data.GlowPhase -= Math.PI * 2;
                    }
                    
                    // Calculate glow opacity - firefly-like pulsing
                    double glowOpacity = 0.4 + Math.Sin(data.GlowPhase) * 0.4;
                    // 0.4 + 0.4·sin spans 0 to 0.8, and the clamp raises the floor to 0.1. A
                    // firefly therefore never disappears completely; it stays at 0.1 while sin is
                    // below -0.75.
                    firefly.Opacity = Math.Max(0.1, Math.Min(0.8, glowOpacity));
                    
                    // Random direction change
                    if (_random.NextDouble() < 0.01) // more frequent direction changes (1% per tick)
                    {
                        data.VelocityX += (_random.NextDouble() - 0.5) * 0.2;
                        data.VelocityY += (_random.NextDouble() - 0.5) * 0.2;
                        
                        // Limit speed
                        data.VelocityX = Math.Max(-0.8, Math.Min(0.8, data.VelocityX));
                        data.VelocityY = Math.Max(-0.8, Math.Min(0.8, data.VelocityY));
                    }
                }
            }
        }

        private void InitializeRainEffect()
        {
            // Create rain drops
            for (int i = 0; i < 40; i++) // Higher density for nice effect
            {
                // Forty drops, updated every 16 ms, which is about 60 ticks per second.
                CreateRaindrop();
            }

            // Set up animation
            _animationTimer.Interval = TimeSpan.FromMilliseconds(16); // Fast animation for small objects
            _currentTickHandler = RainEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void CreateRaindrop()
        {
            // Create raindrop from a line
            var raindrop = new System.Windows.Shapes.Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = 0,
                Y2 = _random.Next(10, 25),
                Stroke = new SolidColorBrush(Color.FromArgb((byte)_random.Next(50, 150), 200, 200, 255)),
                StrokeThickness = _random.NextDouble() * 1.5 + 0.5
            };
            
            // Add random starting position
            var transform = new TranslateTransform();
            // The drop is positioned by a TranslateTransform, not by Canvas.Left/Top. The Tag
            // keeps a reference to that transform so the tick handler can change Y directly.
            raindrop.RenderTransform = transform;
            
            // Position randomly above screen
            double startX = _random.Next(0, (int)this.ActualWidth);
            // Starting heights of -H..0 spread the drops through one screen height above the top,
            // so they arrive gradually rather than all at once.
            double startY = _random.Next(-(int)this.ActualHeight, 0); // Start above the screen
            transform.X = startX;
            transform.Y = startY;
            
            // Store animation data
            raindrop.Tag = new RainData { 
                VelocityY = _random.Next(5, 15), 
                Transform = transform 
            };
            
            this.Children.Add(raindrop);
            _animationElements.Add(raindrop);
        }

        private void RainEffect_Tick(object? sender, EventArgs e)
        {
            foreach (UIElement element in _animationElements)
            {
                if (element is System.Windows.Shapes.Line raindrop && 
                    raindrop.Tag is RainData data)
                {
                    // Move raindrop down
                    data.Transform.Y += data.VelocityY;
                    
                    // If raindrop goes off screen, reset to top
                    if (data.Transform.Y > this.ActualHeight)
                    {
                        // Setting Y to -Y2 puts the drop's lower end exactly at the top edge, so
                        // it starts entering on the next tick.
                        data.Transform.Y = -raindrop.Y2;
                        data.Transform.X = _random.Next(0, (int)this.ActualWidth);
                    }
                }
            }
        }

        private void InitializeMeteorShowerEffect()
        {
            // Create meteors
            for (int i = 0; i < 10; i++)
            {
                // The first batch starts scattered across the area; every later reset uses the
                // above-the-top placement.
                CreateMeteor(true);
            }

            // Set up animation
            _animationTimer.Interval = TimeSpan.FromMilliseconds(16);
            _currentTickHandler = MeteorShowerEffect_Tick;
            _animationTimer.Tick += _currentTickHandler;
        }

        private void CreateMeteor(bool randomStart = false)
        {
            // Create meteor with tail
            double length = _random.Next(100, 300);
            
            var meteor = new System.Windows.Shapes.Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = length,
                Y2 = length,
                Stroke = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Colors.Transparent, 0),
                        new GradientStop(Color.FromArgb(100, 255, 255, 255), 0.5),
                        new GradientStop(Colors.White, 1)
                    }
                },
                StrokeThickness = 2,
                Opacity = 0.8
            };
            
            // Position and animation
            var transform = new TranslateTransform();
            meteor.RenderTransform = transform;
            
            ResetMeteorPosition(transform, randomStart);
            
            // Store velocity data
            meteor.Tag = new MeteorData 
            { 
                Speed = _random.Next(8, 18),
                Transform = transform
            };
            
            // Speed is 8..17 px per 16 ms tick, applied equally to both axes.
            this.Children.Add(meteor);
            _animationElements.Add(meteor);
        }

        private void ResetMeteorPosition(TranslateTransform translate, bool randomStart)
        {
            if (randomStart)
            {
                // Random position anywhere in area
                double x = _random.Next(-(int)this.ActualHeight, (int)this.ActualWidth);
                double y = _random.Next(-(int)this.ActualHeight, (int)this.ActualHeight);
                translate.X = x;
                translate.Y = y;
            }
            else
            {
                // Start from top or top-left moving diagonally down-right
                double offset = _random.Next(0, 2000); // Big offset so extends off top
                // The offset is subtracted from both coordinates, so x − y equals the random x
                // plus 300 whatever the offset is. The offset only delays arrival: an offset of
                // 1000 at speed 10 adds 100 ticks, about 1.6 s.
                double x = _random.Next(-(int)this.ActualHeight, (int)this.ActualWidth) - offset;
                double y = -300 - offset; // Start above view
                
                translate.X = x;
                translate.Y = y;
            }
        }

        private void MeteorShowerEffect_Tick(object? sender, EventArgs e)
        {
            foreach (UIElement element in _animationElements)
            {
                if (element is System.Windows.Shapes.Line meteor && 
                    meteor.Tag is MeteorData data)
                {
                    // Move diagonally down-right
                    data.Transform.X += data.Speed;
                    data.Transform.Y += data.Speed;
                    
                    // Reset when off screen
                    if (data.Transform.X > this.ActualWidth || 
                        data.Transform.Y > this.ActualHeight)
                    {
                        ResetMeteorPosition(data.Transform, false);
                    }
                }
            }
        }

        // Helper class for particles
        private class ParticleData
        {
            /// <summary>
            /// Pixels per tick; its sign flips when the particle reaches the left or right edge.
            /// </summary>
            public double VelocityX { get; set; }
            /// <summary>
            /// Pixels per tick; its sign flips when the particle reaches the top or bottom edge.
            /// </summary>
            public double VelocityY { get; set; }
        }

        // Helper class for floating shapes
        private class FloatingShapeData
        {
            /// <summary>
            /// Pixels per tick; always negative, so the shape moves upward.
            /// </summary>
            public double VelocityY { get; set; }
            /// <summary>
            /// Degrees added to the RotateTransform angle on each tick.
            /// </summary>
            public double RotationSpeed { get; set; }
        }

        // Helper class for stars
        private class StarData
        {
            /// <summary>
            /// Radians added to PulsePhase on each tick.
            /// </summary>
            public double PulseSpeed { get; set; }
            /// <summary>
            /// After its first wrap, this stays between 2π and 4π.
            /// </summary>
            public double PulsePhase { get; set; }
        }

        // Helper class for bubbles
        private class BubbleData
        {
            /// <summary>
            /// Pixels per tick; always negative, so the bubble rises.
            /// </summary>
            public double VelocityY { get; set; }
            public double SizeMultiplier { get; set; }
        }

        // Helper class for snowflakes
        private class SnowflakeData
        {
            /// <summary>
            /// Pixels per tick downward; a new value is drawn each time the flake resets.
            /// </summary>
            public double VelocityY { get; set; }
            /// <summary>
            /// Pixels added to Canvas.Left on each tick; set once at creation.
            /// </summary>
            public double Drift { get; set; }
        }

        // Helper class for fireflies
        private class FireflyData
        {
            /// <summary>
            /// Pixels per tick; occasionally nudged and clamped to ±0.8.
            /// </summary>
            public double VelocityX { get; set; }
            public double VelocityY { get; set; }
            /// <summary>
            /// Radians, advanced by 0.08 per tick and wrapped like the stars' phase.
            /// </summary>
            public double GlowPhase { get; set; }
        }

        // Helper class for raindrop animation data
        private class RainData
        {
            /// <summary>
            /// Whole pixels per tick downward, from 5 to 14.
            /// </summary>
            public double VelocityY { get; set; }
            /// <summary>
            /// The same object assigned to the drop's RenderTransform.
            /// </summary>
            public TranslateTransform Transform { get; set; } = null!; // This will always be initialized before use
        }

        // Helper class for meteor animation data
        private class MeteorData
        {
            /// <summary>
            /// Pixels added to both X and Y on each tick.
            /// </summary>
            public double Speed { get; set; }
            /// <summary>
            /// The same object assigned to the meteor's RenderTransform; ResetMeteorPosition writes
            /// to it.
            /// </summary>
            public TranslateTransform Transform { get; set; } = null!; // This will always be initialized before use
        }
    }
}
