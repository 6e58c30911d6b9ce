/*
 * Manages a company's contacts: list, create, update and delete.
 */
using BranoRel.Application.Features.Contacts.Commands;
using BranoRel.Application.Features.Contacts.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IContactsApi
{
    /// <summary>
    /// searchTerm is optional and defaults to null.
    /// </summary>
    Task<IReadOnlyCollection<ContactDto>> GetAllAsync(Guid companyId, string? searchTerm = null, CancellationToken ct = default);
    Task<ContactDto> CreateAsync(Guid companyId, CreateContactCommand command, CancellationToken ct = default);
    Task<ContactDto> UpdateAsync(Guid companyId, Guid id, UpdateContactCommand command, CancellationToken ct = default);
    Task DeleteAsync(Guid companyId, Guid id, CancellationToken ct = default);
}
