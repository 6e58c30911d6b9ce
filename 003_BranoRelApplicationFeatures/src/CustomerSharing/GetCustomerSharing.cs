using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.CustomerSharing;

/// <summary>The master switch per control, for one company.</summary>
public record CustomerSharingSettingsDto(Guid CompanyId,
    bool InvoicePdfLink, int LinkDays,
    bool PortalInvoiceDownload, bool PortalStatementDownload,
    bool PortalSharing, bool PortalBlockScreenshots);

/// <summary>
/// Maps settings into the company-level DTO; LinkDays always comes from the constant, never from
/// stored data.
/// </summary>
internal static class CustomerSharingView
{
    public static CustomerSharingSettingsDto ToDto(Guid companyId, CustomerSharingSettings s) => new(
        companyId, s.InvoicePdfLink, CustomerSharingSettings.LinkDays,
        s.PortalInvoiceDownload, s.PortalStatementDownload, s.PortalSharing,
        s.PortalBlockScreenshots);
}

/// <summary>The portal's own controls, which it applies to itself.</summary>
public record PartyPortalControlsDto(
    bool InvoiceDownload, bool StatementDownload, bool Sharing,
    bool BlockScreenshots);

/// <summary>
/// Reads the company's master switches. Anything stored that is not a valid
/// set of switches comes back as the defaults that keep sharing working.
/// </summary>
public record GetCustomerSharingSettingsQuery(Guid CompanyId)
    : IRequest<CustomerSharingSettingsDto>, ICompanyScopedRequest;

/// <summary>
/// Reads one company's switches; an unknown company raises NotFoundException, while a company with
/// missing or unreadable settings still answers with the defaults.
/// </summary>
public class GetCustomerSharingSettingsQueryHandler
    : IRequestHandler<GetCustomerSharingSettingsQuery, CustomerSharingSettingsDto>
{
    private readonly IApplicationDbContext _db;

    public GetCustomerSharingSettingsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<CustomerSharingSettingsDto> Handle(
        GetCustomerSharingSettingsQuery request, CancellationToken ct)
    {
        // Only the one column the settings live in.
        var sharing = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.CustomerSharingJson })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Company", request.CompanyId);

        // Parse never throws on bad stored JSON, so a damaged column cannot fail this query.
        return CustomerSharingView.ToDto(
            request.CompanyId, CustomerSharingSettings.Parse(sharing.CustomerSharingJson));
    }
}
