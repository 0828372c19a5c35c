/*
 * Reads and writes the app's SettingsData as JSON in a product folder under local application
 * data, falling back to a legacy file in the working directory and migrating it to the new
 * location. Every object that LoadSettings returns passes through PrepareSettings, which repairs
 * the sidebar list and normalizes a few values first. Read and write errors are swallowed: a
 * failed load yields prepared defaults and a failed save is dropped silently.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Persistent settings management using efficient file-based storage
    /// </summary>
    public static class UserSettings
    {
        /// <summary>
        /// Relative path, so it resolves against the process's current working directory; it is
        /// only read as a legacy source, never written.
        /// </summary>
        private static readonly string settingsFile = "user.config";
        /// <summary>
        /// Sidebar IDs in the old fixed order; IsLegacySidebarLayout compares stored items against
        /// this to detect an unchanged pre-customization layout.
        /// </summary>
        private static readonly string[] LegacySidebarOrder = new[]
        {
            SidebarCategories.Home.Id,
            SidebarCategories.Settings.Id,
            SidebarCategories.License.Id
        };

        /// <summary>
        /// Tries settings.json first, then the legacy file; if neither exists or any step throws,
        /// it returns prepared defaults, so callers never receive null.
        /// </summary>
        public static SettingsData LoadSettings()
        {
            try
            {
                // Check new AppData location first
                string settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppConstants.ProductFolder);
                string settingsPath = Path.Combine(settingsDir, "settings.json");

                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    // Deserialize yields null for JSON text "null"; PrepareSettings then
                    // substitutes a fresh SettingsData.
                    var loaded = JsonSerializer.Deserialize<SettingsData>(json);
                    return PrepareSettings(loaded);
                }

                // Fall back to legacy location
                if (File.Exists(settingsFile))
                {
                    string json = File.ReadAllText(settingsFile);
                    var loaded = JsonSerializer.Deserialize<SettingsData>(json);

                    if (loaded != null)
                    {
                        // Prepared before saving, so the migrated file already holds the repaired
                        // sidebar and normalized values; the legacy file stays, but later loads
                        // find settings.json first.
                        loaded = PrepareSettings(loaded);
                        // Migrate to new location
                        SaveSettings(loaded);
                        return loaded;
                    }
                    return PrepareSettings(null);
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }

            return PrepareSettings(new SettingsData());
        }

        /// <summary>
        /// Repairs the sidebar in place: an empty list or the untouched legacy layout becomes the
        /// defaults; otherwise unknown IDs are dropped, missing configurable IDs are appended, and
        /// Order is renumbered.
        /// </summary>
        private static void EnsureSidebarItems(SettingsData settings)
        {
            if (settings.SidebarItems == null || settings.SidebarItems.Count == 0)
            {
                settings.SidebarItems = SidebarDefaults.Create();
                return;
            }

            if (IsLegacySidebarLayout(settings.SidebarItems))
            {
                settings.SidebarItems = SidebarDefaults.Create();
                return;
            }

            var known = new System.Collections.Generic.HashSet<string>();
            foreach (var cat in SidebarCategories.Configurable)
            {
                known.Add(cat.Id);
            }

            settings.SidebarItems.RemoveAll(it => !known.Contains(it.Id));

            var existingIds = new System.Collections.Generic.HashSet<string>();
            foreach (var it in settings.SidebarItems)
            {
                existingIds.Add(it.Id);
            }

            var defaults = SidebarDefaults.Create();
            // Missing items go after the highest stored Order: with stored orders 0, 4 and 2, the
            // first missing ID gets 5 and the next 6.
            int nextOrder = -1;
            foreach (var it in settings.SidebarItems)
            {
                if (it.Order > nextOrder) nextOrder = it.Order;
            }

            foreach (var id in known)
            {
                if (existingIds.Contains(id))
                {
                    continue;
                }

                // Takes the enabled state from the default entry when one exists for this ID,
                // otherwise the item starts enabled.
                var def = defaults.Find(d => d.Id == id);
                if (def == null)
                {
                    def = new SidebarItemConfig { Id = id, Enabled = true };
                }

                nextOrder++;
                settings.SidebarItems.Add(new SidebarItemConfig
                {
                    Id = id,
                    Enabled = def.Enabled,
                    Order = nextOrder
                });
            }

            // Sorting and then renumbering turns orders such as 0, 2, 5 into 0, 1, 2; List.Sort is
            // not stable, so items with equal Order may swap.
            settings.SidebarItems.Sort((a, b) => a.Order.CompareTo(b.Order));
            for (int i = 0; i < settings.SidebarItems.Count; i++)
            {
                settings.SidebarItems[i].Order = i;
            }
        }

        private static bool IsLegacySidebarLayout(System.Collections.Generic.List<SidebarItemConfig> items)
        {
            if (items == null)
            {
                return false;
            }

            // Exactly the three pre-customization entries, all enabled + the known order.
            var sorted = new System.Collections.Generic.List<SidebarItemConfig>(items);
            // Sorts a copy so the caller's list keeps its order; IDs are then compared
            // case-insensitively by position.
            sorted.Sort((a, b) => a.Order.CompareTo(b.Order));

            if (sorted.Count != LegacySidebarOrder.Length)
            {
                return false;
            }

            for (int i = 0; i < LegacySidebarOrder.Length; i++)
            {
                if (!string.Equals(sorted[i].Id, LegacySidebarOrder[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            foreach (var it in sorted)
            {
                if (!it.Enabled)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sidebar repair runs before value normalization; a null input is first replaced with
        /// defaults.
        /// </summary>
        private static SettingsData PrepareSettings(SettingsData? settings)
        {
            if (settings == null)
            {
                settings = new SettingsData();
            }

            EnsureSidebarItems(settings);
            ApplyRemovedOptionDefaults(settings);
            return settings;
        }

        private static void ApplyRemovedOptionDefaults(SettingsData? settings)
        {
            if (settings == null) return;

            // Any stored speed is discarded on every load, so values other than 1.0 never reach
            // callers.
            settings.AnimationSpeed = 1.0;
            settings.LastShownUpdateVersion = settings.LastShownUpdateVersion ?? string.Empty;

            // The check is case-sensitive: an unknown or differently cased tier such as "quality"
            // becomes "Standard", not the property default "Quality".
            if (!new[] { "Fast", "Standard", "Quality" }.Contains(settings.RemBgModel))
            {
                settings.RemBgModel = "Standard";
            }
        }

        /// <summary>
        /// Creates the folder when absent and overwrites settings.json with the whole object;
        /// because errors are swallowed, callers cannot tell whether the write succeeded.
        /// </summary>
        public static void SaveSettings(SettingsData settings)
        {
            try
            {
                string settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppConstants.ProductFolder);
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                string settingsPath = Path.Combine(settingsDir, "settings.json");
                string json = JsonSerializer.Serialize(settings);
                File.WriteAllText(settingsPath, json);
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }
    }
}
