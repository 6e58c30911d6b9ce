namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>نقدية واردة وصادرة خلال الفترة.</summary>
public record FlashMoneyMovementDto(
    int ReceiptCount,
    decimal ReceiptsCash,
    decimal ReceiptsBank,
    decimal ReceiptsTotal,
    int PaymentCount,
    decimal PaymentsToSuppliers,
    decimal Expenses,
    decimal OtherPayments,
    decimal PaymentsTotal);

/// <summary>المشتريات وتوزيعها (نقدي / آجل / محلي / خارج الولاية).</summary>
public record FlashPurchasesDto(
    int Bills,
    decimal Value,
    int ReturnBills,
    decimal Returns,
    decimal NetPurchases,
    decimal Cash = 0m,
    decimal Credit = 0m,
    decimal Local = 0m,
    decimal Interstate = 0m);

/// <summary>ملخص التقفيل الشهري.</summary>
public record FlashMonthDto(
    DateOnly FromDate,
    DateOnly ToDate,
    int Bills,
    decimal Sales,
    decimal Returns,
    decimal NetSales,
    decimal Purchases,
    decimal PurchaseReturns,
    decimal NetPurchases,
    decimal AverageDailySales);

/// <summary>رصيد البنك (عرض من الحركات).</summary>
public record FlashBankDto(string Name, decimal Balance);
