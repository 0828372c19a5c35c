using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Xz;
using SharpCompress.Readers;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Extracts dropped archives (zip, rar, 7z, tar, gz, tgz, bz2, xz) and the
    /// compressed language files (strings.xx.resx.7z).
    /// </summary>
    public static class ArchiveHelper
    {
        /// <summary>Extracts every entry of the archive into outDir, keeping folders. Throws when the archive can't be read.</summary>
        public static void ExtractArchive(string archivePath, string outDir)
        {
            Directory.CreateDirectory(outDir);
            var options = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
            string ext = Path.GetExtension(archivePath).ToLowerInvariant();

            // 7z has no forward-only reader: open it with random access
            if (ext == ".7z")
            {
                using var archive = ArchiveFactory.OpenArchive(archivePath);
                archive.WriteToDirectory(outDir, options);
                return;
            }

            try
            {
                using var stream = File.OpenRead(archivePath);
                using var reader = ReaderFactory.OpenReader(stream);
                reader.WriteAllToDirectory(outDir, options);
            }
            catch (InvalidFormatException) when (ext == ".bz2" || ext == ".xz")
            {
                // A single compressed file (photo.png.xz) rather than a tarball
                using var input = File.OpenRead(archivePath);
                using Stream decompressed = ext == ".bz2"
                    ? BZip2Stream.Create(input, CompressionMode.Decompress, false)
                    : new XZStream(input);
                using var output = File.Create(Path.Combine(outDir, Path.GetFileNameWithoutExtension(archivePath)));
                decompressed.CopyTo(output);
            }
        }

        /// <summary>Extracts the archive (next to it when outDir is null), deletes it, and reports success.</summary>
        public static bool ExtractAndCleanup(string archivePath, string? outDir)
        {
            try
            {
                ExtractArchive(archivePath, outDir ?? Path.GetDirectoryName(archivePath) ?? "");
                File.Delete(archivePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
