using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Automatic subject mask: BiRefNet's foreground mask of an image, kept until the image
    /// changes or <see cref="ClearCache"/> is called (new image, cleared selection, reset).
    /// </summary>
    public class AutoMaskGenerator
    {
        private readonly BiRefNetProcessor _birefnet;
        private string? _cachedImagePath;
        private Image<L8>? _cachedMask;

        public AutoMaskGenerator(BiRefNetProcessor birefnet)
        {
            _birefnet = birefnet;
        }

        /// <summary>
        /// Returns a copy of the subject mask of the image (from the cache for the same image),
        /// or null when BiRefNet could not make one.
        /// </summary>
        public async Task<Image<L8>?> GenerateMaskAsync(string imagePath, bool useGpu = true, CancellationToken cancellationToken = default)
        {
            if (_cachedMask == null || _cachedImagePath != imagePath)
            {
                var result = await _birefnet.GenerateMaskAsync(imagePath, useGpu, cancellationToken);
                if (!result.Success || result.Mask == null)
                    return null;

                ClearCache();
                _cachedMask = result.Mask;
                _cachedImagePath = imagePath;
            }

            return _cachedMask.Clone();
        }

        /// <summary>
        /// Drops the cached mask.
        /// </summary>
        public void ClearCache()
        {
            _cachedMask?.Dispose();
            _cachedMask = null;
            _cachedImagePath = null;
        }
    }
}
