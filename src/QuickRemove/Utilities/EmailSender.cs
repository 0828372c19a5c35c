/*
 * Sends a user's feedback message over SMTP and returns a success flag with translated error text
 * rather than throwing. SendEmailAsync checks the fields, the sender format, the network,
 * IsRateLimited and IsContentSuspicious. It then makes up to three attempts; each probes the
 * server over TCP, hooks a certificate callback into ServicePointManager, builds the message and
 * sends it. The rate and duplicate checks read static state that only RecordSuccessfulSend writes,
 * under one lock, so the limits are shared by all callers in the process. The callback accepts
 * certificates with no policy errors, or whose only error is a name mismatch that the allow list
 * covers.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    public class EmailSender
    {
        // SMTP configuration - built-in defaults (overridable via environment variables)
        private static readonly string smtpHost;
        private static readonly int smtpPort;
        private static readonly string smtpUsername;
        private static readonly string smtpPassword;
        private static readonly bool enableSsl;
        /// <summary>
        /// Host patterns tried by CertificateMatchesAllowList; if any entry matches a name on the
        /// certificate, a certificate whose only error is a name mismatch is accepted.
        /// </summary>
        private static readonly string[] smtpCertificateAllowList;
        /// <summary>
        /// Set to false in the static constructor, so a name mismatch with no allow-list match is
        /// rejected.
        /// </summary>
        private static readonly bool allowCertificateMismatchFallback;

        /// <summary>
        /// Guards the send timestamp, hourly window, counter and last fingerprint, which concurrent
        /// SendEmailAsync calls read and write.
        /// </summary>
        private static readonly object _rateLimitLock = new object();
        /// <summary>
        /// DateTime.MinValue means nothing has been sent yet, which skips the 45-second wait check.
        /// </summary>
        private static DateTime lastEmailSentUtc = DateTime.MinValue;
        /// <summary>
        /// Start of the current one-hour counting window; IsRateLimited or RecordSuccessfulSend
        /// resets it, whichever first sees it expired.
        /// </summary>
        private static DateTime hourWindowStartUtc = DateTime.MinValue;
        /// <summary>
        /// Counts successful sends in the current window only; failed attempts never increase it.
        /// </summary>
        private static int emailsSentThisHour = 0;
        /// <summary>
        /// Base64 SHA-256 of the last successfully sent subject and body; it stays empty until the
        /// first send, so the duplicate check is skipped until then.
        /// </summary>
        private static string lastMessageFingerprint = string.Empty;
        /// <summary>
        /// Created once and reused so that Delegate.Remove can find this same instance in the
        /// multicast chain.
        /// </summary>
        private static RemoteCertificateValidationCallback smtpCertificateValidationCallback;

        /// <summary>
        /// Formats only when arguments are given, so a translation with literal braces and no
        /// arguments is returned as is instead of going through string.Format.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            var s = LocalizationManager.Instance.Translate(key);
            return (args != null && args.Length > 0) ? string.Format(s, args) : s;
        }

        /// <summary>
        /// Each setting comes from its environment variable and falls back to a built-in default
        /// when that variable is unset. SMTP_PORT and SMTP_SSL also fall back to 587 and true when
        /// their text does not parse.
        /// </summary>
        static EmailSender()
        {
            // Allow environment variable overrides for CI/CD or deployment scenarios
            smtpHost = Environment.GetEnvironmentVariable("SMTP_HOST") ?? "mail.feedback-relay.example";
            smtpPort = int.TryParse(Environment.GetEnvironmentVariable("SMTP_PORT"), out var port) ? port : 587;
            smtpUsername = Environment.GetEnvironmentVariable("SMTP_USERNAME") ?? "feedback@feedback-relay.example";
            smtpPassword = Environment.GetEnvironmentVariable("SMTP_PASSWORD") ?? "<SMTP_PASSWORD>";
            enableSsl = bool.TryParse(Environment.GetEnvironmentVariable("SMTP_SSL"), out var ssl) ? ssl : true;
            smtpCertificateAllowList = AppConstants.CERTIFICATE_ALLOWLIST;
            allowCertificateMismatchFallback = false;
        }

        public static async Task<(bool Success, string Message)> SendEmailAsync(string senderEmail, string subject, string messageBody, List<string>? attachmentPaths = null)
        {
            // Whitespace-only text counts as empty; passing this check also guarantees non-null
            // strings for IsContentSuspicious, which reads their Length.
            if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(messageBody))
            {
                return (false, T("Please fill out all fields."));
            }

            // Note: Reply-To is optional. If not provided, it will be logged as anonymous in the email body.
            // Validate sender email format only if provided
            if (!string.IsNullOrWhiteSpace(senderEmail) && !MailAddress.TryCreate(senderEmail, out _))
            {
                return (false, T("Please enter a valid email address."));
            }

            // Only checks that some network interface is up; whether the server can be reached is
            // tested on each attempt.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return (false, T("No internet connection detected. Please connect and try again."));
            }

            // Runs before the content checks, so a resend that comes too soon is reported as a
            // wait even if its content would also be rejected.
            if (IsRateLimited(out var limitReason))
            {
                return (false, limitReason);
            }

            if (IsContentSuspicious(subject, messageBody, out var spamReason))
            {
                return (false, spamReason);
            }
            // Three attempts with a one-second pause between them; the caller receives the text of
            // the last failure.
            int maxRetries = 3;
            string lastError = string.Empty;

            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    // A 5-second TCP probe avoids waiting out the 20-second send timeout when the
                    // server is unreachable; on the final attempt a failed probe returns at once.
                    if (!await CanReachSmtpEndpointAsync().ConfigureAwait(false))
                    {
                        lastError = T("Email server is not responding.");
                        if (attempt < maxRetries - 1)
                        {
                            await Task.Delay(1000);
                            // The continue still runs the finally block, which removes a callback
                            // not yet installed; Delegate.Remove returns the chain unchanged in
                            // that case.
                            continue;
                        }
                        return (false, lastError);
                    }

                    // Installed just before the client is created and removed in finally after
                    // every attempt, so the handler is hooked only around this send.
                    InstallSmtpCertificateValidation();
                    using (var client = new SmtpClient(smtpHost, smtpPort))
                    {
                        client.EnableSsl = enableSsl;
                        client.Credentials = new NetworkCredential(smtpUsername, smtpPassword);
                        client.Timeout = 20000; // 20 seconds timeout

                        using (var mailMessage = new MailMessage())
                        {
                            // From is always the configured account; the user's address goes only
                            // into Reply-To and the body text.
                            mailMessage.From = new MailAddress(smtpUsername, "QuickRemove Feedback");
                            mailMessage.To.Add(new MailAddress("support@feedback-relay.example"));
                            
                            // Include product information and version
                            var productInfo = BuildProductInfoHeader();
                            
                            // Add sender as Reply-To if provided, otherwise log as anonymous
                            if (!string.IsNullOrWhiteSpace(senderEmail))
                            {
                                mailMessage.ReplyToList.Add(new MailAddress(senderEmail));
                                // The body is the product block, a From line, a blank line, then
                                // the user's text.
                                mailMessage.Body = $"{productInfo}From: {senderEmail}\n\n{messageBody}";
                            }
                            else
                            {
                                mailMessage.Body = $"{productInfo}From: Anonymous\n\n{messageBody}";
                            }
                            
                            // The subject is prefixed with the assembly file version, or with
                            // "Unknown" when GetAppVersion finds none.
                            mailMessage.Subject = $"[QuickRemove v{GetAppVersion()}] {subject}";
                            mailMessage.IsBodyHtml = false;

                            // Add attachments if provided
                            if (attachmentPaths != null)
                            {
                                foreach (var path in attachmentPaths)
                                {
                                    // Paths that do not exist are skipped without error, and the
                                    // send goes ahead without them.
                                    if (File.Exists(path))
                                    {
                                        mailMessage.Attachments.Add(new Attachment(path));
                                    }
                                }
                            }

                            await client.SendMailAsync(mailMessage).ConfigureAwait(false);
                        }
                    }

                    // Because this is recorded only after SendMailAsync completes, a failed send
                    // counts toward neither the rate limit nor the duplicate check.
                    RecordSuccessfulSend(subject, messageBody);
                    return (true, string.Empty); // Success
                }
                catch (Exception ex)
                {
                    // Any exception, including SMTP and certificate failures, leads to a retry;
                    // only its message is kept.
                    lastError = T("Failed to send email: {0}", ex.Message);
                    if (attempt < maxRetries - 1)
                    {
                        await Task.Delay(1000);
                    }
                }
                finally
                {
                    // Runs on success, on failure and on the continue path alike.
                    UninstallSmtpCertificateValidation();
                }
            }

            // Reached only when the third attempt threw, because a failed probe on that attempt
            // returns earlier.
            return (false, lastError);
        }

        private static bool IsRateLimited(out string reason)
        {
            lock (_rateLimitLock)
            {
                var now = DateTime.UtcNow;

                if (lastEmailSentUtc != DateTime.MinValue)
                {
                    var timeSinceLastSend = now - lastEmailSentUtc;
                    var minimumWait = TimeSpan.FromSeconds(45);
                    if (timeSinceLastSend < minimumWait)
                    {
                        var remaining = minimumWait - timeSinceLastSend;
                        // Example: a last send 19.7 s ago leaves 25.3 s, and Math.Ceiling shows it
                        // as 26.
                        reason = T("Please wait {0} seconds before sending another message.", Math.Ceiling(remaining.TotalSeconds));
                        return true;
                    }
                }

                // An unset or expired window restarts now with a zero count, so each window starts
                // at the first check after expiry rather than sliding.
                if (hourWindowStartUtc == DateTime.MinValue || (now - hourWindowStartUtc) >= TimeSpan.FromHours(1))
                {
                    hourWindowStartUtc = now;
                    emailsSentThisHour = 0;
                }

                // A sixth send inside one window is refused, although the 45-second gap alone
                // would allow up to 80 an hour.
                if (emailsSentThisHour >= 5)
                {
                    reason = T("You've reached the hourly limit (5 messages). Please try again later.");
                    return true;
                }

                reason = string.Empty;
                return false;
            }
        }

        private static bool IsContentSuspicious(string subject, string messageBody, out string reason)
        {
            // Example: a 2-character subject or a 9-character body is rejected before any other
            // rule applies.
            if (subject.Length < 3 || messageBody.Length < 10)
            {
                reason = T("Please provide a subject and message with a bit more detail.");
                return true;
            }

            if (messageBody.Length > 5000)
            {
                reason = T("Your message is quite long. Please shorten it and try again.");
                return true;
            }

            // Counts occurrences of the scheme prefix, ignoring case, rather than distinct URLs,
            // so four copies of one link go over the limit.
            var linkMatches = Regex.Matches(messageBody, "https?://", RegexOptions.IgnoreCase).Count;
            if (linkMatches > 3)
            {
                reason = T("Please limit your message to 3 links or fewer.");
                return true;
            }

            // Matches anywhere in the text, so longer words containing a term, such as "loans",
            // also trigger the filter.
            if (Regex.IsMatch(messageBody, "(?i)(viagra|casino|loan|crypto profit|miracle pill|100% free)"))
            {
                reason = T("Your message triggered the spam filter. Please rephrase it.");
                return true;
            }

            // Only the last successful message is remembered, so identical text stays blocked
            // until a different message goes through.
            var fingerprint = FingerprintMessage(subject, messageBody);
            string previousFingerprint;
            // The stored fingerprint is copied under the lock and compared outside it.
            lock (_rateLimitLock)
            {
                previousFingerprint = lastMessageFingerprint;
            }

            if (!string.IsNullOrEmpty(previousFingerprint) && fingerprint.Equals(previousFingerprint, StringComparison.Ordinal))
            {
                reason = T("It looks like you already sent this exact message. Please wait for a response before resending.");
                return true;
            }

            reason = string.Empty;
            return false;
        }

        private static void RecordSuccessfulSend(string subject, string messageBody)
        {
            lock (_rateLimitLock)
            {
                // Checks window expiry again using the send time, because the window may have
                // expired during the retries since IsRateLimited ran.
                lastEmailSentUtc = DateTime.UtcNow;
                if (hourWindowStartUtc == DateTime.MinValue || (lastEmailSentUtc - hourWindowStartUtc) >= TimeSpan.FromHours(1))
                {
                    hourWindowStartUtc = lastEmailSentUtc;
                    emailsSentThisHour = 0;
                }

                emailsSentThisHour++;
                // Stores the same hash that IsContentSuspicious computes, so an identical subject
                // and body sent next is rejected.
                lastMessageFingerprint = FingerprintMessage(subject, messageBody);
            }
        }

        private static string FingerprintMessage(string subject, string messageBody)
        {
            // The separator keeps subject "ab" with body "c" apart from "a" with "bc"; trimming
            // means whitespace at either end of the whole composite does not change the
            // fingerprint.
            var composite = (subject + "|" + messageBody).Trim();
            if (string.IsNullOrEmpty(composite))
            {
                return string.Empty;
            }

            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(composite));
            return Convert.ToBase64String(hash);
        }

        private static async Task<bool> CanReachSmtpEndpointAsync(int timeoutMs = 5000)
        {
            try
            {
                using var tcpClient = new TcpClient();
                var connectTask = tcpClient.ConnectAsync(smtpHost, smtpPort);
                // Whichever task finishes first wins; if the delay wins, the probe reports false.
                var completedTask = await Task.WhenAny(connectTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
                if (!ReferenceEquals(completedTask, connectTask))
                {
                    return false;
                }

                await connectTask.ConfigureAwait(false);
                // A failed connection throws from this await, and the catch returns false.
                return tcpClient.Connected;
            }
            catch
            {
                return false;
            }
        }

        private static void InstallSmtpCertificateValidation()
        {
            if (smtpCertificateValidationCallback == null)
            {
                smtpCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    return ValidateSmtpCertificate(certificate, errors);
                };
            }

            // Removing before combining keeps exactly one copy of this handler in the chain across
            // repeated installs; because it is combined last, its result is the value the
            // multicast invocation returns.
            ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(
                ServicePointManager.ServerCertificateValidationCallback,
                smtpCertificateValidationCallback);

            ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(
                ServicePointManager.ServerCertificateValidationCallback,
                smtpCertificateValidationCallback);
        }
        private static void UninstallSmtpCertificateValidation()
        {
            if (smtpCertificateValidationCallback != null)
            {
                ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(
                    ServicePointManager.ServerCertificateValidationCallback,
                    smtpCertificateValidationCallback);
            }
        }
        private static bool ValidateSmtpCertificate(X509Certificate? certificate, SslPolicyErrors errors)
        {
            if (certificate == null)
            {
                return false;
            }

            if (errors == SslPolicyErrors.None)
            {
                return true;
            }

            // Policy errors are compared as whole flag values, so a name mismatch combined with
            // chain errors fails this test and is rejected.
            if (errors == SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                try
                {
                    // Any exception during conversion or name reading ends in rejection.
                    var cert2 = new X509Certificate2(certificate);
                    if (CertificateMatchesAllowList(cert2))
                    {
                        return true;
                    }

                    if (allowCertificateMismatchFallback)
                    {
                        LogCertificateDetails(cert2, errors);
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        private static void LogCertificateDetails(X509Certificate2 cert, SslPolicyErrors errors)
        {
            var names = new List<string>();
            var subject = cert.GetNameInfo(X509NameType.DnsName, false);
            if (!string.IsNullOrWhiteSpace(subject))
            {
                names.Add(subject);
            }

            names.AddRange(GetSubjectAlternativeNames(cert));
            if (names.Count > 0)
            {
                string.Join(", ", names);
            }
        }

        /// <summary>
        /// Succeeds when any allow-list entry matches a certificate name; smtpHost itself is not
        /// consulted here.
        /// </summary>
        private static bool CertificateMatchesAllowList(X509Certificate2 cert)
        {
            foreach (var host in smtpCertificateAllowList)
            {
                if (HostMatchesCertificate(host, cert))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HostMatchesCertificate(string host, X509Certificate2 cert)
        {
            // Tries the subject's DNS name first, then each DNS entry from the Subject Alternative
            // Name extension.
            var subject = cert.GetNameInfo(X509NameType.DnsName, false);
            if (!string.IsNullOrWhiteSpace(subject) && DnsNameMatches(host, subject))
            {
                return true;
            }

            foreach (var name in GetSubjectAlternativeNames(cert))
            {
                if (DnsNameMatches(host, name))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool DnsNameMatches(string host, string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return false;
            }

            if (!pattern.Contains("*"))
            {
                return host.Equals(pattern, StringComparison.OrdinalIgnoreCase);
            }

            // A wildcard is honoured only as a leading "*." label; a "*" anywhere else never
            // matches.
            if (!pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                return false;
            }

            // Example: pattern "*.a.b" gives suffix ".a.b", which matches "x.a.b" and also
            // "y.x.a.b", but not "a.b" itself.
            var suffix = pattern.Substring(1);
            return host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> GetSubjectAlternativeNames(X509Certificate2 cert)
        {
            foreach (var ext in cert.Extensions)
            {
                if (ext.Oid?.Value == "2.5.29.17")
                {
                    var asnData = new AsnEncodedData(ext.Oid, ext.RawData);
                    var lines = asnData.Format(true).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        var parts = line.Split('=');
                        // Lines for other name types, and values that contain a further "=", are
                        // skipped.
                        if (parts.Length == 2 && parts[0].Trim().Equals("DNS Name", StringComparison.OrdinalIgnoreCase))
                        {
                            yield return parts[1].Trim();
                        }
                    }
                }
            }
        }
        private static string GetAppVersion()
        {
            try
            {
                // Reads AssemblyFileVersionAttribute; a missing attribute or a reflection failure
                // gives "Unknown".
                return Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
                    .OfType<AssemblyFileVersionAttribute>()
                    .FirstOrDefault()?.Version ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        private static string BuildProductInfoHeader()
        {
            var builder = new StringBuilder();
            builder.AppendLine("=== Product Information ===");
            builder.AppendLine("Product: QuickRemove");
            builder.AppendLine($"Version: {GetAppVersion()}");
            // The "O" format gives an ISO 8601 round-trip UTC timestamp; the blank line that
            // follows separates the block from the From line.
            builder.AppendLine($"Timestamp: {DateTime.UtcNow:O}");
            builder.AppendLine("===========================");
            builder.AppendLine();
            return builder.ToString();
        }
    }
}
