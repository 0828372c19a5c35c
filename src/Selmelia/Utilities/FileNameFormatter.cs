using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Builds output file names from the Settings "Output File Name Pattern".
    /// Tokens: {original}, {index}.
    /// </summary>
    public static class FileNameFormatter
    {
        public const string DefaultPattern = "{original}_nobg";

        /// <summary>Returns the output base name (no extension) for an input file.</summary>
        public static string Format(string? pattern, string inputPath, int index)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                pattern = DefaultPattern;

            return pattern
                .Replace("{original}", Path.GetFileNameWithoutExtension(inputPath))
                .Replace("{index}", index.ToString());
        }

        /// <summary>Sample file name shown under the pattern field in Settings.</summary>
        public static string Preview(string? pattern)
        {
            return Format(pattern, "photo.jpg", 1) + ".png";
        }

        /// <summary>Appends _1, _2, ... to the file name while the file exists.</summary>
        public static string GetUniqueFilePath(string path)
        {
            if (!File.Exists(path))
                return path;

            string directory = Path.GetDirectoryName(path) ?? "";
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            int counter = 1;
            string candidate;
            do
            {
                candidate = Path.Combine(directory, $"{name}_{counter}{extension}");
                counter++;
            } while (File.Exists(candidate));

            return candidate;
        }
    }
}
