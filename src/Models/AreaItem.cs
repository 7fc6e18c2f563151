/*
 * Wraps Area records for display in the UI. ProvinceGroup holds the AreaItems of one province,
 * with an expandable flag for its collapsible section. AreaItem passes Area fields through as
 * read-only properties. Only PingDisplay (through UpdatePing) and IsSelected raise change
 * notifications, so editing Area directly does not refresh bound views.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorroVio.Models;

/// <summary>省份分组，用于 UI 的 Expander 折叠</summary>
public partial class ProvinceGroup : ObservableObject
{
    public string ProvinceName { get; set; } = "";
    public ObservableCollection<AreaItem> Areas { get; set; } = new();

    [ObservableProperty]
    private bool _isExpanded;
}

public partial class AreaItem : ObservableObject
{
    public Area Area { get; set; } = new();

    /// <summary>延迟显示</summary>
    public string PingDisplay => Area.Ping > 0 ? $"{Area.Ping}ms" : "-";

    public void UpdatePing(int ping)
    {
        // Returning early on an equal value avoids a needless PingDisplay notification.
        if (Area.Ping == ping) return;
        Area.Ping = ping;
        // PingDisplay is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(PingDisplay));
    }

    public string DisplayName => Area.DisplayName;
    /// <summary>
    /// Blank parts are dropped, so ProvinceCode "GD" with an empty CityName gives "GD" with no
    /// trailing separator.
    /// </summary>
    public string ProvinceCity => string.Join(" / ", new[] { Area.ProvinceCode, Area.CityName }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string RegionLine => string.Join("  ", new[] { Area.RegionName, Area.ProvinceCode, Area.CityName }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string ProvinceCode => Area.ProvinceCode;
    public string CityName => Area.CityName;
    public string Address => Area.Address;
    public int NodeId => Area.NodeId;
    public int IpType => Area.IpType;
    public int CollapseGroup => Area.CollapseGroup;
    /// <summary>
    /// An item counts as a collapsed group only when it has two or more node ids.
    /// </summary>
    public bool IsCollapsedGroup => Area.CollapseNodeIds.Count > 1;
    public IReadOnlyList<int> CollapseNodeIds => Area.CollapseNodeIds;
    public bool IsActive => Area.IsActive;

    [ObservableProperty]
    private bool _isSelected;
}
