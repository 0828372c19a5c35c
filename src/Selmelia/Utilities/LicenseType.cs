namespace Selmelia.Utilities
{
    /// <summary>
    /// Tier levels passed to LicenseTierLocalization (Free is 0, below both).
    /// </summary>
    public static class LicenseType
    {
        public const int Basic = 1;
        public const int Pro = 2;
    }
}
