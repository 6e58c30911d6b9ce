/*
 * Maps a company entity to its DTO in one call.
 */
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Mappings;

public interface ICompanyMapper
{
    CompanyDto ToDto(Company company);
}
