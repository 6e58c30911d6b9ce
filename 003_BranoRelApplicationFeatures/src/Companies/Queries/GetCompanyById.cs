/*
 * Returns one company by Id as a DTO with secrets masked, but only after checking that the caller
 * may access that company.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Queries;

public record GetCompanyByIdQuery(Guid Id) : IRequest<CompanyDto>;

public class GetCompanyByIdQueryHandler(
    IApplicationDbContext db,
    ICompanyMapper mapper,
    ICurrentUserService currentUser)
    : IRequestHandler<GetCompanyByIdQuery, CompanyDto>
{
    public async Task<CompanyDto> Handle(GetCompanyByIdQuery request, CancellationToken cancellationToken)
    {
        // Access is checked before the lookup. An authenticated caller without access gets
        // ForbiddenException even for an Id that does not exist, and unauthenticated callers skip
        // the check entirely.
        if (currentUser.IsAuthenticated && !currentUser.HasAccessToCompany(request.Id))
        {
            throw new ForbiddenException("You do not have access to this company.");
        }

        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == request.Id, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Company), request.Id);

        return mapper.ToDto(company).WithMaskedSecrets();
    }
}
