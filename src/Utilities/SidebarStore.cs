using System.Collections.Generic;

namespace Selmelia.Utilities;

/// <summary>
/// Конфигурация отдельного пункта боковой панели для сериализации.
/// </summary>
public class SidebarItemConfig
{
    public string Id { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public int Order { get; set; }
}

/// <summary>
/// Значения по умолчанию для боковой панели.
/// </summary>
public static class SidebarDefaults
{
    public static List<SidebarItemConfig> Create()
    {
        return new List<SidebarItemConfig>
        {
            new() { Id = SidebarCategories.Home.Id,     Enabled = true, Order = 0 },
            new() { Id = SidebarCategories.Settings.Id, Enabled = true, Order = 1 },
            new() { Id = SidebarCategories.License.Id,  Enabled = true, Order = 2 },
        };
    }
}
