/*
 * Keeps one pending sidebar id shared across threads; Consume reads and clears it under the lock,
 * so each recorded id is returned at most once.
 */
namespace Selmelia.Utilities;

/// <summary>
/// Статический трекер последнего изменённого пункта боковой панели.
/// </summary>
public static class SidebarChangeTracker
{
    private static readonly object _lock = new();
    private static string? _lastChangedId;

    public static void Record(string categoryId)
    {
        // Null or blank ids are ignored and leave any pending id untouched.
        if (string.IsNullOrWhiteSpace(categoryId)) return;
        lock (_lock) { _lastChangedId = categoryId; }
    }

    public static void Clear()
    {
        lock (_lock) { _lastChangedId = null; }
    }

    public static string? Consume()
    {
        lock (_lock)
        {
            var id = _lastChangedId;
            _lastChangedId = null;
            return id;
        }
    }
}
