using System.Text;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

// ---------------------------------------------------------------------------
//  PUBLIC QUERY -> FILES
//  Each GST export is a query returning a file (bytes + MIME + filename). Every
//  format reuses the SAME underlying return query (zero logic drift); the CSV
//  formats are offline utility exports over the same data.
// ---------------------------------------------------------------------------

/// <summary>A generated GST file ready to stream to the browser.</summary>
public record GstExportFileDto(
    string FileName,
    string ContentType,
    byte[] Content);

/// <summary>GSTR-1 as a zip of the portal's offline-utility CSV files
///  <c>{GSTIN}_GSTR1_{period}_offline_csv.zip</c>, built over the same single-source
///  <see cref="Gstr1Dto"/>.</summary>
public record GetGstr1OfflineCsvQuery(
    Guid CompanyId, DateOnly FromDate, DateOnly ToDate, string? Gstin = null)
    : IRequest<GstExportFileDto>, ICompanyScopedRequest;

public class GetGstr1OfflineCsvQueryHandler
    : IRequestHandler<GetGstr1OfflineCsvQuery, GstExportFileDto>
{
    private readonly IMediator _mediator;
    public GetGstr1OfflineCsvQueryHandler(IMediator mediator) => _mediator = mediator;

    public async Task<GstExportFileDto> Handle(GetGstr1OfflineCsvQuery request, CancellationToken ct)
    {
        // The same return query feeds the zip and the portal payload, so both formats always carry
        // identical figures for the same request.
        var report = await _mediator.Send(
            new GetGstr1ReturnQuery(request.CompanyId, request.FromDate, request.ToDate, request.Gstin), ct);
        // The payload is built first because it supplies the GSTIN and filing period for the file
        // name, and the zip is generated from both the payload and the raw report.
        var payload = GstPortalExportConverter.ToGstnPayload(report);
        var prefix = string.IsNullOrWhiteSpace(payload.Gstin) ? "GSTIN" : payload.Gstin;
        return new GstExportFileDto(
            FileName: $"{prefix}_GSTR1_{payload.Fp}_offline_csv.zip",
            ContentType: "application/zip",
            Content: GstOfflineCsvExporter.Gstr1Zip(payload, report));
    }
}

/// <summary>GSTR-3B as the portal's offline CSV
///  <c>{GSTIN}_GSTR3B_{period}.csv</c>.</summary>
public record GetGstr3bCsvQuery(
    Guid CompanyId, DateOnly FromDate, DateOnly ToDate, string? Gstin = null)
    : IRequest<GstExportFileDto>, ICompanyScopedRequest;

public class GetGstr3bCsvQueryHandler : IRequestHandler<GetGstr3bCsvQuery, GstExportFileDto>
{
    private readonly IMediator _mediator;
    public GetGstr3bCsvQueryHandler(IMediator mediator) => _mediator = mediator;

    public async Task<GstExportFileDto> Handle(GetGstr3bCsvQuery request, CancellationToken ct)
    {
        var report = await _mediator.Send(
            new GetGstr3bReturnQuery(request.CompanyId, request.FromDate, request.ToDate, request.Gstin), ct);
        // The period comes from ToDate alone, so a multi-month range is named after its last
        // month; the sales-return exports take theirs from the payload's Fp instead.
        var period = GstPortalExportConverter.ComputeFilingPeriod(request.ToDate);
        // The GSTIN is trimmed and upper-cased here, while the sales-return zip name uses
        // payload.Gstin as given; a blank GSTIN falls back to the literal "GSTIN" so the file name
        // still has a prefix.
        var prefix = string.IsNullOrWhiteSpace(report.CompanyGstin) ? "GSTIN" : report.CompanyGstin.Trim().ToUpperInvariant();
        // The UTF-8 preamble is written ahead of the CSV bytes so spreadsheet tools detect the
        // encoding; without it non-ASCII names may show garbled.
        return new GstExportFileDto(
            FileName: $"{prefix}_GSTR3B_{period}.csv",
            ContentType: "text/csv; charset=utf-8",
            Content: Encoding.UTF8.GetPreamble().Concat(
                Encoding.UTF8.GetBytes(GstOfflineCsvExporter.Gstr3bCsv(report))).ToArray());
    }
}

/// <summary>GSTR-1 as the official portal's JSON upload payload - portal section keys
///  over the same single-source <see cref="Gstr1Dto"/>.</summary>
public record GetGstr1PortalJsonQuery(
    Guid CompanyId, DateOnly FromDate, DateOnly ToDate, string? Gstin = null)
    : IRequest<Gstr1PortalPayloadDto>, ICompanyScopedRequest;

public class GetGstr1PortalJsonQueryHandler
    : IRequestHandler<GetGstr1PortalJsonQuery, Gstr1PortalPayloadDto>
{
    private readonly IMediator _mediator;
    public GetGstr1PortalJsonQueryHandler(IMediator mediator) => _mediator = mediator;

    public async Task<Gstr1PortalPayloadDto> Handle(GetGstr1PortalJsonQuery request, CancellationToken cancellationToken)
    {
        var report = await _mediator.Send(
            new GetGstr1ReturnQuery(request.CompanyId, request.FromDate, request.ToDate, request.Gstin),
            cancellationToken);
        // Returns the payload object itself rather than file bytes; serialisation and naming are
        // left to the caller.
        return GstPortalExportConverter.ToGstnPayload(report);
    }
}

/// <summary>GSTR-1 return for the period, optionally restricted to one GSTIN.</summary>
public record GetGstr1ReturnQuery(Guid CompanyId, DateOnly FromDate, DateOnly ToDate, string? Gstin = null)
    : IRequest<Gstr1Dto>, ICompanyScopedRequest;
