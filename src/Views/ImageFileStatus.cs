/*
 * Six string constants give each image file item status one shared spelling, so every assignment
 * and comparison uses identical text.
 */
namespace Selmelia.Views;

/// <summary>The status strings an <see cref="ImageFileItem"/> takes.</summary>
public static class ImageFileStatus
{
    public const string Pending = "Pending";
    public const string Processing = "Processing";
    public const string Done = "Done";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";
    public const string Saved = "Saved";
}
