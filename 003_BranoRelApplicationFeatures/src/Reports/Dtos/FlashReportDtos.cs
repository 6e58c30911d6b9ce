using System;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <param name="Cashier">كود الكاشير.</param>
/// <param name="AverageBillValue">متوسط قيمة الفاتورة.</param>
/// <param name="ReturnBills">عدد فواتير المرتجع المنسوبة لهذا الكاشير.</param>
/// <param name="Returns">مجموع قيمة المرتجعات المنسوبة لهذا الكاشير.</param>
public record FlashCashierDto(
    string Cashier,
    int Bills,
    decimal Amount,
    decimal AverageBillValue,
    int ReturnBills,
    decimal Returns);

/// <summary>
/// الفلاش اليومي: قطاعات الصنف.
/// </summary>
public record FlashTopDto(string Name, decimal Quantity, decimal Amount, int Bills);

/// <summary>
/// الفلاش اليومي: قطاعات اليوم — صافي المبيعات والمرتجعات.
/// </summary>
public record FlashDayDto(System.DateOnly Date, int Bills, decimal NetSales, decimal Returns);

/// <summary>
/// الفلاش اليومي: قطاعات المقبوضات (ملخص أرصدة المحصلين).
/// </summary>
public record FlashCollectorDto(
    string Collector,
    int Receipts,
    decimal Collected,
    decimal HandedOver,
    int PendingReceipts,
    decimal PendingToSubmit,
    DateOnly? OldestPending);

/// <summary>الفلاش اليومي: المقارنة اليومية — نافذة من/إلى مع زيادة/نقصان %.</summary>
public record FlashComparisonDto(
    DateOnly FromDate,
    DateOnly ToDate,
    int Bills,
    decimal NetSales,
    decimal AverageBillValue,
    decimal? NetSalesChangePercent,
    decimal? BillsChangePercent);
