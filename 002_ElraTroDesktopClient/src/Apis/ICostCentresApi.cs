/*
 * Covers a company's cost categories and cost centres.
 */
using BranoRel.Application.Features.CostCentres.Commands;
using BranoRel.Application.Features.CostCentres.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface ICostCentresApi
{
    /// <summary>
    /// Categories can only be listed and created.
    /// </summary>
    Task<IReadOnlyCollection<CostCategoryDto>> GetCategoriesAsync(Guid companyId, CancellationToken ct = default);
    Task<CostCategoryDto> CreateCategoryAsync(Guid companyId, CreateCostCategoryCommand command, CancellationToken ct = default);
    /// <summary>
    /// Centres can be listed, created, updated and deleted.
    /// </summary>
    Task<IReadOnlyCollection<CostCentreDto>> GetCentresAsync(Guid companyId, CancellationToken ct = default);
    Task<CostCentreDto> CreateCentreAsync(Guid companyId, CreateCostCentreCommand command, CancellationToken ct = default);
    Task<CostCentreDto> UpdateCentreAsync(Guid companyId, Guid id, UpdateCostCentreCommand command, CancellationToken ct = default);
    Task DeleteCentreAsync(Guid companyId, Guid id, CancellationToken ct = default);
}
