using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

public static partial class ReportLayouts
{
    // ------------------------------------------------------------ group tree

    /// <summary>
    /// Group/subgroup hierarchy index over the guid tree (groupID + parentID).
    /// Roots picks the topmost groups whose name matches.
    /// </summary>
    private sealed partial class GroupIndex
    {
        private readonly Dictionary<Guid, (string Name, Guid? Parent)> _g = new();
        private readonly Dictionary<Guid, List<Guid>> _children = new();

        public List<Guid> Roots(Func<string, bool> match)
        {
            // A set, so the ancestor walk below can test membership per step without rescanning
            // the whole index.
            var hits = _g.Where(kv => match(kv.Value.Name)).Select(kv => kv.Key).ToHashSet();
            // Keeps only the topmost matches: a hit with any matching ancestor is dropped, so a
            // matching subgroup under a matching group is not listed twice. Results are sorted by
            // name.
            return hits
                .Where(id => { var p = Parent(id); while (p.HasValue) { if (hits.Contains(p.Value)) return false; p = Parent(p.Value); } return true; })
                .OrderBy(Name).ToList();
        }
    }

    /// <summary>
    /// Shared signature for layout builders: the report JSON plus the date and group context.
    /// </summary>
    private delegate TabulatedReport Builder(JsonElement root, LayoutContext ctx);
}

/// <summary>
/// Date range and group trees a layout builder reads alongside the report JSON.
/// </summary>
public sealed class LayoutContext
{
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
    public DateOnly? AsOfDate { get; init; }
    public JsonElement AccountGroups { get; init; }
    public JsonElement ItemGroups { get; init; }
    public JsonElement StockCategories { get; init; }
}
