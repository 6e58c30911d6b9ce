using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A node in the Chart of Accounts hierarchy, mapped to a <see cref="GroupNature"/>.
/// Groups nest via <see cref="ParentGroupId"/>.
/// </summary>
public class AccountGroup : BaseAuditableEntity, ICompanyScoped
{
    public const int NameMaxLength = 200;

    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = null!;

    /// <summary>Null = top-level group.</summary>
    public Guid? ParentGroupId { get; private set; }
    public AccountGroup? ParentGroup { get; private set; }

    public GroupNature Nature { get; private set; }

    /// <summary>The group's normal/natural balance side.</summary>
    public BalanceType NormalBalance { get; private set; }

    public bool IsSystemDefined { get; private set; }

    /// <summary>
    /// True when the group's net movement should flow into the gross-profit component.
    /// </summary>
    public bool AffectsGrossProfit { get; private set; }

    /// <summary>The external Tally GUID of the group, capped at 64 characters.</summary>
    public string? TallyGuid { get; private set; }

    /// <summary>
    /// Cost of goods sold counts as revenue here too, so both sides of the trading account answer
    /// true.
    /// </summary>
    public bool IsRevenue => Nature is GroupNature.Income or GroupNature.Expenses;
    public IReadOnlyCollection<AccountGroup> Children => _children.AsReadOnly();
    private readonly List<AccountGroup> _children = new();

    private AccountGroup() { }

    /// <summary>
    /// Nothing here checks that the parent exists or belongs to the same company.
    /// </summary>
    public AccountGroup(Guid companyId, string name, GroupNature nature, BalanceType normalBalance,
                        Guid? parentGroupId = null, bool isSystemDefined = false, bool affectsGrossProfit = false)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        Nature = nature;
        NormalBalance = normalBalance;
        ParentGroupId = parentGroupId;
        IsSystemDefined = isSystemDefined;
        AffectsGrossProfit = affectsGrossProfit;
    }

    /// <summary>
    /// A new name must be non-blank. System groups are rejected before the name is checked.
    /// </summary>
    public void Rename(string name)
    {
        // System groups keep their fixed name — never rename.
        if (IsSystemDefined)
            throw new InvalidOperationException("System-defined groups cannot be renamed.");

        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
    }

    /// <summary>Stamps the external Tally GUID, trimmed; blank clears it.</summary>
    public void SetTallyGuid(string? tallyGuid)
    {
        // Null, empty and whitespace-only input all clear the value. Longer input is cut to 64
        // chars rather than rejected.
        var trimmed = tallyGuid?.Trim();
        // Capped to the 64-char GUID column.
        TallyGuid = string.IsNullOrEmpty(trimmed) ? null : trimmed.Length > 64 ? trimmed[..64] : trimmed;
    }

    /// <summary>
    /// A null parent moves the group to top level. Only direct self-parenting is refused here.
    /// </summary>
    public void MoveUnder(Guid? newParentGroupId)
    {
        if (IsSystemDefined)
            throw new InvalidOperationException("System-defined groups cannot be reparented.");
        if (newParentGroupId == Id)
            throw new InvalidOperationException("A group cannot be its own parent.");

        ParentGroupId = newParentGroupId;
    }

    // --- CHART OF ACCOUNTS IMPORT ---------------------------------------------------------
    // Reconcile an existing group in place on import.

    public void Reclassify(GroupNature nature, BalanceType normalBalance)
    {
        // The import must leave system-defined groups alone, or this throws. Nature and balance
        // side always change together.
        if (IsSystemDefined)
            throw new InvalidOperationException("System-defined groups cannot be reclassified.");

        Nature = nature;
        NormalBalance = normalBalance;
    }

    /// <summary>Heal a top-level group (created on the fly for a ledger whose parent wasn't
    /// identifiable at push time) once the proper parent has synced.</summary>
    public void HealParentFromImport(Guid newParentGroupId)
    {
        // Healing only works on a group that is still top-level, so a second heal, or healing a
        // group already placed, throws instead of silently moving it.
        if (ParentGroupId is not null)
            throw new InvalidOperationException("Only a currently top-level group can be healed into a parent.");
        if (newParentGroupId == Id)
            throw new InvalidOperationException("A group cannot be its own parent.");

        ParentGroupId = newParentGroupId;
    }

    /// <summary>
    /// Unlike rename, move and reclassify, this is allowed on system-defined groups.
    /// </summary>
    public void SetAffectsGrossProfit(bool affectsGrossProfit) => AffectsGrossProfit = affectsGrossProfit;
}
