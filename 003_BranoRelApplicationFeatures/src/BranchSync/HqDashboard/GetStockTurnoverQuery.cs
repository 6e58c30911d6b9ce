using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// HQ Sayfası 3 — Stok Devir Hızı sorgusu.
/// Genel envanter devir oranı ve yavaş/ölü stok görünümü için kullanılır.
/// </summary>
/// <param name="CompanyId">Sorgunun ait olduğu şirket.</param>
/// <param name="FromDate">Dönem başlangıcı.</param>
/// <param name="ToDate">Dönem sonu.</param>
/// <param name="BranchId">Raporlanacak şube; boşsa tüm şubeler.</param>
/// <param name="FastDays">"Hızlı" eşiği (gün). Varsayılan 30.</param>
/// <param name="SlowDays">"Yavaş" eşiği (gün). Varsayılan 120.</param>
public sealed record GetStockTurnoverQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? BranchId = null,
    int FastDays = 30,
    int SlowDays = 120)
    : MediatR.IRequest<BranoRel.Application.Features.BranchSync.HqDashboard.StockTurnoverDto>, ICompanyScopedRequest;
