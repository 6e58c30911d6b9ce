namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>سطر واحد في الميزانية أو الدخل المشترك — يعرض رصيد كل شركة + المجموع.</summary>
public record GroupStatementLineDto(
    string Name,
    string? GroupName,
    IReadOnlyList<decimal> Amounts,
    decimal Total);

/// <summary>قسم كامل (الأصول/الخصوم/الإيرادات…) بأرصدة كل شركة في العمود.</summary>
public record GroupStatementSectionDto(
    string Key,
    string Title,
    IReadOnlyList<GroupStatementLineDto> Lines,
    IReadOnlyList<decimal> Amounts,
    decimal Total);

/// <summary>التقرير المالي المجمّع — رأسية + أقسام.</summary>
public record GroupStatementDto(
    GroupReportHeaderDto Header,
    IReadOnlyList<GroupStatementSectionDto> Sections);

/// <summary>
/// رأسية التقرير: المجموعة + الفترة + الشركات + التحذيرات.
/// </summary>
public record GroupReportHeaderDto(
    Guid GroupId,
    string GroupName,
    DateOnly? FromDate,
    DateOnly ToDate,
    IReadOnlyList<GroupReportCompanyDto> Companies,
    IReadOnlyList<string> Warnings);
