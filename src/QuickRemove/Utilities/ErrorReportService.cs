/*
 * Sends opt-in, rate-limited error reports by email and turns raw error text into short messages
 * for the user. Both SendErrorReport overloads load the user settings, stop if reporting is
 * switched off, then apply one 60-second cooldown that they share. If both checks pass, they build
 * a subject and a plain-text body and start the email send on a background task that nobody waits
 * on. Exceptions from these steps and from the send are caught and discarded, so the caller goes
 * on as if nothing happened. GetFriendlyErrorMessage is independent of the sending path and maps
 * error text to messages by substring checks.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    public static class ErrorReportService
    {
        /// <summary>
        /// Time the last report was started by either overload. It starts at MinValue so that the
        /// first report always clears the cooldown.
        /// </summary>
        private static DateTime _lastReportSentUtc = DateTime.MinValue;
        private static readonly TimeSpan ReportCooldown = TimeSpan.FromSeconds(60);

        /// <summary>
        /// A null exception returns before the settings are loaded, so it uses no cooldown time.
        /// </summary>
        public static void SendErrorReport(string operationContext, Exception ex)
        {
            if (ex == null)
                return;

            try
            {
                var settings = UserSettings.LoadSettings();
                if (!settings.SendErrorReports)
                    return;

                // For example, a report 45 seconds after the last one is dropped, and one 60
                // seconds after it goes through.
                if (DateTime.UtcNow - _lastReportSentUtc < ReportCooldown)
                    return;

                // The timestamp is set before the send starts, so a send that later fails still
                // uses up the 60-second window.
                _lastReportSentUtc = DateTime.UtcNow;

                var subject = "Error Report: " + TruncateForSubject(operationContext);
                var body = BuildReportBody(operationContext, ex, settings);

                // The task is discarded and never observed, so its own try/catch is the only thing
                // that handles a failed send.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await EmailSender.SendEmailAsync(null, subject, body);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This overload follows the same settings check, cooldown and background send as the
        /// exception overload. It reports only a message string.
        /// </summary>
        public static void SendErrorReport(string operationContext, string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
                return;

            // Both spellings are matched without regard to case, so a user-cancelled operation
            // never produces a report.
            if (errorMessage.Contains("cancelled", StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("canceled", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                var settings = UserSettings.LoadSettings();
                if (!settings.SendErrorReports)
                    return;

                if (DateTime.UtcNow - _lastReportSentUtc < ReportCooldown)
                    return;

                _lastReportSentUtc = DateTime.UtcNow;

                var subject = "Error Report: " + TruncateForSubject(operationContext);
                var body = BuildReportBody(operationContext, errorMessage, settings);

                _ = Task.Run(async () =>
                {
                    try
                    {
                        await EmailSender.SendEmailAsync(null, subject, body);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. For example, "Out of memory
        /// while reading file: file not found" returns the memory message, because that check comes
        /// before the file check. Empty or unmatched text gets the generic message.
        /// </summary>
        public static string GetFriendlyErrorMessage(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
                return "Error: Processing failed";

            var lower = errorMessage.ToLowerInvariant();

            if (lower.Contains("cancelled") || lower.Contains("canceled"))
                return "Cancelled";

            if (lower.Contains("model not found") ||
                lower.Contains("model file not found") ||
                lower.Contains("birefnet model not found"))
                return "Error: AI model missing";

            if (lower.Contains("not enough memory") ||
                lower.Contains("8007000e") ||
                lower.Contains("out of memory"))
                return "Error: Not enough memory";

            if (lower.Contains("directml") || lower.Contains("dxgi") ||
                lower.Contains("d3d") || lower.Contains("device removed") ||
                lower.Contains("device lost") || lower.Contains("execution provider"))
                return "Error: GPU failed, try disabling GPU";

            if (lower.Contains("input file not found") ||
                lower.Contains("file not found") ||
                lower.Contains("could not find file"))
                return "Error: File not found";

            // Because && binds tighter than ||, this matches text that has both "access" and
            // "denied", or text that has "unauthorized".
            if (lower.Contains("access") && lower.Contains("denied") ||
                lower.Contains("unauthorized"))
                return "Error: File access denied";

            if (lower.Contains("disk") && lower.Contains("space"))
                return "Error: Disk space issue";

            return "Error: Processing failed";
        }

        /// <summary>
        /// The header holds version, time, OS and two settings flags, followed by the exception
        /// type, message and stack trace.
        /// </summary>
        private static string BuildReportBody(string context, Exception ex, SettingsData settings)
        {
            var builder = new StringBuilder();

            builder.AppendLine("=== Automated Error Report ===");
            builder.AppendLine("Product: QuickRemove");
            builder.AppendLine($"Version: {GetAppVersion()}");
            builder.AppendLine($"Timestamp (UTC): {DateTime.UtcNow:O}");
            builder.AppendLine($"OS: {Environment.OSVersion}");
            builder.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
            builder.AppendLine($"GPU Acceleration Enabled: {settings.EnableGPUAcceleration}");
            builder.AppendLine($"Comfort Mode: {settings.ComfortMode}");
            builder.AppendLine($"Operation: {context}");
            builder.AppendLine();
            builder.AppendLine("--- Exception ---");
            builder.AppendLine($"Type: {ex.GetType().FullName}");
            builder.AppendLine($"Message: {ex.Message}");
            builder.AppendLine();
            builder.AppendLine("--- Stack Trace ---");
            builder.AppendLine(ex.StackTrace ?? "(no stack trace)");

            // Only the first inner exception is written. Deeper nested exceptions are left out.
            if (ex.InnerException != null)
            {
                builder.AppendLine();
                builder.AppendLine("--- Inner Exception ---");
                builder.AppendLine($"Type: {ex.InnerException.GetType().FullName}");
                builder.AppendLine($"Message: {ex.InnerException.Message}");
                builder.AppendLine(ex.InnerException.StackTrace ?? "(no stack trace)");
            }

            builder.AppendLine("==============================");
            return builder.ToString();
        }

        /// <summary>
        /// Uses the same header as the exception overload, with the raw message in place of the
        /// exception details.
        /// </summary>
        private static string BuildReportBody(string context, string errorMessage, SettingsData settings)
        {
            var builder = new StringBuilder();

            builder.AppendLine("=== Automated Error Report ===");
            builder.AppendLine("Product: QuickRemove");
            builder.AppendLine($"Version: {GetAppVersion()}");
            builder.AppendLine($"Timestamp (UTC): {DateTime.UtcNow:O}");
            builder.AppendLine($"OS: {Environment.OSVersion}");
            builder.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
            builder.AppendLine($"GPU Acceleration Enabled: {settings.EnableGPUAcceleration}");
            builder.AppendLine($"Comfort Mode: {settings.ComfortMode}");
            builder.AppendLine($"Operation: {context}");
            builder.AppendLine();
            builder.AppendLine("--- Error Message ---");
            builder.AppendLine(errorMessage);
            builder.AppendLine("==============================");

            return builder.ToString();
        }

        /// <summary>
        /// Empty or whitespace context becomes "Unknown". A 100-character context keeps its first
        /// 80 characters and gains "...", giving 83 characters.
        /// </summary>
        private static string TruncateForSubject(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "Unknown";
            if (text.Length <= 80)
                return text;
            return text.Substring(0, 80) + "...";
        }

        /// <summary>
        /// Prefers the file version attribute, then the assembly name version, then "Unknown". Any
        /// reflection failure also returns "Unknown", so building the report body never fails here.
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var info = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false)
                    .OfType<System.Reflection.AssemblyFileVersionAttribute>()
                    .FirstOrDefault()?.Version;
                return info ?? asm.GetName().Version?.ToString() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
