/*
 * Defines the fixed sidebar entries as static instances, each with an id, a navigation tag, a
 * title key and an icon glyph, and exposes them as ordered read-only lists with lookup by id.
 */
using System.Collections.Generic;

namespace Selmelia.Utilities;

/// <summary>
/// Единый источник истины для категорий боковой панели.
/// </summary>
public class SidebarCategory
{
    public string Id { get; init; } = string.Empty;
    public string Tag { get; init; } = string.Empty;
    public string TitleKey { get; init; } = string.Empty;
    public string IconGlyph { get; init; } = string.Empty;
    public string? IconPathData { get; init; }
}

public static class SidebarCategories
{
    public static readonly SidebarCategory Home = new()
    {
        Id       = "home",
        Tag      = "RemoveBackground",
        TitleKey = "Home",
        IconGlyph = "\uE80F",
    };

    public static readonly SidebarCategory Settings = new()
    {
        Id       = "settings",
        Tag      = "Settings",
        TitleKey = "Settings",
        IconGlyph = "\uE713",
    };

    public static readonly SidebarCategory License = new()
    {
        Id       = "license",
        Tag      = "License",
        TitleKey = "Upgrade",
        IconGlyph = "\uE8D7",
    };

    /// <summary>
    /// Declared after the three entries because static field initializers run in text order; placed
    /// earlier, the list would hold nulls.
    /// </summary>
    private static readonly List<SidebarCategory> _all = new()
    {
        Home, Settings, License,
    };

    public static IReadOnlyList<SidebarCategory> All => _all;

    /// <summary>
    /// Linear scan with ordinal, case-sensitive equality; returns null on no match, so "Home" finds
    /// nothing since every Id is lowercase.
    /// </summary>
    public static SidebarCategory? FindById(string id)
    {
        foreach (var c in _all)
            if (c.Id == id) return c;
        return null;
    }

    public static IReadOnlyList<SidebarCategory> Configurable => _configurable;

    private static readonly List<SidebarCategory> _configurable = new()
    {
        Home, Settings, License,
    };
}
