using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Domain.Entities.Accounting;
using Riok.Mapperly.Abstractions;

namespace BranoRel.Application.Common.Mappings;

/// <summary>
/// Mapper for Company entities (no reflection).
/// Generated as plain C# at build time by Mapperly.
/// </summary>
[Mapper]
public partial class CompanyMapper : ICompanyMapper
{
    /// <summary>
    /// Mapperly fills in this partial method at build time, so the mapping's behavior follows the
    /// properties of the entity and the DTO.
    /// </summary>
    // A company without a mailing name of its own goes by its name, as the rest of the code reads it.
    [MapPropertyFromSource(nameof(CompanyDto.MailingName), Use = nameof(MailingNameOf))]
    public partial CompanyDto ToDto(Company company);

    private static string MailingNameOf(Company company) => company.MailingName ?? company.Name;
}
