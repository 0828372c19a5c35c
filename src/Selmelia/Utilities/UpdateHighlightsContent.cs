/*
 * Builds the content for a release highlights view. A provider fills an UpdateHighlightsContent
 * with a title, a date, a link, three highlight cards and a list of fix lines, and it passes every
 * user-facing string through GetString. GetString asks the localization manager for a translation
 * and falls back to built-in English text when the lookup is blank, echoes the key, or throws. The
 * provider builds a new object on each call, so the strings reflect the language active at that
 * moment.
 */
using System;
using System.Collections.Generic;

namespace Selmelia.Utilities
{
    internal static class UpdateHighlightsLocalization
    {
        /// <summary>
        /// Example: for a key with no translation, the fallback is returned, and with a blank
        /// fallback the key itself is returned. The result is never null.
        /// </summary>
        public static string GetString(string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return fallback ?? string.Empty;
            }

            try
            {
                var translated = LocalizationManager.Instance.Translate(key);
                // A translation identical to the key is treated as missing, because it adds
                // nothing beyond the key.
                if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, StringComparison.Ordinal))
                {
                    return translated;
                }
            }
            catch (Exception ex)
            {
                // A failing lookup is only logged, so the caller still gets usable text.
                System.Diagnostics.Debug.WriteLine($"[UpdateHighlightsLocalization] Failed to translate key '{key}': {ex.Message}");
            }

            return string.IsNullOrWhiteSpace(fallback) ? key : fallback;
        }
    }

    public class UpdateHighlightsContent
    {
        public string Version { get; set; } = string.Empty;
        public string ReleaseName { get; set; } = "What's New";
        public string ReleaseDate { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public string SecondarySummary { get; set; } = string.Empty;
        /// <summary>
        /// Highlights and Fixes have no setter; the object initializer in the provider fills them
        /// by calling Add on these preset lists.
        /// </summary>
        public List<UpdateHighlight> Highlights { get; } = new List<UpdateHighlight>();
        public List<string> Fixes { get; } = new List<string>();
        public string ReleaseNotesUrl { get; set; } = string.Empty;
        /// <summary>
        /// Computed on each read; it is true only when ReleaseNotesUrl holds non-blank text.
        /// </summary>
        public bool HasReleaseNotesLink => !string.IsNullOrWhiteSpace(ReleaseNotesUrl);
    }

    public class UpdateHighlight
    {
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Pill { get; set; } = string.Empty;
    }

    /// <summary>
    /// Supplies curated change-log content for major releases. Update this class
    /// whenever the "What's New" modal needs fresh talking points.
    /// </summary>
    public static class UpdateHighlightsProvider
    {
        /// <summary>
        /// Each text pairs a localization key with English fallback text, while the version string
        /// and the link are fixed and not translated.
        /// </summary>
        public static UpdateHighlightsContent GetCurrentHighlights()
        {
            return new UpdateHighlightsContent
            {
                Version = "1.2.2",
                ReleaseName = T("UpdateHighlights_Release_Title", "Initial Release"),
                ReleaseDate = T("UpdateHighlights_Release_Date", "February 2026"),
                ReleaseNotesUrl = "https://vendor.example/releases",
                Highlights =
                {
                    new UpdateHighlight
                    {
                        Title = T("UpdateHighlights_Release_H1_Title", "AI Background Removal"),
                        Pill = T("UpdateHighlights_Release_H1_Pill", "AI Powered"),
                        Description = T("UpdateHighlights_Release_H1_Body",
                            "Remove backgrounds instantly with BiRefNet AI. Interactive SAM2 point-based editing, portrait matting, and manual brush tools.")
                    },
                    new UpdateHighlight
                    {
                        Title = T("UpdateHighlights_Release_H2_Title", "Effects & Export Tools"),
                        Pill = T("UpdateHighlights_Release_H2_Pill", "Effects"),
                        Description = T("UpdateHighlights_Release_H2_Body",
                            "Background replacement, shadows, outlines, reflections, color pop, sticker export, passport photos, and e-commerce presets.")
                    },
                    new UpdateHighlight
                    {
                        Title = T("UpdateHighlights_Release_H3_Title", "GPU Accelerated & Customizable"),
                        Pill = T("UpdateHighlights_Release_H3_Pill", "Performance"),
                        Description = T("UpdateHighlights_Release_H3_Body",
                            "DirectML GPU acceleration, batch processing, watch folder automation, 14+ themes, and 80 language translations.")
                    }
                },
                Fixes =
                {
                    T("UpdateHighlights_Release_F1", "Supports PNG, JPG, WEBP, BMP, GIF, TIFF, and HEIC/HEIF input formats."),
                    T("UpdateHighlights_Release_F2", "Edge refinement with feathering, smoothing, hair/fur mode, and color decontamination."),
                    T("UpdateHighlights_Release_F3", "Available in 80 languages with full localization support.")
                }
            };
        }

        /// <summary>
        /// A short alias that keeps the initializer above readable; it forwards both arguments to
        /// GetString unchanged.
        /// </summary>
        private static string T(string key, string fallback) => UpdateHighlightsLocalization.GetString(key, fallback);
    }
}
