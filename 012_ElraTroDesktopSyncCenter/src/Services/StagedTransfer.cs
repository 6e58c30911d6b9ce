namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>One row of dbo.StagedTransfers: a stock transfer between branches offered by HQ.</summary>
public sealed record StagedTransfer(
    Guid Id,
    string TransferNumber,
    string Direction,
    string CounterpartName,
    string LinesJson,
    string? Notes,
    string? DispatchVoucherNumber,
    DateTimeOffset ReceivedAtUtc,
    StagedTransferStatus Status,
    Guid? InboxId,
    string? ErpVoucherNumber,
    string? StatusMessage);
