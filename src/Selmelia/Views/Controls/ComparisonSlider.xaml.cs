/*
 * Shows two images stacked in one area and divides them with a draggable vertical line: the before
 * image is clipped to the left of the line, so the after image shows through on the right. The
 * line's place is kept as a fraction of the control's width. Setting that fraction, changing
 * either image, resizing and loading all end in UpdateDividerPosition, which recomputes the clip
 * rectangle and moves the line. A mouse press on the canvas starts a drag with mouse capture,
 * moves update the fraction, and release ends the drag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

using Selmelia.Views.Controls;

namespace Selmelia.Views.Controls
{
    public partial class ComparisonSlider : UserControl
    {
        public static readonly DependencyProperty BeforeImageProperty =
            DependencyProperty.Register(nameof(BeforeImage), typeof(ImageSource), typeof(ComparisonSlider),
                new PropertyMetadata(null, OnImageChanged));

        public static readonly DependencyProperty AfterImageProperty =
            DependencyProperty.Register(nameof(AfterImage), typeof(ImageSource), typeof(ComparisonSlider),
                new PropertyMetadata(null, OnImageChanged));

        public ImageSource? BeforeImage
        {
            get => (ImageSource?)GetValue(BeforeImageProperty);
            set => SetValue(BeforeImageProperty, value);
        }

        public ImageSource? AfterImage
        {
            get => (ImageSource?)GetValue(AfterImageProperty);
            set => SetValue(AfterImageProperty, value);
        }

        private double _dividerPosition = 0.5;
        public double DividerPosition
        {
            get => _dividerPosition;
            set
            {
                // The clamp keeps the line off the outer edges: 1.2 becomes 0.98 and -0.5 becomes
                // 0.02. The layout is then redrawn at once.
                _dividerPosition = Math.Clamp(value, 0.02, 0.98);
                UpdateDividerPosition();
            }
        }

        /// <summary>
        /// Set by a mouse press and cleared by a release, so MouseMove only moves the line while
        /// the button is held.
        /// </summary>
        private bool _isDragging = false;

        public ComparisonSlider()
        {
            InitializeComponent();
            SizeChanged += OnSizeChanged;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateDividerPosition();
        }

        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ComparisonSlider slider)
            {
                slider.UpdateImages();
            }
        }

        private void UpdateImages()
        {
            imgBefore.Source = BeforeImage;
            imgAfter.Source = AfterImage;
            UpdateDividerPosition();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateDividerPosition();
        }

        private void UpdateDividerPosition()
        {
            // Before the first layout, ActualWidth and ActualHeight are 0, so nothing is drawn.
            // Loaded and SizeChanged call this method again once sizes exist.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            double pixelX = ActualWidth * _dividerPosition;

            double imgWidth = imgBefore.ActualWidth;
            double imgHeight = imgBefore.ActualHeight;

            if (imgWidth > 0 && imgHeight > 0)
            {
                // The before image is taken to be centred horizontally, so the control's x
                // position is shifted into image coordinates. For example, a control 800 wide with
                // an image 600 wide and position 0.5 gives pixelX 400, offset 100 and a clip width
                // of 300, which is the image's left half. The clamp keeps that width between 0 and
                // 600.
                double offsetX = (ActualWidth - imgWidth) / 2.0;
                double visiblePixelX = Math.Clamp(pixelX - offsetX, 0, imgWidth);
                
                // We only clip the BEFORE image
                beforeClip.Rect = new Rect(0, 0, visiblePixelX, imgHeight);
            }
            else
            {
                // If the image has no measured size yet, for instance with no source, the clip
                // falls back to control coordinates.
                beforeClip.Rect = new Rect(0, 0, pixelX, ActualHeight);
            }
            
            // Divider covers the whole height and moves with the position
            Canvas.SetLeft(DividerLine, pixelX - 1);
            DividerLine.Height = ActualHeight;
        }

        private void Slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _isDragging = true;
            // Capture keeps MouseMove and MouseUp coming to the canvas even after the pointer
            // leaves it, so a drag can go on outside the control.
            SliderCanvas.CaptureMouse();
            var pos = e.GetPosition(this);
            // The point is measured against the whole control, so dividing by ActualWidth gives
            // the fraction directly. A click makes the line jump to that spot.
            DividerPosition = pos.X / ActualWidth;
        }

        private void Slider_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            var pos = e.GetPosition(this);
            DividerPosition = pos.X / ActualWidth;
        }

        private void Slider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _isDragging = false;
            SliderCanvas.ReleaseMouseCapture();
        }

        private void Slider_MouseLeave(object sender, MouseEventArgs e)
        {
            // Keep dragging active if mouse leaves control while dragging
        }

        public void ResetDivider()
        {
            DividerPosition = 0.5;
        }
    }
}
