/*
 * Defines a MediatR request that asks for a branch export for a company, with optional date range
 * and branch filter, answered by a file payload.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.TallyImport.Queries;

/// <summary>
/// Content carries the raw bytes to be sent under FileName and ContentType.
/// </summary>
public sealed record TallyExportFileDto(
    string FileName,
    string ContentType,
    byte[] Content,
    int Files);

/// <summary>
/// Download a Tally-importable export for one or more branches.
/// </summary>
public sealed record DownloadBranchTallyExportQuery(
    Guid CompanyId,
    string ExportType = "All",
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    bool WithoutInventory = false,
    List<Guid>? BranchIds = null,
    bool Separate = false,
    string? TallyCompanyName = null) : IRequest<TallyExportFileDto>, ICompanyScopedRequest;
