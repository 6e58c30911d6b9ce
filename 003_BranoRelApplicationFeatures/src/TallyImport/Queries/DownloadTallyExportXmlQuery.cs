/*
 * Looks up the company without change tracking and fails with NotFoundException before any XML is
 * generated if it does not exist. ExportType then picks one of three XML export-service calls, and
 * WithoutInventory picks both the call's mode and the file-name suffix. The result is wrapped in a
 * downloadable XML file DTO whose name is built from the sanitised company name, that suffix and
 * the current UTC time.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Queries;

public record DownloadTallyExportXmlQuery(
    Guid CompanyId,
    string ExportType = "All",
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    bool WithoutInventory = false,
    DateTimeOffset? ModifiedSince = null,
    bool IncludeTallyImported = false) : IRequest<TallyExportXmlFileDto>, ICompanyScopedRequest;

public class DownloadTallyExportXmlQueryHandler : IRequestHandler<DownloadTallyExportXmlQuery, TallyExportXmlFileDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ITallyXmlExportService _xmlExportService;

    public DownloadTallyExportXmlQueryHandler(IApplicationDbContext db, ITallyXmlExportService xmlExportService)
    {
        _db = db;
        _xmlExportService = xmlExportService;
    }

    public async Task<TallyExportXmlFileDto> Handle(DownloadTallyExportXmlQuery request, CancellationToken cancellationToken)
    {
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("Company", request.CompanyId);

        string xml;
        string suffix;
        // ExportType is compared ignoring case, so "masters" and "VOUCHERS" match, while the
        // default "All" or any other text falls through to the full export.
        if (request.ExportType.Equals("Masters", StringComparison.OrdinalIgnoreCase))
        {
            xml = await _xmlExportService.GenerateMastersXmlAsync(request.CompanyId, request.WithoutInventory, cancellationToken);
            suffix = request.WithoutInventory ? "Tally_Ledgers_Only" : "Tally_Masters";
        }
        else if (request.ExportType.Equals("Vouchers", StringComparison.OrdinalIgnoreCase))
        {
            // Only this branch forwards ModifiedSince and IncludeTallyImported to the service; the
            // other two ignore them.
            xml = await _xmlExportService.GenerateVouchersXmlAsync(request.CompanyId, request.FromDate, request.ToDate, null, request.WithoutInventory, request.ModifiedSince, request.IncludeTallyImported, cancellationToken);
            suffix = request.WithoutInventory ? "Tally_Accounting_Vouchers" : "Tally_Vouchers";
        }
        else
        {
            xml = await _xmlExportService.GenerateFullExportXmlAsync(request.CompanyId, request.FromDate, request.ToDate, request.WithoutInventory, cancellationToken);
            suffix = request.WithoutInventory ? "Tally_Ledger_Data" : "Tally_Complete_Data";
        }

        // Splitting on invalid file-name characters and re-joining drops them, then spaces become
        // underscores: "North Star/Ltd" becomes "North_StarLtd".
        var sanitized = string.Concat(company.Name.Split(Path.GetInvalidFileNameChars())).Replace(" ", "_");
        // The timestamp has one-second resolution, so two exports of the same type within one
        // second get identical names.
        var fileName = $"{sanitized}_{suffix}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xml";

        return new TallyExportXmlFileDto(fileName, "application/xml", xml, request.IncludeTallyImported);
    }
}
