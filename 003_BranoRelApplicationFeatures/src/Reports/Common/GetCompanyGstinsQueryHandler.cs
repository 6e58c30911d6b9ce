/*
 * Builds the GSTIN choices for one company's reports. It loads the company row and every branch of
 * that company with a GSTIN, soft-deleted ones included. The company's normalised GSTIN comes
 * first, then one option for each other distinct normalised branch GSTIN.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Every GSTIN the caller's company can report under — the company's own
/// GSTIN plus every distinct (non-null) branch GSTIN.
/// </summary>
public sealed class GetCompanyGstinsQueryHandler
    : IRequestHandler<GetCompanyGstinsQuery, List<GstinOptionDto>>
{
    private readonly IApplicationDbContext _db;

    public GetCompanyGstinsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<GstinOptionDto>> Handle(GetCompanyGstinsQuery request, CancellationToken ct)
    {
        var company = await _db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct);

        var companyGstin = GstinScope.Normalise(company?.Gstin);

        // IgnoreQueryFilters — a soft-deleted branch still keeps its GSTIN
        // option, labelled as deleted.
        var branches = await _db.Branches
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.Gstin != null)
            .OrderBy(b => b.BranchCode)
            .Select(b => new { b.Gstin, b.BranchCode, b.IsDeleted })
            .ToListAsync(ct);

        var options = new List<GstinOptionDto>();
        if (companyGstin is not null)
        {
            options.Add(new GstinOptionDto(companyGstin, $"{company!.Name} (company)",
                GstinScope.StateCodeOf(companyGstin), IsCompanyGstin: true));
        }

        // Grouping on the normalised value merges branches whose GSTINs normalise alike into one
        // option. A group equal to the company GSTIN is dropped so that GSTIN is not listed twice.
        foreach (var grp in branches
            .GroupBy(b => GstinScope.Normalise(b.Gstin)!)
            .Where(g => g.Key != companyGstin))
        {
            // Codes keep the BranchCode order of the query, so B01 and a deleted B02 sharing a
            // GSTIN give "Branch B01, B02 (deleted)".
            var codes = string.Join(", ", grp.Select(b => b.IsDeleted ? $"{b.BranchCode} (deleted)" : b.BranchCode));
            options.Add(new GstinOptionDto(grp.Key, $"Branch {codes}",
                GstinScope.StateCodeOf(grp.Key), IsCompanyGstin: false));
        }

        return options;
    }
}
