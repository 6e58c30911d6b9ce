/*
 * Declares list, create, update and delete calls for salesmen scoped by companyId. Update and
 * delete also take the salesman's id, and includeInactive defaults to false for listing.
 */
using BranoRel.Application.Features.Salesmen.Commands;
using BranoRel.Application.Features.Salesmen.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface ISalesmenApi
{
    Task<IReadOnlyCollection<SalesmanDto>> GetAllAsync(Guid companyId, bool includeInactive = false, CancellationToken ct = default);
    Task<SalesmanDto> CreateAsync(Guid companyId, CreateSalesmanCommand command, CancellationToken ct = default);
    Task<SalesmanDto> UpdateAsync(Guid companyId, Guid id, UpdateSalesmanCommand command, CancellationToken ct = default);
    Task DeleteAsync(Guid companyId, Guid id, CancellationToken ct = default);
}
