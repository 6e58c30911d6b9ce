using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A stock group (Inventory &gt; Groups). Mirrors a <c>STOCKGROUP</c> from the Tally
/// export.
///
/// <para>
/// A self-referencing tree (top-level groups plus sub-groups): the parent is nullable —
/// a group can sit at the top level with no parent at all.
/// </para>
/// </summary>
public class StockItemGroup : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; }

    /// <summary>
    /// Optional classification code, trimmed and capped at 50 characters. Nullable, since
    /// the user can rightly leave it blank.
    /// </summary>
    public string? Code { get; private set; }

    /// <summary>
    /// Nullable — a stock group's parent is genuinely optional (top-level groups have none).
    /// </summary>
    public Guid? ParentGroupId { get; private set; }
    public StockItemGroup? ParentGroup { get; private set; }

    /// <summary>Tally's own <c>GUID</c> — its reconnection key on re-export; see <c>StockItem.TallyGuid</c>.</summary>
    public string? TallyGuid { get; private set; }

    /// <summary>
    /// Children is filled by EF Core navigation loading; MoveUnder and HealParentFromImport change
    /// only ParentGroupId and never touch this list.
    /// </summary>
    private readonly List<StockItemGroup> _children = [];
    public IReadOnlyCollection<StockItemGroup> Children => _children.AsReadOnly();

    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// EF Core constructor; guards and code trimming do not run on materialised rows.
    /// </summary>
    private StockItemGroup() { }   // EF Core

    public StockItemGroup(Guid companyId, string name, Guid? parentGroupId = null, string? code = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId);
        Name = Guard.AgainstNullOrWhiteSpace(name);
        ParentGroupId = parentGroupId;
        SetCode(code);
    }

    public void Rename(string name) => Name = Guard.AgainstNullOrWhiteSpace(name);

    /// <summary>Sets (or clears, with null/blank) the optional classification code.</summary>
    public void SetCode(string? code)
    {
        var trimmed = code?.Trim();
        // Trims before the blank test, so "   " becomes null; e.g. a 60-character code keeps its
        // first 50.
        Code = string.IsNullOrEmpty(trimmed) ? null : trimmed.Length <= 50 ? trimmed : trimmed[..50];
    }

    /// <summary>
    /// Stores Tally's own <c>GUID</c>, trimmed and capped at 64 characters; blank
    /// becomes null.
    /// </summary>
    public void SetTallyGuid(string? tallyGuid)
        => TallyGuid = string.IsNullOrWhiteSpace(tallyGuid) ? null : tallyGuid.Trim().Length > 64 ? tallyGuid.Trim()[..64] : tallyGuid.Trim();

    /// <summary>
    /// Moves this group under a different parent, or back to top-level (null). A group
    /// cannot be its own parent.
    /// </summary>
    public void MoveUnder(Guid? newParentGroupId)
    {
        // Only direct self-parenting is rejected; a longer cycle such as A under B under A is not
        // checked here.
        if (newParentGroupId == Id) throw new InvalidOperationException("A stock group cannot be its own parent.");
        ParentGroupId = newParentGroupId;
    }

    /// <summary>
    /// Gives a currently top-level stock group the parent a re-import supplies. Only
    /// top-level groups can be healed, so a parent already chosen is never overwritten;
    /// once healed, the group is no longer top-level.
    /// </summary>
    public void HealParentFromImport(Guid newParentGroupId)
    {
        // This guard is what separates healing from MoveUnder: an import can fill a missing parent
        // but never overwrite one already set.
        if (ParentGroupId is not null)
            throw new InvalidOperationException("Only a currently top-level stock group can be healed into a parent.");
        if (newParentGroupId == Id)
            throw new InvalidOperationException("A stock group cannot be its own parent.");
        ParentGroupId = newParentGroupId;
    }

    /// <summary>Deactivates this group.</summary>
    public void Deactivate() => IsActive = false;

    /// <summary>Reactivates this group.</summary>
    public void Activate() => IsActive = true;
}
