using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Manages QuickRemove modules and their properties
    /// </summary>
    public static class ModuleManager
    {
        /// <summary>
        /// Available processing modules
        /// </summary>
        public enum ModuleType
        {
            Rembg,         // Background removal
            FFmpeg         // Media processing (video/gif)
        }

        /// <summary>
        /// Module categories for organizing workflow
        /// </summary>
        public enum ModuleCategory
        {
            BackgroundRemoval,
            MediaProcessing
        }

        public static ModuleCategory GetModuleCategory(ModuleType module)
        {
            return module switch
            {
                ModuleType.Rembg => ModuleCategory.BackgroundRemoval,
                ModuleType.FFmpeg => ModuleCategory.MediaProcessing,
                _ => ModuleCategory.BackgroundRemoval
            };
        }

        public static string GetCategoryName(ModuleCategory category)
        {
            return category switch
            {
                ModuleCategory.BackgroundRemoval => "Background Removal",
                ModuleCategory.MediaProcessing => "Media Processing",
                _ => "Other"
            };
        }

        public static IEnumerable<ModuleType> GetModulesInCategory(ModuleCategory category)
        {
            return Enum.GetValues<ModuleType>().Where(m => GetModuleCategory(m) == category);
        }

        public static string GetModuleDescription(ModuleType module)
        {
            return module switch
            {
                ModuleType.Rembg => "AI-powered background removal engine using deep learning models",
                ModuleType.FFmpeg => "Video and animated GIF frame extraction and stitching engine",
                _ => "Module description not set."
            };
        }

        /// <summary>
        /// Get the display name for a module
        /// </summary>
        public static string GetModuleName(ModuleType module)
        {
            return module switch
            {
                ModuleType.Rembg => "rembg",
                ModuleType.FFmpeg => "FFmpeg",
                _ => module.ToString()
            };
        }

        /// <summary>
        /// Get the folder name where the module is installed
        /// </summary>
        public static string GetModuleFolderName(ModuleType module)
        {
            return module switch
            {
                ModuleType.Rembg => "rembg",
                ModuleType.FFmpeg => "ffmpeg",
                _ => module.ToString().ToLowerInvariant()
            };
        }

        /// <summary>
        /// Get the executable name for the module
        /// </summary>
        public static string? GetModuleExecutable(ModuleType module)
        {
            return module switch
            {
                ModuleType.Rembg => "rembg.exe",
                ModuleType.FFmpeg => "ffmpeg.exe",
                _ => null
            };
        }

        /// <summary>
        /// Returns the executable path relative to the module's install directory.
        /// </summary>
        public static string? GetModuleExecutableRelativePath(ModuleType module)
        {
            return module switch
            {
                ModuleType.Rembg => "rembg.exe",
                ModuleType.FFmpeg => "ffmpeg.exe",
                _ => null
            };
        }

        /// <summary>
        /// Check if a module is installed by checking if its executable exists
        /// </summary>
        public static bool IsModuleInstalled(ModuleType module)
        {
            var executablePath = GetModuleExecutablePath(module);
            return !string.IsNullOrEmpty(executablePath) && File.Exists(executablePath);
        }

        /// <summary>
        /// Get the full path to the module executable
        /// </summary>
        public static string? GetModuleExecutablePath(ModuleType module)
        {
            var modulePath = GetModuleInstallPath(module);
            var executable = GetModuleExecutable(module);

            if (string.IsNullOrEmpty(modulePath) || string.IsNullOrEmpty(executable))
                return null;

            return Path.Combine(modulePath, executable);
        }

        /// <summary>
        /// Get the installation folder path for the module
        /// Checks multiple locations in priority order:
        /// 1. Application bundled resources (for zero-downloads)
        /// 2. Application/modules/ (legacy/local installation)
        /// 3. User profile (real/downloaded installation)
        /// </summary>
        public static string GetModuleInstallPath(ModuleType module)
        {
            var appPath = AppDomain.CurrentDomain.BaseDirectory;
            var folderName = GetModuleFolderName(module);
            var executable = GetModuleExecutable(module);

            // 1. Check for zero-downloads resources folder
            if (module == ModuleType.FFmpeg)
            {
                var resourcesPath = Path.Combine(appPath, "resources", "ffmpeg");
                if (File.Exists(Path.Combine(resourcesPath, "ffmpeg.exe")))
                {
                    return resourcesPath;
                }
            }

            // 2. Check for application's modules folder
            var appModuleFolder = Path.Combine(appPath, "modules", folderName);
            if (Directory.Exists(appModuleFolder))
            {
                if (File.Exists(Path.Combine(appModuleFolder, executable ?? "")))
                {
                    return appModuleFolder;
                }
            }

            // 3. Check the user profile folder (for real downloaded modules)
            var userModuleFolder = Path.Combine(GetModulesBaseDirectory(), folderName);
            if (Directory.Exists(userModuleFolder))
            {
                if (File.Exists(Path.Combine(userModuleFolder, executable ?? "")))
                {
                    return userModuleFolder;
                }
            }

            return appModuleFolder;
        }

        /// <summary>
        /// Get the approximate size of a module installation in bytes
        /// </summary>
        public static long GetModuleSize(ModuleType module)
        {
            return module switch
            {
                ModuleType.Rembg => 50000000,  // ~50 MB estimate
                ModuleType.FFmpeg => 90000000,   // ~90 MB estimate
                _ => 0
            };
        }

        /// <summary>
        /// Get the actual size of an installed module by scanning the folder
        /// Returns 0 if module is not installed
        /// </summary>
        public static long GetModuleActualSize(ModuleType module)
        {
            var modulePath = GetModuleInstallPath(module);

            if (string.IsNullOrEmpty(modulePath) || !Directory.Exists(modulePath))
                return 0;

            try
            {
                return GetDirectorySize(new DirectoryInfo(modulePath));
            }
            catch
            {
                return 0;
            }
        }

        private static long GetDirectorySize(DirectoryInfo dir)
        {
            long size = 0;
            try
            {
                foreach (FileInfo file in dir.GetFiles())
                {
                    size += file.Length;
                }
                foreach (DirectoryInfo subDir in dir.GetDirectories())
                {
                    size += GetDirectorySize(subDir);
                }
            }
            catch
            {
                // Ignore access denied or other errors
            }
            return size;
        }

        /// <summary>
        /// Get the base directory for all QuickRemove modules
        /// </summary>
        public static string GetModulesBaseDirectory()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "QuickRemove", "Modules");
        }

        /// <summary>
        /// Get the default module path under the modules base directory
        /// </summary>
        public static string GetDefaultModulePath(ModuleType module)
        {
            var folderName = GetModuleFolderName(module);
            return Path.Combine(GetModulesBaseDirectory(), folderName);
        }

        /// <summary>
        /// Get the models directory path
        /// </summary>
        public static string GetModelsDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".u2net"
            );
        }

        /// <summary>
        /// Check if a model file is downloaded
        /// </summary>
        public static bool IsModelDownloaded(string modelName)
        {
            var modelsDir = GetModelsDirectory();
            var modelFile = Path.Combine(modelsDir, modelName + ".onnx");
            return File.Exists(modelFile);
        }

        /// <summary>
        /// Get the approximate size of a model in bytes
        /// </summary>
        public static long GetModelSize(string modelName)
        {
            return modelName.ToLowerInvariant() switch
            {
                "u2net" => 176000000,              // ~176 MB
                "u2net_human_seg" => 176000000,    // ~176 MB
                "isnet-general-use" => 180000000,  // ~180 MB
                "isnet-anime" => 180000000,        // ~180 MB
                "silueta" => 43000000,             // ~43 MB
                _ => 176000000                     // Default estimate
            };
        }
    }
}
