using System.IO;
using ImageMagick;

namespace Selmelia.Utilities;

/// <summary>
/// Helper class for converting HEIC/HEIF files to PNG for preview purposes.
/// </summary>
public static class HeicConverter
{
    /// <summary>
    /// Converts a HEIC/HEIF file to a temporary PNG file.
    /// </summary>
    /// <param name="heicPath">Path to the HEIC/HEIF file.</param>
    /// <returns>Path to the temporary PNG file.</returns>
    /// <exception cref="FileNotFoundException">Thrown when the input file doesn't exist.</exception>
    /// <exception cref="MagickException">Thrown when conversion fails.</exception>
    public static string ConvertToTempPng(string heicPath)
    {
        if (string.IsNullOrEmpty(heicPath) || !File.Exists(heicPath))
            throw new FileNotFoundException("HEIC file not found", heicPath);

        var tempPngPath = Path.Combine(Path.GetTempPath(), $"qr_heic_{Guid.NewGuid():N}.png");

        using (var image = new MagickImage(heicPath))
        {
            image.Format = MagickFormat.Png;
            image.Write(tempPngPath);
        }

        return tempPngPath;
    }

    /// <summary>
    /// Checks if a file is in HEIC/HEIF format.
    /// </summary>
    public static bool IsHeicFormat(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext == ".heic" || ext == ".heif";
    }
}
