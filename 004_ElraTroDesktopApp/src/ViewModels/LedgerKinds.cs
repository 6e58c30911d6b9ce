using ElraTro.Desktop.Core.Masters;
using BranoRel.Application.Features.AccountGroups.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Works out a ledger kind from its account group - by tracing the group's
/// ancestry.
/// </summary>
public static class LedgerKinds
{
    public static LedgerKind Of(AccountGroupDto? group, IEnumerable<AccountGroupDto> all)
    {
        if (group is null) return LedgerKind.None;
        // GroupNature has no Banking value, so bank groups are known by name in the chain traced
        // from its id through every parent.
        return LedgerKindRules.FromChain(
            LedgerKindRules.Chain(group.Id, all, g => g.Id, g => g.ParentGroupId, g => g.Name),
            false);
    }
}
