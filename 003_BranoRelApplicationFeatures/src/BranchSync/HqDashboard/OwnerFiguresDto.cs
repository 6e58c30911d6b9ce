using System;

namespace BranoRel.Application.Features.BranchSync.HqDashboard
{
    /// <summary>
    /// OWNER VIEW — the number results per period (today / week / month / year).
    /// </summary>
    public sealed record OwnerFiguresDto(
        Guid? BranchId,
        decimal SalesExTax, decimal SalesTax, decimal SalesInclTax,
        decimal SalesReturns, int Bills, decimal AverageBill,
        decimal PurchaseExTax, decimal PurchaseTax, decimal PurchaseInclTax,
        decimal Cogs,
        decimal DirectExpenses, decimal DirectIncomes,
        decimal GrossProfit, decimal GrossProfitPercent,
        decimal IndirectExpenses, decimal IndirectIncomes,
        decimal NetProfit);
}
