using System.IO;
using ImageMagick;

namespace Selmelia.Utilities;

/// <summary>
/// Helper class for converting still AVIF files to PNG for preview and processing.
/// </summary>
public static class AvifConverter
{
    /// <summary>
    /// Converts an AVIF file to a temporary PNG file.
    /// </summary>
    /// <param name="avifPath">Path to the AVIF file.</param>
    /// <returns>Path to the temporary PNG file.</returns>
    /// <exception cref="FileNotFoundException">Thrown when the input file doesn't exist.</exception>
    /// <exception cref="MagickException">Thrown when conversion fails.</exception>
    public static async Task<string> ConvertToTempPngAsync(string avifPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(avifPath) || !File.Exists(avifPath))
            throw new FileNotFoundException("AVIF file not found", avifPath);

        var tempPngPath = Path.Combine(Path.GetTempPath(), $"qr_avif_{Guid.NewGuid():N}.png");

        await Task.Run(() =>
        {
            using var image = new MagickImage(avifPath);
            image.Format = MagickFormat.Png;
            image.Write(tempPngPath);
        }, cancellationToken);

        return tempPngPath;
    }
}
