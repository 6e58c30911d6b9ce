/*
 * Overwrites a company's customer sharing settings. The handler loads the company, builds a
 * settings object from the command's five flags, stores it as JSON on the company and saves. It
 * then returns a DTO built from that same object, so callers must send every flag each time.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.CustomerSharing;

/// <summary>Upsert the company's Customer Sharing settings.</summary>
public record UpdateCustomerSharingSettingsCommand(
    Guid CompanyId,
    bool InvoicePdfLink,
    bool PortalInvoiceDownload,
    bool PortalStatementDownload,
    bool PortalSharing,
    bool PortalBlockScreenshots) : IRequest<CustomerSharingSettingsDto>, ICompanyScopedRequest;

public class UpdateCustomerSharingSettingsCommandHandler : IRequestHandler<UpdateCustomerSharingSettingsCommand, CustomerSharingSettingsDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateCustomerSharingSettingsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<CustomerSharingSettingsDto> Handle(UpdateCustomerSharingSettingsCommand r, CancellationToken ct)
    {
        // An unknown company id throws NotFoundException before anything is written.
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == r.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Company), r.CompanyId);

        var settings = new CustomerSharingSettings
        {
            InvoicePdfLink = r.InvoicePdfLink,
            PortalInvoiceDownload = r.PortalInvoiceDownload,
            PortalStatementDownload = r.PortalStatementDownload,
            PortalSharing = r.PortalSharing,
            PortalBlockScreenshots = r.PortalBlockScreenshots,
        };
        // The JSON must be set on the tracked company before SaveChangesAsync, or the save has
        // nothing to persist.
        company.SetCustomerSharing(settings.ToJson());
        await _db.SaveChangesAsync(ct);
        return CustomerSharingView.ToDto(company.Id, settings);
    }
}
