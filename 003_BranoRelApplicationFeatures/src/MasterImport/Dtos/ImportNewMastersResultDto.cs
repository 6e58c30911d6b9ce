/*
 * Reports what an import of new masters did: whether it succeeded, with an optional message,
 * counts of records created, updated and skipped, warnings, and lists of stock item and ledger
 * ids.
 */
namespace BranoRel.Application.Features.MasterImport.Dtos;

/// <summary>What importing new masters did.</summary>
public class ImportNewMastersResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int RecordsCreated { get; set; }
    public int RecordsUpdated { get; set; }
    public int RecordsSkipped { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<Guid> StockItemIds { get; set; } = new();
    public List<Guid> LedgerIds { get; set; } = new();
}
