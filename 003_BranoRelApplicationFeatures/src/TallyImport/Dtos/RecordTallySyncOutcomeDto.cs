namespace BranoRel.Application.Features.TallyImport.Dtos
{
    /// <summary>
    /// Outcome of a pull from Tally: its status and the latest master and
    /// voucher alter ids that were read.
    /// </summary>
    public record RecordTallySyncOutcomeDto(
        string Status,
        string? ErrorMessage = null,
        string? DetailsJson = null,
        long? LatestMasterAlterId = null,
        long? LatestVoucherAlterId = null);
}
