using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// جسم الطلب لتصدير بيانات ERP إلى Tally.
/// </summary>
public record PushToTallyRequestDto(
    string   ExportType    = "All",      // "All" | "Vouchers" | "Outstanding-Bills" | "Trial-Balance"
    DateTime? FromDate     = null,
    DateTime? ToDate       = null,
    IReadOnlyList<Guid>? VoucherIds   = null,  // تصدير قيود محددة
    int?     BatchDays     = 15,         // حجم الدفعة بالأيام
    int?     BatchSize     = 100,        // حد أقصى للسجلات في كل استعلام
    bool     WithoutInventory = false,   // التصدير بدون مخزون (AccountingAllLedgers)
    IReadOnlyList<Guid>? BranchIds = null, // تصفية حسب الفرع (فارغ = الكل)
    string? TallyCompanyName = null        // اسم الشركة في Tally لتوجيه الطلب (فارغ = النشطة)
);

/// <summary>
/// تفاصيل دفعة تصدير واحدة (يوم أو نطاق) — يُعرض في التقرير النهائي.
/// </summary>
public record TallyExportBatchDetailDto(
    /// <summary>رقم الدفعة (1-based).</summary>
    int                           BatchNumber,

    /// <summary>إجمالي عدد الدفعات.</summary>
    int                           TotalBatches,

    /// <summary>التصنيف: Vouchers | Outstanding-Bills | Add-OB | Trial-Balance.</summary>
    string                        Category,

    /// <summary>النطاق الزمني للدفعة (مثل "2026-01-01 → 2026-01-15" أو "يوم واحد").</summary>
    string                        DateRange,

    /// <summary>عدد السجلات المُرسلة في هذه الدفعة.</summary>
    int                           ItemCount,

    /// <summary>عدد السجلات المُنشأة.</summary>
    int                           Created,

    /// <summary>عدد السجلات المُحدَّثة.</summary>
    int                           Altered,

    /// <summary>عدد الأخطاء.</summary>
    int                           Errors,

    /// <summary>عدد الاستثناءات (Exceptions).</summary>
    int                           Exceptions,

    /// <summary>هل نجحت الدفعة.</summary>
    bool                          Success,

    /// <summary>قائمة الأخطاء التفصيلية.</summary>
    IReadOnlyList<string>         LineErrors,

    /// <summary>أمثلة من التواريخ/الأرقام في هذه الدفعة (لأغراض التقصي).</summary>
    IReadOnlyList<string>         SampleVouchers,

    /// <summary>استجابة Tally الخام لهذه الدفعة (للاستكشاف).</summary>
    string                        RawResponse
);

/// <summary>
/// نتيجة تصدير البيانات إلى Tally.
/// </summary>
public record TallyExportExecutionResultDto(
    bool                              Success,
    string                            ExportType,
    int                               Created,
    int                               Altered,
    int                               Errors,
    IReadOnlyList<string>             LineErrors,
    string                            Message,
    string?                           RawResponse,     // استجابة Tally الخام (للاستكشاف والتشخيص)
    IReadOnlyList<TallyExportBatchDetailDto>? Batches  = null,  // تفاصيل كل دفعة منفصلة
    string?                           DiagnosticLogJson = null  // ملف JSON شامل للتشخيص (الطلبات والردود)
);

/// <summary>
/// The audit switch. <see cref="Report"/> records findings for admin review.
/// </summary>
public enum TallyAuditMode
{
    /// <summary>
    /// Off is zero, so an unset mode means no audit is run.
    /// </summary>
    Off = 0,
    Report = 1,
}

/// <summary>Structured skip vocabulary for <see cref="TallyVoucherSkip.Kind"/>.</summary>
public static class TallySkipKinds
{
    /// <summary>
    /// Skips are recorded under these exact kinds, so renaming one breaks matching on skips already
    /// stored.
    /// </summary>
    public const string AlreadyImported = "AlreadyImported";
    public const string EchoedFromErp = "EchoedFromErp";
    public const string Rejected = "Rejected";
    public const string DeletedInErp = "DeletedInErp";
}
