/*
 * Picks which concrete node an area entry connects through, using its collapse node list, its own
 * node id and an optional forced node, while skipping excluded ids. The callers can test for a
 * usable node, resolve one node at random or expand an entry into one copy per node. Each node
 * other than the entry's own is returned as a copy whose ForcedNodeId is set to that node, so
 * resolving the copy again returns the same node unless it is excluded.
 */
using TorroVio.Models;

namespace TorroVio.Services;

public static class AreaNodeSelector
{
    /// <summary>
    /// Without an exclusion, any positive id counts. With one, the positive collapse ids are
    /// checked, and area.NodeId is used only when there are none. For example, collapse ids [0, 7]
    /// with 7 excluded give false even if NodeId is 3.
    /// </summary>
    public static bool HasConnectableNode(AreaItem area, int? excludeNodeId)
    {
        if (!excludeNodeId.HasValue)
        {
            return area.NodeId > 0 || area.CollapseNodeIds.Any(id => id > 0);
        }

        return area.CollapseNodeIds
            .Where(id => id > 0)
            .DefaultIfEmpty(area.NodeId)
            .Any(id => id > 0 && id != excludeNodeId.Value);
    }

    /// <summary>
    /// This is the set form of the check above. An empty set still requires a positive id.
    /// </summary>
    public static bool HasConnectableNode(AreaItem area, IReadOnlySet<int> excludeNodeIds)
    {
        return area.CollapseNodeIds
            .Where(id => id > 0)
            .DefaultIfEmpty(area.NodeId)
            .Any(id => id > 0 && !excludeNodeIds.Contains(id));
    }

    public static AreaItem ResolveActualNode(AreaItem area, int? excludeNodeId)
    {
        // A missing id becomes an empty set, so no node is excluded.
        return ResolveActualNode(
            area,
            excludeNodeId.HasValue ? new HashSet<int> { excludeNodeId.Value } : new HashSet<int>());
    }

    public static AreaItem ResolveActualNode(AreaItem area, IReadOnlySet<int> excludeNodeIds)
    {
        // A positive forced node wins over the collapse list unless it is excluded.
        if (area.Area.ForcedNodeId > 0 && !excludeNodeIds.Contains(area.Area.ForcedNodeId))
        {
            return CloneAreaWithNode(area, area.Area.ForcedNodeId);
        }

        var candidates = area.CollapseNodeIds
            .Where(id => id > 0 && !excludeNodeIds.Contains(id))
            .Distinct()
            .ToList();
        // The entry's own NodeId is a candidate only when no collapse id survives the filter.
        if (candidates.Count == 0 && area.NodeId > 0 && !excludeNodeIds.Contains(area.NodeId))
        {
            candidates.Add(area.NodeId);
        }

        // When there are no candidates, area.NodeId is kept even if it is zero or excluded, so
        // callers should check HasConnectableNode first.
        var nodeId = candidates.Count == 0
            ? area.NodeId
            : candidates[Random.Shared.Next(candidates.Count)];

        // Choosing the entry's own node returns the same instance rather than a copy.
        return nodeId == area.NodeId ? area : CloneAreaWithNode(area, nodeId);
    }

    /// <summary>
    /// ForcedNodeId is not consulted here. Collapse ids [4, 4, 9] with {9} excluded yield a single
    /// copy, for node 4.
    /// </summary>
    public static List<AreaItem> ExpandActualNodeAreas(
        IEnumerable<AreaItem> areas,
        IReadOnlySet<int> excludeNodeIds)
    {
        var result = new List<AreaItem>();
        foreach (var area in areas)
        {
            var candidates = area.CollapseNodeIds
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            if (candidates.Count == 0 && area.NodeId > 0)
            {
                candidates.Add(area.NodeId);
            }

            // Exclusion is applied after the fallback, so an excluded NodeId yields no copy.
            foreach (var nodeId in candidates.Where(id => !excludeNodeIds.Contains(id)))
            {
                result.Add(CloneAreaWithNode(area, nodeId));
            }
        }

        return result;
    }

    public static string BuildRandomScopeKey(string prefix, int ipType, AreaItem area)
    {
        // For example, prefix "r", ipType 4, city "X", group "G" and NodeId 12 give "r:4:X:G:12".
        return $"{prefix}:{ipType}:{area.CityName}:{area.Area.CollapseGroup}:{area.NodeId}";
    }

    /// <summary>
    /// Only Area is set in the initializer, and the collapse list is copied into a new list.
    /// </summary>
    private static AreaItem CloneAreaWithNode(AreaItem area, int nodeId)
    {
        return new AreaItem
        {
            Area = new Area
            {
                NodeId = nodeId,
                Pname = area.Area.Pname,
                Name = area.Area.Name,
                Address = area.Area.Address,
                Status = area.Area.Status,
                Hybrid = area.Area.Hybrid,
                Ping = area.Area.Ping,
                RegionName = area.Area.RegionName,
                ProvinceCode = area.Area.ProvinceCode,
                CityName = area.Area.CityName,
                Sk5Host = area.Area.Sk5Host,
                Sk5Port = area.Area.Sk5Port,
                IpType = area.Area.IpType,
                SupplierId = area.Area.SupplierId,
                CollapseGroup = area.Area.CollapseGroup,
                CollapseNodeIds = area.Area.CollapseNodeIds.ToList(),
                CollapseCount = area.Area.CollapseCount,
                ForcedNodeId = nodeId
            }
        };
    }
}
