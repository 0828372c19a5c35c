using System.Diagnostics;
using Microsoft.Win32;

namespace Selmelia.Utilities;

/// <summary>
/// Detects whether the system has a dedicated GPU (NVIDIA or AMD discrete) vs integrated-only.
/// Result is cached for the session.
/// </summary>
public static class GpuHelper
{
    private static readonly object _lock = new();
    private static bool? _hasDedicatedGpu;

    /// <summary>
    /// Registry path for display adapters (Win32 video class).
    /// </summary>
    private const string DisplayAdapterClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Returns true if a dedicated GPU is detected on this system.
    /// On detection failure, defaults to false (hidden/unchecked).
    /// </summary>
    public static bool HasDedicatedGpu()
    {
        if (_hasDedicatedGpu != null) return _hasDedicatedGpu.Value;

        lock (_lock)
        {
            if (_hasDedicatedGpu != null) return _hasDedicatedGpu.Value;

            _hasDedicatedGpu = DetectDedicatedGpu();
            return _hasDedicatedGpu.Value;
        }
    }

    /// <summary>
    /// Checks whether GPU acceleration should be enabled for this tool,
    /// combining user preference with hardware detection.
    /// </summary>
    public static bool ShouldUseGpu(bool userEnabledGpu)
    {
        if (!userEnabledGpu) return false;
        return HasDedicatedGpu();
    }

    /// <summary>
    /// Forces re-detection of GPU on next call to HasDedicatedGpu().
    /// </summary>
    public static void InvalidateCache()
    {
        lock (_lock) _hasDedicatedGpu = null;
    }

    private static bool DetectDedicatedGpu()
    {
        // 1. Try registry (fast — no process spawn, works on all Windows versions)
        try
        {
            var registryResult = DetectViaRegistry();
            if (registryResult != null) return registryResult.Value;
        }
        catch
        {
            // Registry failure is common enough to not log on every attempt
        }

        // 2. Try WMIC process (direct process start, no PowerShell)
        try
        {
            var wmiResult = DetectViaWmicProcess();
            if (wmiResult != null) return wmiResult.Value;
        }
        catch
        {
            // Process spawn failure is expected in restricted environments
        }

        // 3. Default to false — hide the GPU checkbox rather than risking lag
        return false;
    }

    /// <summary>
    /// Read display adapter registry keys to find GPU name and provider.
    /// Checks each adapter subkey for vendor/name strings.
    /// </summary>
    private static bool? DetectViaRegistry()
    {
        using var classKey = Registry.LocalMachine.OpenSubKey(DisplayAdapterClassKey);
        if (classKey is null) return null;

        var foundAnyAdapter = false;

        foreach (var subKeyName in classKey.GetSubKeyNames())
        {
            // Subkeys are numbered (0000, 0001, etc.)
            if (!int.TryParse(subKeyName, out _)) continue;

            using var adapterKey = classKey.OpenSubKey(subKeyName);
            if (adapterKey is null) continue;

            var driverDesc = adapterKey.GetValue("DriverDesc")?.ToString() ?? "";
            var providerName = adapterKey.GetValue("ProviderName")?.ToString() ?? "";
            var adapterString = adapterKey.GetValue("AdapterString")?.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(driverDesc) && string.IsNullOrWhiteSpace(providerName))
                continue;

            foundAnyAdapter = true;

            var result = ClassifyAdapter(driverDesc, providerName, adapterString, "Registry");
            if (result == true) return true;
        }

        // If we found adapter entries and none were dedicated, we've confirmed integrated-only
        if (foundAnyAdapter) return false;

        // Registry exists but no usable adapter data — inconclusive
        return null;
    }

    /// <summary>
    /// Use wmic.exe to query video controller names directly.
    /// </summary>
    private static bool? DetectViaWmicProcess()
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "wmic",
            Arguments = "path win32_VideoController get Name /format:list",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        });

        if (process is null) return null;

        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(5000);

        if (string.IsNullOrWhiteSpace(output)) return null;

        var foundAnyAdapter = false;

        foreach (var rawLine in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (!line.StartsWith("Name=", StringComparison.OrdinalIgnoreCase)) continue;

            var name = line.Substring(5).Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;

            foundAnyAdapter = true;

            var result = ClassifyAdapter(name, "", "", "WMIC");
            if (result == true) return true;
        }

        // WMIC ran fine, found adapters, but none were dedicated GPUs
        if (foundAnyAdapter) return false;

        // WMIC returned no video controllers at all — something is wrong, inconclusive
        return null;
    }

    /// <summary>
    /// Classifies whether a display adapter is a dedicated GPU.
    /// Returns true (dedicated), false (integrated-only), or null (undetermined).
    /// </summary>
    private static bool? ClassifyAdapter(string name, string vendor, string extra, string source)
    {
        var combined = $"{name} {vendor} {extra}".ToUpperInvariant();

        // NVIDIA: any adapter string containing NVIDIA/GeForce/Quadro/RTX/GTX is dedicated
        if (combined.Contains("NVIDIA") || combined.Contains("GEFORCE")
            || combined.Contains("QUADRO") || combined.Contains("RTX")
            || combined.Contains("GTX"))
        {
            return true;
        }

        // AMD: Radeon/AMD names — exclude known integrated-only patterns
        if (combined.Contains("RADEON") || combined.Contains("AMD"))
        {
            var isIntegrated = combined.Contains("VEGA") && combined.Contains("GRAPHICS")
                || combined.Contains("RADEON(TM) GRAPHICS")
                || combined.Contains("RADEON GRAPHICS")
                || combined.Contains("RADEON(TM) RX VEGA");

            if (!isIntegrated)
                return true;

            // Explicitly Vega integrated-only — skip this adapter, keep scanning
            return false;
        }

        // Intel Arc: dedicated Intel discrete GPUs
        if (combined.Contains("INTEL") && combined.Contains("ARC"))
        {
            return true;
        }

        // Can't determine from this adapter — continue scanning others
        return null;
    }
}
