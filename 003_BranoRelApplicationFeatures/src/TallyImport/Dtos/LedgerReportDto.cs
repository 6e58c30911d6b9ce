namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>One party ledger of the closing balance report, under its ledger group.</summary>
public record LedgerReportDto(
    Guid LedgerId,
    string LedgerName,
    decimal ClosingBalance);      // signed: Dr positive, Cr negative
