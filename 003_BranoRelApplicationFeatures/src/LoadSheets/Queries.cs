/*
 * Answers load-sheet read requests through MediatR handlers over IApplicationDbContext. The
 * preview handler builds a sheet from the chosen voucher ids via LoadSheetQueries.ToDtoAsync. When
 * the request's excluded sheet id matches a sheet of the same company, it lays that sheet's saved
 * header over the result. The list handler filters by company and an inclusive date range, then by
 * optional status, route and search text, and returns at most 2000 summaries, newest first.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

// ── Preview ─────────────────────────────────────────────────────────────────

public record PreviewLoadSheetQuery(Guid CompanyId, PreviewLoadSheetRequest Request)
    : IRequest<LoadSheetDto>, ICompanyScopedRequest;

public class PreviewLoadSheetQueryValidator : AbstractValidator<PreviewLoadSheetQuery>
{
    public PreviewLoadSheetQueryValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Request).NotNull();
        When(x => x.Request is not null, () =>
        {
            RuleFor(x => x.Request.VoucherIds)
                .Must(v => v is null || v.Count <= 1000).WithMessage("A load sheet can carry at most 1000 bills.");
        });
    }
}

public class PreviewLoadSheetQueryHandler : IRequestHandler<PreviewLoadSheetQuery, LoadSheetDto>
{
    private readonly IApplicationDbContext _db;

    public PreviewLoadSheetQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<LoadSheetDto> Handle(PreviewLoadSheetQuery request, CancellationToken ct)
    {
        LoadSheet? existing = null;
        // The lookup also matches CompanyId, so an id belonging to another company leaves existing
        // null and the preview returns the computed dto unchanged.
        if (request.Request.ExcludeLoadSheetId is { } sid)
        {
            existing = await _db.LoadSheets.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == sid && s.CompanyId == request.CompanyId, ct);
        }

        // A missing voucher list becomes an empty list, and the excluded id is passed on only when
        // that sheet was found.
        var dto = await LoadSheetQueries.ToDtoAsync(_db, null, request.CompanyId,
            request.Request.VoucherIds ?? new List<Guid>(),
            null, ct, existing?.Id);

        // Overlay the saved header values when an existing sheet was found.
        return existing is null
            ? dto
            : dto with { Id = existing.Id, Number = existing.Number, SheetDate = existing.SheetDate,
                         Status = existing.Status.ToString() };
    }
}

// ── List / detail ───────────────────────────────────────────────────────────

public record GetLoadSheetsQuery(
    Guid CompanyId,
    DateOnly From,
    DateOnly To,
    string? Status = null,
    Guid? RouteId = null,
    string? Search = null
) : IRequest<IReadOnlyList<LoadSheetSummaryDto>>, ICompanyScopedRequest;

public class GetLoadSheetsQueryHandler : IRequestHandler<GetLoadSheetsQuery, IReadOnlyList<LoadSheetSummaryDto>>
{
    private readonly IApplicationDbContext _db;

    public GetLoadSheetsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<LoadSheetSummaryDto>> Handle(GetLoadSheetsQuery request, CancellationToken ct)
    {
        var query = _db.LoadSheets.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && s.SheetDate >= request.From && s.SheetDate <= request.To);

        // An empty status or "all" applies no status filter. "open" keeps every status except
        // Delivered and Cancelled. Any other value is parsed as an enum name ignoring case, so
        // "delivered" selects Delivered, and an unrecognised value adds no filter.
        if (!string.IsNullOrWhiteSpace(request.Status) &&
            !request.Status.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            if (request.Status.Equals("open", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(s => s.Status != LoadSheetStatus.Delivered &&
                                          s.Status != LoadSheetStatus.Cancelled);
            }
            else if (Enum.TryParse<LoadSheetStatus>(request.Status, ignoreCase: true, out var st))
            {
                query = query.Where(s => s.Status == st);
            }
        }

        if (request.RouteId is { } rid)
            query = query.Where(s => s.RouteId == rid);

        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // The trimmed text is matched as a substring of the number, vehicle, driver or route
            // name, and the null checks skip sheets without those optional values.
            var s = request.Search.Trim();
            query = query.Where(x => x.Number.Contains(s) ||
                (x.VehicleNumber != null && x.VehicleNumber.Contains(s)) ||
                (x.DriverName != null && x.DriverName.Contains(s)) ||
                (x.RouteName != null && x.RouteName.Contains(s)));
        }

        // Sorting comes before Take, so the 2000-row cap keeps the latest sheets, and sheets on
        // the same date are ordered by number descending.
        var rows = await query.OrderByDescending(s => s.SheetDate).ThenByDescending(s => s.Number).Take(2000).ToListAsync(ct);

        return rows.Select(s => new LoadSheetSummaryDto(
            s.Id, s.Number, s.SheetDate, s.Status.ToString(), s.RouteName,
            s.VehicleNumber, s.DriverName, s.TotalParties, s.TotalBills, s.TotalQuantity,
            s.TotalAmount, s.TotalWeight, s.DispatchedAtUtc, s.DeliveredAtUtc)).ToList();
    }
}

public record GetLoadSheetQuery(Guid CompanyId, Guid LoadSheetId)
    : IRequest<LoadSheetDto>, ICompanyScopedRequest;
