using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Selmelia
{
    public partial class BeforeAfterPopup : Window
    {
        private bool isDragging = false;
        private Rect imageRect; // Stores the actual image boundaries relative to the parent

        public BeforeAfterPopup(string beforeImagePath, string afterImagePath)
        {
            InitializeComponent();
            Loaded += (s, e) => {
                LoadImages(beforeImagePath, afterImagePath);
            };
        }

        // Handle window drag
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        // Close button event handler
        public void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LoadImages(string beforeImagePath, string afterImagePath)
        {
            bool beforeLoaded = false;
            bool afterLoaded = false;

            try
            {
                // Load before image
                if (File.Exists(beforeImagePath))
                {
                    var beforeBitmap = new BitmapImage();
                    beforeBitmap.BeginInit();
                    beforeBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    beforeBitmap.UriSource = new Uri(beforeImagePath);
                    beforeBitmap.EndInit();
                    BeforeImage.Source = beforeBitmap;
                    beforeLoaded = true;
                }

                // Load after image
                if (File.Exists(afterImagePath))
                {
                    var afterBitmap = new BitmapImage();
                    afterBitmap.BeginInit();
                    afterBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    afterBitmap.UriSource = new Uri(afterImagePath);
                    afterBitmap.EndInit();
                    AfterImage.Source = afterBitmap;
                    afterLoaded = true;
                }

                if (!beforeLoaded || !afterLoaded)
                {
                    string message = !beforeLoaded && !afterLoaded
                        ? "Both before and after images could not be loaded."
                        : !beforeLoaded ? "Before image could not be loaded." : "After image could not be loaded.";

                    StatusMessage.Text = message;
                    StatusMessage.Visibility = Visibility.Visible;
                    SliderCanvas.IsEnabled = false;
                }
                else
                {
                    // Ensure both images are the same size before calculating layout
                    EnsureImagesMatchSize();
                    Dispatcher.BeginInvoke(new Action(() => MoveSliderToPercent(0.5)), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
            catch (Exception ex)
            {
                StatusMessage.Text = "Error loading images: " + ex.Message;
                StatusMessage.Visibility = Visibility.Visible;
                SliderCanvas.IsEnabled = false;
            }
        }

        private void EnsureImagesMatchSize()
        {
            if (BeforeImage.Source == null || AfterImage.Source == null) return;

            // Get dimensions of both images
            double beforeWidth, beforeHeight;

            if (BeforeImage.Source is BitmapSource beforeBitmap)
            {
                beforeWidth = beforeBitmap.PixelWidth;
                beforeHeight = beforeBitmap.PixelHeight;
               
                // Ensure both Images use the same rendering size
                var afterBitmap = (BitmapSource)AfterImage.Source;
                double afterWidth = afterBitmap.PixelWidth;
                double afterHeight = afterBitmap.PixelHeight;

                // Use the larger dimensions of the two images
                double maxWidth = Math.Max(beforeWidth, afterWidth);
                double maxHeight = Math.Max(beforeHeight, afterHeight);

                // Store these dimensions for the image host grid
                ImageHostGrid.Width = maxWidth;
                ImageHostGrid.Height = maxHeight;
            }

            UpdateImageLayout();
        }
     
        private void ContentPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Update the stored image layout when the panel size changes
            UpdateImageLayout();

            // Remember the current percentage position
            double currentPercent = GetSliderPercent();

            // Move the slider to maintain the same relative position
            MoveSliderToPercent(currentPercent);
        } 

        private void UpdateImageLayout()
        {
            // We need images to be loaded to calculate the layout
            if (BeforeImage.Source == null)
                return;

            // Use Dispatcher to ensure layout updates after rendering
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Calculate the rectangle that bounds where the images are actually displayed
                // by using the viewbox's position in the content panel

                // Get the position and size of the image viewbox in the content panel's coordinate system
                Point topLeft = ImageViewbox.TranslatePoint(new Point(0, 0), ContentPanel);
                Point bottomRight = ImageViewbox.TranslatePoint(
                    new Point(ImageViewbox.ActualWidth, ImageViewbox.ActualHeight),
                    ContentPanel);

                // Store the calculated boundaries
                imageRect = new Rect(topLeft, bottomRight);

                // Update slider position if needed
                double currentPercent = GetSliderPercent();
                MoveSliderToPercent(currentPercent);

                // Ensure handle stays vertically centered
                Canvas.SetTop(SliderHandle, imageRect.Top + (imageRect.Height / 2) - 10);
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        private double GetSliderPercent()
        {
            if (imageRect.Width <= 0) return 0.5; // Default to middle if no image
            double sliderX = Canvas.GetLeft(SliderLine);
            double percent = (sliderX - imageRect.Left) / imageRect.Width;
            return Math.Max(0, Math.Min(1, percent)); // Clamp between 0-1
        }

        private void MoveSliderToPercent(double percent)
        {
            if (imageRect.Width <= 0) return;
            percent = Math.Max(0, Math.Min(1, percent)); // Ensure between 0-1

            double newX = imageRect.Left + (imageRect.Width * percent);

            // Update line position
            Canvas.SetLeft(SliderLine, newX);
            Canvas.SetTop(SliderLine, imageRect.Top);
            SliderLine.Height = imageRect.Height;

            // Update handle position (center it on the line)
            Canvas.SetLeft(SliderHandle, newX - 10); // -10 for handle width/2
            Canvas.SetTop(SliderHandle, imageRect.Top + (imageRect.Height / 2) - 10); // Center vertically

            // Update clipping for before image
            ClipRect.Rect = new Rect(
                0,
                0,
                ImageHostGrid.Width * percent,
                ImageHostGrid.Height);
        }

        private void Slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point mousePos = e.GetPosition(ContentPanel);

            // Handle clicking anywhere on the image to jump the slider there
            if (imageRect.Contains(mousePos))
            {
                isDragging = true;
                SliderCanvas.CaptureMouse();
                double percent = (mousePos.X - imageRect.Left) / imageRect.Width;
                MoveSliderToPercent(percent);
                e.Handled = true;
            }
        }

        private void Slider_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isDragging) return;

            Point mousePos = e.GetPosition(ContentPanel);
            double percent = (mousePos.X - imageRect.Left) / imageRect.Width;
            MoveSliderToPercent(percent);
            e.Handled = true;
        }

        private void Slider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!isDragging) return;

            isDragging = false;
            SliderCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }
    }
}
