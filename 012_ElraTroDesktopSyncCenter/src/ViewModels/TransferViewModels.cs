using System;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core;
using ElraTro.Desktop.SyncCenter.Services;
using ElraTro.Desktop.SyncCenter.Views;
using BranoRel.Application.Features.BranchSync.DataSafe;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

/// <summary>Row in the export preview's line grid.</summary>
public sealed record TransferLineRow(
	string Item,
	string Code,
	string Unit,
	string Quantity,
	string Rate,
	string Amount);

/// <summary>Row in the outbox-problems list.</summary>
public sealed record OutboxProblemRow(string Voucher, string Error, string At);

/// <summary>Row in the submission-log console.</summary>
public sealed record LogRow(string At, string Level, string Message);

/// <summary>
/// One row in the Data Safe restore list. The time it was taken is always rendered in
/// the user's local zone.
/// </summary>
public sealed class DataSafeBackupRow
{
	public required DataSafeBackupDto Backup { get; init; }
	/// <summary>
	/// Converted from UTC to the machine's current zone at read time, so the same backup shows a
	/// different clock time on machines in other zones.
	/// </summary>
	public string Taken => Backup.TakenAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm");
	/// <summary>
	/// Segments are joined with a spaced middle dot; the "last dated" part is appended only when
	/// LastVoucherDate has a value.
	/// </summary>
	public string Text => $"{Taken}  ·  {DataSafeService.Mb(Backup.SizeBytes)}  ·  {Backup.Vouchers} voucher(s)"
		+ (Backup.LastVoucherDate is { } last ? $", last dated {last:dd-MM-yyyy}" : "")
		+ $"  ·  from {Backup.DeviceName}";
	/// <summary>
	/// Returning Text lets a list or combo box show the row without a data template.
	/// </summary>
	public override string ToString() => Text;
}

public sealed record RestoreMonthView(
	string Month,
	int HqCount,
	int HereCount,
	string HqAmount,
	string HereAmount,
	bool Matches)
{
	public string Status => Matches ? "Matches" : "Differs";
	public IBrush StatusColor => Matches ? MainViewModel.OkBrush : MainViewModel.BadBrush;
	/// <summary>
	/// Head office count first, then this machine's, e.g. "12 / 11".
	/// </summary>
	public string CountText => $"{HqCount} / {HereCount}";
}

public sealed record RestoreFindingView(
	string Kind,
	string Voucher,
	string Date,
	string Amount,
	string Action);
