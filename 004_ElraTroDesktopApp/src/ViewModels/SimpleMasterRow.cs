namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Which master the simple master screen edits.</summary>
public enum SimpleMasterKind
{
    ItemGroups,
    StockCategories
}

/// <summary>One item group or stock category in the simple master list.</summary>
public sealed class SimpleMasterRow
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Code { get; init; }
    public Guid? ParentId { get; init; }
    public string? ParentName { get; init; }
    public bool IsActive { get; init; }
    public string? ProductType { get; init; }
    public string StatusText => IsActive ? "Active" : "Inactive";

    public override string ToString() => Name;
}
