using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Generates unique machine identifiers for license binding verification
    /// </summary>
    public static class MachineIdentifier
    {
        #region Constants

        // Product identifiers for key validation - must be unique per product
        private const string PRODUCT_NAME = "QuickRemove";

        #endregion

        private static readonly object _cacheLock = new object();
        private static string? _cachedMachineId = null;
        private static bool? _wmiAvailable = null; // null = not checked yet

        /// <summary>
        /// Gets a stable machine identifier.
        /// Attempts WMI/hardware-based detection; falls back to env-var-based detection on platforms
        /// without WMI (e.g. Wine).
        /// Thread-safe: multiple concurrent callers will block until the first caller finishes initializing
        /// and persisting the machine ID, preventing concurrent writes to the shared persistent ID file.
        /// </summary>
        public static string GetMachineId()
        {
            string? cachedSnapshot = _cachedMachineId;
            if (!string.IsNullOrEmpty(cachedSnapshot))
                return cachedSnapshot;

            lock (_cacheLock)
            {
                // Re-check inside lock — another thread may have initialized while we waited
                if (!string.IsNullOrEmpty(_cachedMachineId))
                    return _cachedMachineId!;

                try
                {
                    // Step 1: Try to load existing persistent ID (doesn't require hardware access)
                    string? persistedId = LoadPersistentId();
                    if (!string.IsNullOrEmpty(persistedId))
                    {
                        _cachedMachineId = persistedId;

                        // Probe hardware ID availability in the background
                        // to avoid blocking existing license verification.
                        System.Threading.Tasks.Task.Run(() => VerifyAndUpdatePersistedId(persistedId));

                        return persistedId;
                    }

                    // Step 2: No persisted ID — try to get a hardware-based ID (may return null if WMI unavailable)
                    string? hardwareId = GetHardwareBasedId();
                    if (!string.IsNullOrEmpty(hardwareId))
                    {
                        _cachedMachineId = hardwareId!;
                        SavePersistentId(hardwareId!);
                        return hardwareId!;
                    }

                    // Step 3: WMI unavailable and no persisted ID — fallback to environment-based ID
                    string fallbackId = GenerateFallbackId();
                    _cachedMachineId = fallbackId;
                    SavePersistentId(fallbackId);
                    return fallbackId;
                }
                catch (Exception)
                {
                    return _cachedMachineId = GenerateFallbackId();
                }
            }
        }

        /// <summary>
        /// Probes the hardware-based machine ID in the background.
        /// The persisted ID is kept as it is to avoid breaking licenses.
        /// </summary>
        private static void VerifyAndUpdatePersistedId(string persistedId)
        {
            try
            {
                GetHardwareBasedId();
            }
            catch (Exception)
            {
                // Silently fail - don't break license verification if this fails
            }
        }

        /// <summary>
        /// Gets all possible machine IDs for this machine, for multi-ID verification.
        /// Returns both hardware-based and fallback IDs when available.
        /// </summary>
        public static string[] GetAllMachineIds()
        {
            var ids = new System.Collections.Generic.List<string>();

            try
            {
                // Try hardware-based ID first
                string? hardwareId = GetHardwareBasedId();
                if (!string.IsNullOrEmpty(hardwareId))
                    ids.Add(hardwareId);

                // Try persisted ID
                string? persistedId = LoadPersistentId();
                if (!string.IsNullOrEmpty(persistedId) && !ids.Contains(persistedId))
                    ids.Add(persistedId);

                // Generate legacy ID for backward compatibility
                string? legacyId = GenerateLegacyId();
                if (!string.IsNullOrEmpty(legacyId) && !ids.Contains(legacyId))
                    ids.Add(legacyId);

                // Generate fallback ID
                string fallbackId = GenerateFallbackId();
                if (!string.IsNullOrEmpty(fallbackId) && !ids.Contains(fallbackId))
                    ids.Add(fallbackId);
            }
            catch (Exception)
            {
                // Ignore errors
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Gets the legacy environment-based machine ID used in previous versions.
        /// Used for multi-ID verification during activation.
        /// </summary>
        public static string? GetLegacyMachineId()
        {
            return GenerateLegacyId();
        }

        /// <summary>
        /// Attempts to get a stable hardware-based machine identifier from WMI.
        /// This ensures the same ID across reinstalls as long as hardware hasn't changed.
        /// Returns null if WMI is unavailable (e.g. Wine).
        /// IMPORTANT: Use multiple hardware identifiers for uniqueness - BIOS serial alone is not enough.
        /// Identifiers used: BIOS serial + Motherboard serial + CPU ID + Machine name
        /// </summary>
        private static string? GetHardwareBasedId()
        {
            try
            {
                // Skip WMI attempts entirely if we know it's not available on this platform
                if (_wmiAvailable == false)
                    return null;

                var identifiers = new StringBuilder();
                bool wmiWorked = true;

                // Get BIOS serial number
                try
                {
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                    {
                        foreach (var obj in searcher.Get())
                        {
                            string? serialNumber = obj["SerialNumber"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(serialNumber) &&
                                serialNumber != "To Be Filled By O.E.M." &&
                                serialNumber != "Default string" &&
                                serialNumber != "None")
                            {
                                identifiers.Append("BIOS:" + serialNumber + "|");
                                break;
                            }
                        }
                    }
                }
                catch (PlatformNotSupportedException)
                {
                    _wmiAvailable = false;
                    return null;
                }
                catch (Exception)
                {
                    // Continue with other identifiers even if BIOS fails
                }

                // Get Motherboard serial number
                if (wmiWorked)
                {
                    try
                    {
                        using (var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                        {
                            foreach (var obj in searcher.Get())
                            {
                                string? serialNumber = obj["SerialNumber"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(serialNumber) &&
                                    serialNumber != "To Be Filled By O.E.M." &&
                                    serialNumber != "Default string" &&
                                    serialNumber != "None")
                                {
                                    identifiers.Append("MB:" + serialNumber + "|");
                                    break;
                                }
                            }
                        }
                    }
                    catch (PlatformNotSupportedException)
                    {
                        _wmiAvailable = false;
                        return null;
                    }
                    catch (Exception)
                    {
                        // Continue with other identifiers even if motherboard fails
                    }
                }

                // Get CPU unique ID
                if (wmiWorked)
                {
                    try
                    {
                        using (var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                        {
                            foreach (var obj in searcher.Get())
                            {
                                string? processorId = obj["ProcessorId"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(processorId))
                                {
                                    identifiers.Append("CPU:" + processorId + "|");
                                    break;
                                }
                            }
                        }
                    }
                    catch (PlatformNotSupportedException)
                    {
                        _wmiAvailable = false;
                        return null;
                    }
                    catch (Exception)
                    {
                        // Continue with other identifiers even if CPU fails
                    }
                }

                // If we got any hardware identifiers, combine them with machine name for uniqueness
                // This ensures: same hardware = same ID (survives reinstalls), different hardware = different ID
                if (identifiers.Length > 0)
                {
                    _wmiAvailable = true;
                    identifiers.Append("NAME:" + Environment.MachineName);
                    return ComputeHash(identifiers.ToString());
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Generates legacy environment-based machine ID (v1 compatible)
        /// </summary>
        private static string? GenerateLegacyId()
        {
            try
            {
                string identifier = string.Empty;
                identifier += Environment.MachineName + "|";
                identifier += Environment.OSVersion.Platform.ToString() + "|";
                identifier += Environment.OSVersion.Version?.ToString() + "|";
                identifier += Environment.ProcessorCount.ToString() + "|";
                identifier += Environment.UserName + "|";

                // Try to add drive information
                string? systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
                if (!string.IsNullOrEmpty(systemRoot))
                {
                    try
                    {
                        DriveInfo driveInfo = new DriveInfo(systemRoot);
                        identifier += driveInfo.TotalSize.ToString() + "|";
                    }
                    catch
                    {
                        // Continue without drive info if it fails
                    }
                }

                identifier += Environment.SystemDirectory;

                return ComputeHash(identifier);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Generates a fallback ID based on basic environment factors
        /// </summary>
        private static string GenerateFallbackId()
        {
            string input = Environment.MachineName + ":" + Environment.UserName + ":" + Environment.OSVersion.ToString() + ":" + Environment.ProcessorCount.ToString();
            return ComputeHash(input);
        }

        /// <summary>
        /// Saves machine ID persistently for future use with secure versioned format and HMAC signature
        /// Format v2: PRODUCT_V2_machineId_signature_MACHINE
        /// signature = HMAC-SHA256(machineId, secretKey)
        /// </summary>
        private static void SavePersistentId(string machineId)
        {
            try
            {
                string? directory = Path.GetDirectoryName(_persistentIdPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                // Derive secret key for HMAC
                byte[] secretKey = DeriveSecretKey();
                string signature = ComputeHmacSignature(machineId, secretKey);

                // Format v2: PRODUCT_V2_machineId_signature_MACHINE (NO product-specific suffix on machine ID)
                string productPrefix = PRODUCT_NAME.ToUpper().Replace(" ", "").Substring(0, Math.Min(4, PRODUCT_NAME.Length));
                string dataToEncode = $"{productPrefix}_V2_{machineId}_{signature}_MACHINE";

                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataToEncode));
                File.WriteAllText(_persistentIdPath, encoded);
            }
            catch (Exception)
            {
                // Silently fail - this will cause a new ID to be generated next time
                // This is acceptable as a secondary measure
            }
        }

        /// <summary>
        /// Loads persistent machine ID if available
        /// Verifies HMAC signature to prevent tampering with persisted machine ID
        /// Supports both v2 (HMAC-signed) and v1 (legacy format, will be upgraded)
        /// </summary>
        private static string? LoadPersistentId()
        {
            try
            {
                if (!File.Exists(_persistentIdPath))
                {
                    return null;
                }

                string encoded = File.ReadAllText(_persistentIdPath);
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));

                // Check for v2 format: PRODUCT_V2_machineId_signature_MACHINE
                // Support both current and legacy product-prefixed v2 formats
                string productPrefixV2 = PRODUCT_NAME.ToUpper().Replace(" ", "").Substring(0, Math.Min(4, PRODUCT_NAME.Length)) + "_V2_";
                if (decoded.StartsWith(productPrefixV2) || decoded.StartsWith("CVFY_V2_"))
                {
                    if (decoded.EndsWith("_MACHINE"))
                    {
                        // Remove prefix and suffix: PRODUCT_V2_machineId_signature_MACHINE -> machineId_signature
                        int prefixLength = decoded.StartsWith(productPrefixV2) ? productPrefixV2.Length : 8; // "CVFY_V2_" = 8
                        string inner = decoded.Substring(prefixLength, decoded.Length - prefixLength - 8); // Remove prefix and "_MACHINE"
                        int lastUnderscore = inner.LastIndexOf('_');
                        if (lastUnderscore > 0)
                        {
                            string machineId = inner.Substring(0, lastUnderscore);
                            string signature = inner.Substring(lastUnderscore + 1);

                            // Verify HMAC signature
                            byte[] secretKey = DeriveSecretKey();
                            string expectedSignature = ComputeHmacSignature(machineId, secretKey);
                            if (signature == expectedSignature)
                            {
                                return machineId;
                            }
                            // Signature mismatch - file may have been tampered with
                            return null;
                        }
                    }
                    // Malformed v2 format - return null to generate new ID
                    return null;
                }

                // Check for v1 format: CVFY_machineId_MACHINE (non-signed, will be upgraded on next Load)
                if (decoded.StartsWith("CVFY_") && decoded.EndsWith("_MACHINE"))
                {
                    // Extract: "CVFY_" + machineId + "_MACHINE" -> machineId
                    string machineId = decoded.Substring(5, decoded.Length - 13); // Remove "CVFY_" prefix and "_MACHINE" suffix

                    // Save in v2 format for future loads (automatic upgrade)
                    SavePersistentId(machineId);

                    return machineId;
                }
            }
            catch (Exception)
            {
                // If loading fails (corrupted file, etc.), fallback to other methods
            }
            return null;
        }

        /// <summary>
        /// Computes SHA256 hash of input string
        /// </summary>
        private static string ComputeHash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                var builder = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    builder.Append(hash[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Derives secret key from PRODUCT_NAME and assembly name for HMAC
        /// </summary>
        private static byte[] DeriveSecretKey()
        {
            string? assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            string keyMaterial = $"{PRODUCT_NAME}_MachineId_HMAC_v2.0_HMAC_KEY_PLACEHOLDER_{assemblyName}_SecureBinding_2026";
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(keyMaterial));
            }
        }

        /// <summary>
        /// Computes HMAC-SHA256 signature for machine ID
        /// </summary>
        private static string ComputeHmacSignature(string machineId, byte[] secretKey)
        {
            using (var hmac = new HMACSHA256(secretKey))
            {
                byte[] signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(machineId));
                var builder = new StringBuilder();
                for (int i = 0; i < signature.Length; i++)
                {
                    builder.Append(signature[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        // Path for storing persistent machine ID
        private static readonly string _persistentIdPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PRODUCT_NAME.Replace(" ", ""), "machine.id");
    }
}
