namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// سطر واحد في الميزان المجمّع — المجموعة + الحساب، أرصدة كل شركة + المدين والدائن.
/// </summary>
public record GroupTrialBalanceLineDto(
    string? GroupName,
    string? LedgerName,
    IReadOnlyList<decimal> Amounts,
    decimal Debit,
    decimal Credit);
