/*
 * Wraps a sync inbox voucher DTO as read-only display properties for the inbox list, computing the
 * direction text and date from it on each read.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.Setup;
using ElraTro.Desktop.Sync;
using BranoRel.Application.Features.BranchSync.Inbox;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One unread vouchers-sync row, presented for the inbox list.</summary>
public sealed class SyncInboxRow
{
    public required SyncInboxVoucherDto Dto { get; init; }

    public string ReferenceNumber => Dto.ReferenceNumber;
    /// <summary>
    /// Only the Kind value "TransferOut" counts as outward; any other Kind, including unknown ones,
    /// is shown as inward with a "From " prefix.
    /// </summary>
    public string SourceBranchName => (Dto.Kind == "TransferOut" ? "To " : "From ") + Dto.SourceName;
    public string KindText => Dto.Kind == "TransferOut" ? "Outward transfer" : "Inward transfer";
    public DateTime VoucherDate => Dto.DocumentDate.ToDateTime(TimeOnly.MinValue);
    public int ItemCount => Dto.Lines.Count;
    public decimal TotalAmount => Dto.TotalAmount;
}
