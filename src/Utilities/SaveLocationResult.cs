/*
 * Carries the outcome of a folder request as an immutable value, a status plus a path that the
 * factory methods fill only on success.
 */
namespace Selmelia.Utilities
{
    public enum SaveLocationRequestStatus { Success, Cancelled, Failed }

    /// <summary>
    /// Represents the outcome of requesting a folder from the user.
    /// </summary>
    public readonly struct SaveLocationResult
    {
        public SaveLocationResult(string? path, SaveLocationRequestStatus status)
        {
            Path = path;
            Status = status;
        }

        public string? Path { get; }

        public SaveLocationRequestStatus Status { get; }

        /// <summary>
        /// These flags are derived from Status; a Failed result has both false, which is what tells
        /// it apart from a cancellation.
        /// </summary>
        public bool IsSuccess => Status == SaveLocationRequestStatus.Success;

        public bool WasCancelled => Status == SaveLocationRequestStatus.Cancelled;

        /// <summary>
        /// The path is stored as given, without any check on its content.
        /// </summary>
        public static SaveLocationResult Success(string path) => new SaveLocationResult(path, SaveLocationRequestStatus.Success);

        public static SaveLocationResult Cancelled() => new SaveLocationResult(null, SaveLocationRequestStatus.Cancelled);

        public static SaveLocationResult Failed() => new SaveLocationResult(null, SaveLocationRequestStatus.Failed);
    }
}
