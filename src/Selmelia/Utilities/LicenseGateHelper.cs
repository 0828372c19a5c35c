using System.Windows;
using Selmelia.Views;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Helper class for feature gating based on license tiers.
    /// Provides static methods to check license status and show upgrade prompts.
    ///
    /// Tier limits:
    ///   Free  – max 1920×1080, batch size 1
    ///   Basic – max 3840×2160, batch size 25
    ///   Pro   – unlimited resolution, batch size unlimited
    /// </summary>
    public static class LicenseGateHelper
    {
        /// <summary>
        /// Gets the current license tier string ("Free", "Basic", or "Pro").
        /// </summary>
        public static string GetCurrentTier()
        {
            string tier = "Free";
            try
            {
                var lm = (System.Windows.Application.Current as App)?.LicenseManager;
                if (lm?.CurrentLicense != null && lm.CurrentLicense.IsValid)
                {
                    tier = lm.CurrentLicense.LicenseType ?? "Free";
                }
            }
            catch { }
            if (TutorialSessionManager.HasEffectiveProAccess(tier))
                return "Pro";
            return tier;
        }

        /// <summary>
        /// Returns true if the current tier is Basic or Pro.
        /// </summary>
        public static bool IsBasicOrHigher()
        {
            string tier = GetCurrentTier();
            return tier == "Basic" || tier == "Pro";
        }

        /// <summary>
        /// Returns true if the current tier is Pro.
        /// </summary>
        public static bool IsProOrHigher()
        {
            return GetCurrentTier() == "Pro";
        }

        /// <summary>
        /// Returns the maximum AI output resolution (width, height) for the current tier.
        /// </summary>
        public static (int width, int height) GetResolutionLimit()
        {
            string tier = GetCurrentTier();
            switch (tier)
            {
                case "Pro":
                    return (int.MaxValue, int.MaxValue);
                case "Basic":
                    return (3840, 2160);
                default: // Free (and any Unknown/Invalid)
                    return (1920, 1080);
            }
        }

        /// <summary>
        /// Returns the maximum batch/video processing size for the current tier.
        /// </summary>
        public static int GetMaxBatchSize()
        {
            string tier = GetCurrentTier();
            switch (tier)
            {
                case "Pro":
                    return int.MaxValue;
                case "Basic":
                    return 25;
                default: // Free
                    return 1;
            }
        }

        /// <summary>
        /// Shows the upgrade prompt dialog for a gated feature.
        /// </summary>
        /// <param name="featureName">Name of the feature being blocked.</param>
        /// <param name="requiredTier">"Basic" or "Pro".</param>
        /// <param name="owner">Optional owner window.</param>
        /// <returns>True if user chose to upgrade, false otherwise.</returns>
        public static bool ShowUpgradePrompt(string featureName, string requiredTier, Window owner = null)
        {
            string T(string key) => LocalizationManager.Instance.Translate(key);

            string localizedFeature = T(featureName);
            if (string.IsNullOrWhiteSpace(localizedFeature))
                localizedFeature = featureName;

            string localizedTier = T(requiredTier);
            if (string.IsNullOrWhiteSpace(localizedTier))
                localizedTier = requiredTier;

            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            mainWindow?.ApplyPopupBlur();

            var dialog = new UpgradePromptDialog(localizedFeature, localizedTier);
            if (owner != null)
                dialog.Owner = owner;
            else if (mainWindow != null)
                dialog.Owner = mainWindow;

            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                mainWindow?.ShowLicensePopupWithoutBlur();
                return true;
            }

            mainWindow?.RemovePopupBlur();
            return false;
        }

        /// <summary>
        /// Checks if the current tier can use a feature, shows upgrade prompt if not.
        /// </summary>
        /// <param name="featureName">Name of the feature being checked.</param>
        /// <param name="requiredTier">"Basic" or "Pro".</param>
        /// <param name="owner">Optional owner window.</param>
        /// <returns>True if the feature is allowed.</returns>
        public static bool GateFeature(string featureName, string requiredTier, Window owner = null)
        {
            bool hasAccess = requiredTier == "Basic"
                ? IsBasicOrHigher()
                : IsProOrHigher();

            if (!hasAccess)
            {
                ShowUpgradePrompt(featureName, requiredTier, owner);
                return false;
            }

            return true;
        }
    }
}
