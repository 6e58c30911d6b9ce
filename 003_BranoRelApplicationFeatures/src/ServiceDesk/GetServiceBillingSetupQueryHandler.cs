/*
 * Reads one company's GST flag and its money ledgers from ServiceBilling, then returns both with a
 * default GST percent and the list of rates the page may offer.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>The two data-driven pieces of the Bill page, read once when it opens.</summary>
public sealed class GetServiceBillingSetupQueryHandler : IRequestHandler<GetServiceBillingSetupQuery, ServiceBillingSetupDto>
{
    private readonly IApplicationDbContext _db;

    public GetServiceBillingSetupQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<ServiceBillingSetupDto> Handle(GetServiceBillingSetupQuery q, CancellationToken ct)
    {
        // AsNoTracking: this is a read.
        var gst = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == q.CompanyId).Select(c => c.IsGstEnabled).FirstOrDefaultAsync(ct);

        var ledgers = await ServiceBilling.MoneyLedgersAsync(_db, q.CompanyId, ct);
        // An unknown company id makes FirstOrDefaultAsync return false, so the setup falls to a 0%
        // default and a lone 0 rate, as it does for a company without GST.
        return new ServiceBillingSetupDto(ledgers, gst,
            DefaultGstPercent: gst ? 18m : 0m,
            GstRates: gst ? ServiceBilling.GstRates : new List<decimal> { 0m });
    }
}
