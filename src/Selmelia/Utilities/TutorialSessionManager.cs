using System;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Manages tutorial session state independent of persisted settings.
    /// This ensures tutorial mode doesn't modify user preferences.
    /// </summary>
    public static class TutorialSessionManager
    {
        /// <summary>
        /// This state lives only for the current process, so a restart always begins with the
        /// tutorial off.
        /// </summary>
        private static bool _isTutorialActive = false;
        private static bool _proFeaturesEnabled = false;
        
        /// <summary>
        /// Event raised when tutorial state changes
        /// </summary>
        public static event Action TutorialStateChanged;
        
        /// <summary>
        /// Returns true if tutorial mode is currently active
        /// </summary>
        public static bool IsTutorialActive => _isTutorialActive;
        
        /// <summary>
        /// Returns true if Pro features are temporarily unlocked for tutorial
        /// </summary>
        public static bool AreProFeaturesTemporarilyEnabled => _isTutorialActive && _proFeaturesEnabled;
        
        /// <summary>
        /// Start tutorial mode - Pro features become temporarily available
        /// </summary>
        public static void StartTutorial()
        {
            _isTutorialActive = true;
            _proFeaturesEnabled = true;
            TutorialStateChanged?.Invoke();
        }
        
        /// <summary>
        /// End tutorial mode - Pro features return to normal availability
        /// </summary>
        public static void EndTutorial()
        {
            // The flags are cleared before saving. If the save throws, the tutorial has already
            // ended but no event is raised.
            _isTutorialActive = false;
            _proFeaturesEnabled = false;

            // Mark tutorial as completed in settings
            var settings = UserSettings.LoadSettings();
            // This is the only settings value the tutorial ever writes.
            settings.HasCompletedTutorial = true;
            UserSettings.SaveSettings(settings);

            TutorialStateChanged?.Invoke();
        }
        
        /// <summary>
        /// Called when user clicks "Upload Image" during tutorial.
        /// Disables Pro features after file is loaded.
        /// </summary>
        public static void OnFileLoaded()
        {
            // The Pro unlock is one-shot: the first loaded file removes it while the tutorial
            // stays active. The event fires only on an actual change.
            if (_proFeaturesEnabled)
            {
                _proFeaturesEnabled = false;
                TutorialStateChanged?.Invoke();
            }
        }
        
        /// <summary>
        /// Check if user has effective Pro access, considering tutorial override.
        /// </summary>
        /// <param name="actualTier">The user's actual subscription tier</param>
        /// <returns>True if user should have Pro feature access</returns>
        public static bool HasEffectiveProAccess(string actualTier)
        {
            // The comparison is ordinal and case-sensitive, so "pro" does not match. The tutorial
            // override needs both the active and the enabled flags.
            return actualTier == "Pro" || AreProFeaturesTemporarilyEnabled;
        }
    }
}
