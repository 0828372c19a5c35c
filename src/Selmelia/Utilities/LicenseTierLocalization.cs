/*
 * Produces bracketed tier labels and upgrade tooltips for level-gated features, translated through
 * the shared LocalizationManager instance. Any required level of 1 or below, zero and negatives
 * included, selects Basic, and higher levels select Pro. RemoveRequirementSuffix rebuilds both
 * suffixes in the current language, so a suffix added under another language is left in place.
 */
using System;

namespace Selmelia.Utilities
{
    public static class LicenseTierLocalization
    {
        private const string BasicTierKey = "Basic";
        private const string ProTierKey = "Pro";
        private const string BasicTooltipKey = "Upgrade to Basic to unlock this feature.";
        private const string ProTooltipKey = "Upgrade to Pro to unlock this feature.";

        public static string GetRequirementSuffix(int requiredLevel)
        {
            string tierKey = requiredLevel <= 1 ? BasicTierKey : ProTierKey;
            // With no translation, level 2 yields " [Pro]"; the leading space separates it from
            // the feature text.
            return $" [{TranslateTierLabel(tierKey)}]";
        }

        public static string GetRequirementTooltip(int requiredLevel)
        {
            string tooltipKey = requiredLevel <= 1 ? BasicTooltipKey : ProTooltipKey;
            return LocalizationManager.Instance.Translate(tooltipKey);
        }

        public static string RemoveRequirementSuffix(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // Null becomes empty; whitespace-only input is returned unchanged.
                return value ?? string.Empty;
            }

            return value
                .Replace(GetRequirementSuffix(2), string.Empty, StringComparison.Ordinal)
                .Replace(GetRequirementSuffix(1), string.Empty, StringComparison.Ordinal)
                .TrimEnd();
        }

        private static string TranslateTierLabel(string key)
        {
            string translated = LocalizationManager.Instance.Translate(key);
            return string.IsNullOrWhiteSpace(translated) ? key : translated;
        }
    }
}
