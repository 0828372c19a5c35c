using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Selmelia.Utilities
{
    public class LocalizationManager
    {
        private CultureInfo _displayCulture;
        private static readonly Lazy<LocalizationManager> _lazyInstance = new(() => new LocalizationManager());

        public static event Action? LanguageChanged;
        public static LocalizationManager Instance => _lazyInstance.Value;

        // Runtime RESX cache, keyed by language code (e.g. "en", "pt-BR").
        // Populated on demand from resources/language/strings.<lang>.resx files.
        private readonly ConcurrentDictionary<string, Dictionary<string, string>> _resxCache
            = new ConcurrentDictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // English uses the base strings.resx in the language folder.
        private const string EnglishCacheKey = "en";

        private LocalizationManager()
        {
            _displayCulture = new CultureInfo("en-US");
            EnsureResxLoaded(EnglishCacheKey);
        }

        public void SetLanguage(string languageCode)
        {
            try
            {
                _displayCulture = new CultureInfo(languageCode);
                EnsureResxLoaded(languageCode);
                LanguageChanged?.Invoke();
            }
            catch (Exception)
            {
                // Keep current culture if language code is invalid
            }
        }

        public string Translate(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            try
            {
                return TranslateForLanguage(key, _displayCulture.Name);
            }
            catch
            {
                return key; // Return the key if something goes wrong
            }
        }

        /// <summary>
        /// Looks up a translated string in a specific language without mutating the global current culture.
        /// Uses cached RESX data from resources/language/strings.{languageCode}.resx.
        /// </summary>
        public string TranslateForLanguage(string key, string languageCode)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            try
            {
                string resolvedLanguage = string.IsNullOrWhiteSpace(languageCode)
                    ? _displayCulture.Name
                    : languageCode;

                string cacheKey = IsEnglish(resolvedLanguage)
                    ? EnglishCacheKey
                    : resolvedLanguage;

                if (EnsureResxLoaded(resolvedLanguage))
                {
                    if (_resxCache.TryGetValue(cacheKey, out var dict) &&
                        dict.TryGetValue(key, out var value) &&
                        !string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }

                // Fall back to English if the selected language is missing this entry.
                if (!IsEnglish(resolvedLanguage) &&
                    _resxCache.TryGetValue(EnglishCacheKey, out var englishDict) &&
                    englishDict.TryGetValue(key, out var englishValue) &&
                    !string.IsNullOrEmpty(englishValue))
                {
                    return englishValue;
                }

                return key;
            }
            catch
            {
                return key;
            }
        }

        public string GetInternalKey(string key)
        {
            return key;
        }

        public string GetCurrentLanguage()
        {
            return _displayCulture.Name;
        }

        /// <summary>
        /// Ensures the RESX file for the given language is loaded into cache.
        /// First checks for a plain .resx file; if not found, checks for a .resx.7z
        /// archive and extracts it on demand.
        /// Returns true when data for the language is available in the cache.
        /// </summary>
        private bool EnsureResxLoaded(string languageCode)
        {
            string cacheKey = IsEnglish(languageCode) ? EnglishCacheKey : languageCode;

            if (_resxCache.ContainsKey(cacheKey))
                return true;

            string? resxFile = FindResxFile(languageCode);

            // If no plain .resx exists, check for a compressed .resx.7z archive
            // and extract it on demand.
            if (resxFile == null)
            {
                string? archivePath = FindResxArchive(languageCode);
                if (archivePath != null)
                {
                    string? directory = Path.GetDirectoryName(archivePath);
                    if (ArchiveHelper.ExtractAndCleanup(archivePath, directory))
                    {
                        resxFile = FindResxFile(languageCode);
                    }
                }
            }

            if (resxFile == null)
                return false;

            try
            {
                var dict = ParseResxFile(resxFile);
                _resxCache[cacheKey] = dict;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the RESX file path for a language code.
        /// English → resources/language/strings.resx
        /// Other languages → resources/language/strings.{langCode}.resx
        /// </summary>
        private static string? FindResxFile(string languageCode)
        {
            string? languageDirectory = GetLanguageDirectory();
            if (languageDirectory == null)
                return null;

            // English base file
            if (IsEnglish(languageCode))
            {
                string basePath = Path.Combine(languageDirectory, "strings.resx");
                return File.Exists(basePath) ? basePath : null;
            }

            // Language-specific file: strings.{code}.resx
            string resxPath = Path.Combine(languageDirectory, $"strings.{languageCode}.resx");
            if (File.Exists(resxPath))
                return resxPath;

            // Try base language (e.g. "pt" from "pt-BR")
            int dashIndex = languageCode.IndexOf('-');
            if (dashIndex > 0)
            {
                string baseLang = languageCode.Substring(0, dashIndex);
                resxPath = Path.Combine(languageDirectory, $"strings.{baseLang}.resx");
                if (File.Exists(resxPath))
                    return resxPath;
            }

            return null;
        }

        /// <summary>
        /// Finds a compressed .resx.7z archive for a language code.
        /// Tries exact match first (strings.pt-BR.resx.7z), then base language (strings.pt.resx.7z).
        /// </summary>
        private static string? FindResxArchive(string languageCode)
        {
            string? languageDirectory = GetLanguageDirectory();
            if (languageDirectory == null)
                return null;

            // Try exact match first (e.g. "pt-BR" → "strings.pt-BR.resx.7z")
            string archivePath = Path.Combine(languageDirectory, $"strings.{languageCode}.resx.7z");
            if (File.Exists(archivePath))
                return archivePath;

            // Try base language (e.g. "pt-BR" → "pt" → "strings.pt.resx.7z")
            int dashIndex = languageCode.IndexOf('-');
            if (dashIndex > 0)
            {
                string baseLang = languageCode.Substring(0, dashIndex);
                archivePath = Path.Combine(languageDirectory, $"strings.{baseLang}.resx.7z");
                if (File.Exists(archivePath))
                    return archivePath;
            }

            return null;
        }

        /// <summary>
        /// Returns the path to the language resources folder, or null if it doesn't exist.
        /// </summary>
        private static string? GetLanguageDirectory()
        {
            string languageDirectory = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "resources", "language");

            return Directory.Exists(languageDirectory) ? languageDirectory : null;
        }

        /// <summary>
        /// Reads all key-value pairs from a RESX XML file.
        /// </summary>
        private static Dictionary<string, string> ParseResxFile(string resxPath)
        {
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            var doc = XDocument.Load(resxPath);

            foreach (var data in doc.Descendants("data"))
            {
                var name = data.Attribute("name")?.Value;
                var value = data.Element("value")?.Value;

                if (name != null)
                {
                    dict[name] = value ?? string.Empty;
                }
            }

            return dict;
        }

        private static bool IsEnglish(string languageCode)
            => languageCode.StartsWith(EnglishCacheKey, StringComparison.OrdinalIgnoreCase);
    }
}
