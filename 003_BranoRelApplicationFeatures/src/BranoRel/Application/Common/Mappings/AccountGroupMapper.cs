using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Mappings;

/// <inheritdoc />
public class AccountGroupMapper : IAccountGroupMapper
{
    [System.CodeDom.Compiler.GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    public BranoRel.Application.Features.AccountGroups.Dtos.AccountGroupDto ToDto(BranoRel.Domain.Entities.Accounting.AccountGroup group)
    {
        return new BranoRel.Application.Features.AccountGroups.Dtos.AccountGroupDto(((BranoRel.Domain.Common.BaseEntity)group).Id, group.CompanyId, group.Name, group.ParentGroupId, group.Nature, group.NormalBalance, group.IsSystemDefined, group.AffectsGrossProfit);
    }
}
