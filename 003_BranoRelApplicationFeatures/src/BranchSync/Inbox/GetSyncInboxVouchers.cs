/*
 * Returns a company's sync inbox vouchers as DTOs through a MediatR query. The handler filters by
 * company and keeps only pending rows unless completed ones are requested. It returns the newest
 * 500 by import time and maps each row with ToDto, which rebuilds the line items from stored JSON.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;

namespace BranoRel.Application.Features.BranchSync.Inbox;

// ---- DTO ---------------------------------------------------------------

public record SyncInboxLineDto(
    string ItemName, string? PartNumber, string? Unit,
    decimal Quantity, decimal Rate, decimal Amount);

public record SyncInboxVoucherDto(
    Guid Id,
    string ReferenceNumber,
    string Kind,
    string SourceName,
    DateOnly DocumentDate,
    string? Narration,
    decimal TotalAmount,
    SyncInboxStatus Status,
    DateTimeOffset ImportedAtUtc,
    string? ErpVoucherNumber,
    IReadOnlyList<SyncInboxLineDto> Lines)
{
}

// ---- LIST QUERY --------------------------------------------------------

public record GetSyncInboxVouchersQuery(Guid CompanyId, bool IncludeCompleted = false)
    : IRequest<IReadOnlyList<SyncInboxVoucherDto>>, ICompanyScopedRequest;

public class GetSyncInboxVouchersQueryHandler
    : IRequestHandler<GetSyncInboxVouchersQuery, IReadOnlyList<SyncInboxVoucherDto>>
{
    private readonly IApplicationDbContext _db;

    public GetSyncInboxVouchersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<SyncInboxVoucherDto>> Handle(
        GetSyncInboxVouchersQuery request, CancellationToken cancellationToken)
    {
        // Rows are only read and mapped, never saved, so change tracking is switched off.
        var query = _db.SyncInboxVouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId);

        // With the default false, only Pending rows pass; every other status is excluded.
        if (!request.IncludeCompleted)
            query = query.Where(v => v.Status == SyncInboxStatus.Pending);

        // Sorting before Take makes the cap keep the 500 most recent imports; older rows are
        // dropped without notice.
        var rows = await query
            .OrderByDescending(v => v.ImportedAtUtc)
            .Take(500)
            .ToListAsync(cancellationToken);

        return rows.Select(ToDto).ToList();
    }

    public static SyncInboxVoucherDto ToDto(SyncInboxVoucher v)
    {
        List<SyncInboxLineDto> lines;
        // A null result or any parse exception gives the voucher an empty line list instead of
        // failing the whole query.
        try
        {
            lines = SyncJson.Deserialize<List<SyncInboxLineDto>>(v.LinesJson) ?? new();
        }
        catch { lines = new(); }

        return new SyncInboxVoucherDto(
            v.Id, v.ReferenceNumber, v.Kind, v.SourceName, v.DocumentDate,
            v.Narration, v.TotalAmount, v.Status, v.ImportedAtUtc,
            v.ErpVoucherNumber, lines);
    }
}

