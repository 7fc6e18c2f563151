using System.Windows;

namespace TorroVio.Models;

/// <summary>
/// Wraps AreaItem for ListView display with computed GridLength.
/// </summary>
public class AreaListItem
{
    public AreaItem Item { get; set; } = new();
    public int Index { get; set; }
    public bool IsMixed { get; set; }

    /// <summary>
    /// 大区 (有头，仅大区): hide the province column.
    /// </summary>
    public GridLength RegionColumnWidth =>
        Item.IpType == 1 ? new GridLength(0) : new GridLength(1, GridUnitType.Star);

    /// <summary>
    /// 大区 (有头，仅大区): hide the province column.
    /// </summary>
    public Visibility RegionVisible =>
        Item.IpType == 1 ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CheckVisible =>
        IsMixed ? Visibility.Visible : Visibility.Collapsed;

    public Visibility IndexVisible =>
        IsMixed ? Visibility.Collapsed : Visibility.Visible;

    public string DisplayName => Item.DisplayName;
    public string ProvinceCity => Item.ProvinceCity;
    public string RegionName => Item.Area.RegionName;
    public string ProvinceCode => Item.Area.ProvinceCode;
    public string CityName => Item.Area.CityName;
}
