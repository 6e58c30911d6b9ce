/*
 * Reads, creates and updates companies and fetches a company's branch master settings; there is no
 * delete method.
 */
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface ICompaniesApi
{
    Task<IReadOnlyCollection<CompanyDto>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<CompanyDto> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<CompanyDto> CreateAsync(CreateCompanyCommand command, CancellationToken cancellationToken = default);
    Task<CompanyDto> UpdateAsync(Guid id, UpdateCompanyCommand command, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a BranchMasterSettingsDto from the BranchSync policy namespace, keyed by company id.
    /// </summary>
    Task<BranchMasterSettingsDto> GetBranchSettingsAsync(Guid id, CancellationToken cancellationToken = default);
}
