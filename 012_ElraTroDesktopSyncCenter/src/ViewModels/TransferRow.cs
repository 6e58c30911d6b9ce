/*
 * Wraps a staged transfer and its item lines for display, deriving direction, totals and status
 * text from them.
 */
using ElraTro.Desktop.SyncCenter.Services;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

public sealed class TransferRow
{
    public required StagedTransfer Transfer { get; init; }
    public required IReadOnlyList<TransferItemInput> Lines { get; init; }
    public string Reference => Transfer.TransferNumber;
    /// <summary>
    /// Any direction other than the exact text "Outward", including null, is shown as receive.
    /// </summary>
    public string Direction => Transfer.Direction == "Outward" ? "Send (outward)" : "Receive (inward)";
    public string Counterpart => (Transfer.Direction == "Outward" ? "To " : "From ") + Transfer.CounterpartName;
    /// <summary>
    /// Counts the lines and sums their requested quantities; lines of 2 and 1.5 give "2 item(s),
    /// qty 3.5".
    /// </summary>
    public string Items => $"{Lines.Count} item(s), qty {Lines.Sum(l => l.RequestedQuantity):0.###}";
    /// <summary>
    /// Sums quantity times rate over all lines: 2×10 plus 1.5×4 gives "26.00".
    /// </summary>
    public string Value => Lines.Sum(l => l.RequestedQuantity * l.Rate).ToString("N2");
    public string Received => Transfer.ReceivedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm");
    /// <summary>
    /// Any status not listed here is shown as withdrawn at HQ.
    /// </summary>
    public string Status => Transfer.Status switch
    {
        StagedTransferStatus.Received => "New - import to ERP",
        StagedTransferStatus.ImportedToErp => "In ERP voucher entry - waiting to be saved",
        StagedTransferStatus.SavedInErp => "Saved as " + Transfer.ErpVoucherNumber + " - reporting to HQ",
        StagedTransferStatus.Completed => "Done (" + Transfer.ErpVoucherNumber + ")",
        _ => "Withdrawn at HQ"
    };
    public string Message => Transfer.StatusMessage ?? string.Empty;
    public bool CanImport => Transfer.Status == StagedTransferStatus.Received;
}
