namespace Selmelia.Utilities
{
    public static class AppConstants
    {
        /// <summary>
        /// Folder under %LocalAppData% that holds settings.json (the other files use "QuickRemove" for the same folder)
        /// </summary>
        public const string ProductFolder = "QuickRemove";

        /// <summary>
        /// SMTP host names whose certificate EmailSender accepts when the name does not match the host it connected to
        /// </summary>
        public static readonly string[] CERTIFICATE_ALLOWLIST = { "mail.feedback-relay.example" };
    }
}
