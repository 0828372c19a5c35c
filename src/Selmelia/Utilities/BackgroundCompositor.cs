using System.IO;
using System.Numerics;
using System.Windows.Media.Imaging;
using Selmelia.Views;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace Selmelia.Utilities;

/// <summary>
/// Puts a new background (solid color, gradient or image) behind the cut-out subject, and adds the subject effects
/// with their default settings. The BitmapSource entry points convert through the tab's ImageSharp helpers;
/// the compositing itself runs on ImageSharp images. Results are frozen, so they can be made inside Task.Run.
/// </summary>
public static class BackgroundCompositor
{
    public enum BackgroundType
    {
        Transparent,
        SolidColor,
        Gradient,
        Image
    }

    public class GradientSettings
    {
        public WpfColor StartColor { get; set; }
        public WpfColor EndColor { get; set; }
        /// <summary>Direction in degrees: 0 = left to right, 90 = top to bottom</summary>
        public double Angle { get; set; }
    }

    /// <summary>How a background image covers the canvas (stored as 0 = Fill, 1 = Fit)</summary>
    public enum ImageFitMode
    {
        /// <summary>Zoom and crop to cover the canvas</summary>
        Fill = 0,
        /// <summary>Fit inside the canvas, centered</summary>
        Fit = 1,
        /// <summary>Stretch to the canvas size</summary>
        Stretch = 2
    }

    public static BitmapSource CompositeWithSolidColor(BitmapSource subject, WpfColor color)
        => Composite(subject, (w, h) => new Image<Rgba32>(w, h, ToRgba32(color)));

    public static BitmapSource CompositeWithGradient(BitmapSource subject, GradientSettings settings)
        => Composite(subject, (w, h) => FillGradient(new Image<Rgba32>(w, h), ToRgba32(settings.StartColor), ToRgba32(settings.EndColor), settings.Angle));

    public static BitmapSource CompositeWithImage(BitmapSource subject, string imagePath, ImageFitMode fitMode, int blurPercent)
        => Composite(subject, (w, h) => CreateImageBackground(w, h, imagePath, fitMode, blurPercent));

    public static BitmapSource CreateSolidColorBitmap(int width, int height, WpfColor color)
        => ToBitmap(new Image<Rgba32>(width, height, ToRgba32(color)));

    public static BitmapSource CreateGradientBitmap(int width, int height, WpfColor startColor, WpfColor endColor, double angle)
        => ToBitmap(FillGradient(new Image<Rgba32>(width, height), ToRgba32(startColor), ToRgba32(endColor), angle));

    public static BitmapSource CreateImageBitmap(int width, int height, string imagePath, ImageFitMode fitMode, int blurPercent)
        => ToBitmap(CreateImageBackground(width, height, imagePath, fitMode, blurPercent));

    /// <summary>Drop shadow with the default frame settings (offset 8,8, blur 12, 40%).</summary>
    public static BitmapSource AddDropShadow(BitmapSource source)
        => RemoveBackgroundTab.ApplyShadowBitmap(source, 8f, 8f, 12f, 0.4f);

    /// <summary>White 4 px outline, fully opaque.</summary>
    public static BitmapSource AddOutline(BitmapSource source)
        => RemoveBackgroundTab.ApplyOutlineBitmap(source, 4, WpfColors.White, 1.0f);

    /// <summary>Reflection at 40% opacity, no gap.</summary>
    public static BitmapSource AddReflection(BitmapSource source)
        => RemoveBackgroundTab.ApplyReflectionBitmap(source, 0.4f);

    /// <summary>Draws <paramref name="subject"/> over <paramref name="background"/> (same size) and returns the background.</summary>
    public static Image<Rgba32> CompositeOver(Image<Rgba32> subject, Image<Rgba32> background)
    {
        background.Mutate(ctx => ctx.DrawImage(subject, 1f));
        return background;
    }

    /// <summary>
    /// Fills <paramref name="canvas"/> with a linear gradient from <paramref name="start"/> to <paramref name="end"/>
    /// along <paramref name="angle"/> degrees, reaching from corner to corner; returns the canvas.
    /// </summary>
    public static Image<Rgba32> FillGradient(Image<Rgba32> canvas, Rgba32 start, Rgba32 end, double angle)
    {
        int width = canvas.Width;
        int height = canvas.Height;
        double radians = angle * Math.PI / 180.0;
        float dx = (float)Math.Cos(radians);
        float dy = (float)Math.Sin(radians);
        float centerX = (width - 1) / 2f;
        float centerY = (height - 1) / 2f;
        float halfLength = (Math.Abs(dx) * (width - 1) + Math.Abs(dy) * (height - 1)) / 2f;
        Vector4 startVector = start.ToVector4();
        Vector4 endVector = end.ToVector4();

        canvas.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < row.Length; x++)
                {
                    float t = halfLength > 0 ? 0.5f + ((x - centerX) * dx + (y - centerY) * dy) / (2 * halfLength) : 0f;
                    row[x] = new Rgba32(Vector4.Lerp(startVector, endVector, t));
                }
            }
        });
        return canvas;
    }

    /// <summary>
    /// The image at <paramref name="imagePath"/> sized to the canvas by <paramref name="fitMode"/> and blurred
    /// (radius = 0.4 × percent, as for animated frames). Transparent if the file is missing.
    /// </summary>
    public static Image<Rgba32> CreateImageBackground(int width, int height, string imagePath, ImageFitMode fitMode, int blurPercent)
    {
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            return new Image<Rgba32>(width, height);

        var image = Image.Load<Rgba32>(imagePath);
        FitToCanvas(image, width, height, fitMode);

        float blurRadius = blurPercent * 0.4f;
        if (blurRadius > 0.5f)
            image.Mutate(ctx => ctx.GaussianBlur(blurRadius));
        return image;
    }

    /// <summary>Resizes <paramref name="image"/> to the canvas: Fill zooms and crops, Fit letterboxes (transparent), Stretch distorts.</summary>
    public static void FitToCanvas(Image<Rgba32> image, int width, int height, ImageFitMode fitMode)
    {
        image.Mutate(ctx => ctx.Resize(new ResizeOptions
        {
            Size = new Size(width, height),
            Mode = fitMode switch
            {
                ImageFitMode.Fit => ResizeMode.Pad,
                ImageFitMode.Stretch => ResizeMode.Stretch,
                _ => ResizeMode.Crop
            }
        }));
    }

    private static BitmapSource Composite(BitmapSource subject, Func<int, int, Image<Rgba32>> createBackground)
    {
        using var image = RemoveBackgroundTab.BitmapSourceToImageSharp(subject);
        using var result = CompositeOver(image, createBackground(image.Width, image.Height));
        return RemoveBackgroundTab.ImageSharpToBitmapSource(result);
    }

    private static BitmapSource ToBitmap(Image<Rgba32> image)
    {
        using (image)
            return RemoveBackgroundTab.ImageSharpToBitmapSource(image);
    }

    private static Rgba32 ToRgba32(WpfColor color) => new Rgba32(color.R, color.G, color.B, color.A);
}
