namespace BranoRel.Application.Features.BranchSync.NetworkStock;

/// <summary>The sort choices for the network stock list.</summary>
public enum NetworkStockSort
{
    /// <summary>
    /// Name is the first member, so an unset sort value means sorting by name.
    /// </summary>
    Name,
    /// <summary>Most stock held across the OTHER branches.</summary>
    MostElsewhere,
    /// <summary>Most branches holding it at all (including here).</summary>
    MostBranches,
    /// <summary>Lowest quantity here.</summary>
    LeastHere,
}
