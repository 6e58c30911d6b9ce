/*
 * Carries one worksheet row's resolved values and derives its ready state, display dates and
 * status from whether a problem was recorded.
 */
namespace ElraTro.Desktop.Core.Masters;
// One value a worksheet row resolved into before saving.
public sealed record SlabAssignmentLine(int SheetRow, string CustomerText, Guid? LedgerId, string? CustomerName, string? Slab, DateTime? From, DateTime? To, string? Problem)
{
    public bool IsOk => Problem is null;
    /// <summary>
    /// A missing From date displays as today; likewise a missing To displays as ongoing.
    /// </summary>
    public string FromText => From?.ToString("dd-MMM-yyyy") ?? "today";
    public string ToText => To?.ToString("dd-MMM-yyyy") ?? "ongoing";
    public string Status => Problem ?? "Ready";
}
