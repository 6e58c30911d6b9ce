namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// A pure-read projection of the center's MarketRoutes + their
/// Customer links. Consumed by the SFA's marketSync wrapper to
/// derive its VisitSchedule for the day. Intentionally thin — no
/// Sales-invoice metrics, customer KPIs, etc — those live on the
/// other endpoints in the camp.
/// </summary>
public record MarketRouteDto(
    Guid Id,
    string Name,
    string Code,
    string Area,
    string VisitDays,
    Guid? SalesmanId,
    string? SalesmanName,
    string? SalesmanEmail,
    bool IsActive,
    List<Guid> CustomerLedgerIds);
