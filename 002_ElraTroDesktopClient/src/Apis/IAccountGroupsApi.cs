/*
 * Lists, creates, updates and deletes a company's account groups; every call takes the company id,
 * and update and delete also take the group's id.
 */
using BranoRel.Application.Features.AccountGroups.Commands;
using BranoRel.Application.Features.AccountGroups.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IAccountGroupsApi
{
    Task<IReadOnlyCollection<AccountGroupDto>> GetAllAsync(Guid companyId, CancellationToken ct = default);
    Task<AccountGroupDto> CreateAsync(Guid companyId, CreateAccountGroupCommand command, CancellationToken ct = default);
    Task<AccountGroupDto> UpdateAsync(Guid companyId, Guid id, UpdateAccountGroupCommand command, CancellationToken ct = default);
    Task DeleteAsync(Guid companyId, Guid id, CancellationToken ct = default);
}
