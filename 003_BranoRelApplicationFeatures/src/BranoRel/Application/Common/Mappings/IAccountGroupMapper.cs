/*
 * Maps an account group entity to its DTO in one call.
 */
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Mappings;

public interface IAccountGroupMapper
{
    AccountGroupDto ToDto(AccountGroup group);
}
