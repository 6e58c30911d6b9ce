namespace BranoRel.Application.Features.TallyImport.Dtos
{
    /// <summary>
    /// Outcome of an export to Tally: the export type, its status and how many
    /// masters and vouchers were created or altered, plus the error count.
    /// </summary>
    public record RecordTallyExportOutcomeDto(
        string ExportType,
        string Status,
        int MastersCreated,
        int VouchersCreated,
        int VouchersAltered,
        int Errors,
        string? ErrorMessage = null,
        string? DetailsJson = null);
}
