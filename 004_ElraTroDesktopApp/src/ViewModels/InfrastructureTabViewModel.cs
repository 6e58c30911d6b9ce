using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Core.Backup;
using BranoRel.Application.Features.Companies.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>A single line of health text.</summary>
public sealed record HealthLine(string Text);

/// <summary>One weekday slot of the seven-day local backup — Monday…Sunday.</summary>
public sealed partial class DailySlotRow : ObservableObject
{
    public required WeeklyBackupSlot Slot { get; init; }

    /// <summary>True when this is today's weekday slot.</summary>
    public bool IsToday { get; init; }

    /// <summary>
    /// For example, a Monday slot that is today reads "Monday (today)".
    /// </summary>
    public string Day => Slot.DayName + (IsToday ? " (today)" : "");
    public string Taken => Slot.TakenAt?.ToString("dd-MMM-yyyy hh:mm tt", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>The last voucher entry the company database recorded when this
    /// copy was taken — so the user can see how current each day's backup is.</summary>
    public string LastTransaction => Slot.Exists
        ? Slot.LastTransactionUtc is { } whenUtc
            ? "Last entry " + whenUtc.ToLocalTime().ToString("dd-MMM hh:mm tt", CultureInfo.InvariantCulture)
            : Slot.Vouchers is 0 ? "No vouchers" : "—"
        : "";
    /// <summary>Result of pressing Check on this local copy. Empty until tested.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CheckGood), nameof(CheckBad))]
    private string _checkResult = string.Empty;

    /// <summary>
    /// Starts true so a row with no result yet is not flagged bad; CheckGood and CheckBad both stay
    /// false until CheckResult is non-empty, so setting the text alone decides whether a badge
    /// shows.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CheckGood), nameof(CheckBad))]
    private bool _checkOk = true;

    /// <summary>The copy verified.</summary>
    public bool CheckGood => CheckOk && CheckResult.Length > 0;
    /// <summary>The copy failed verification.</summary>
    public bool CheckBad => !CheckOk && CheckResult.Length > 0;

    /// <summary>
    /// Missing slots show no size rather than a formatted zero.
    /// </summary>
    public string Size => Slot.Exists ? WeeklyBackupStore.Size(Slot.SizeBytes) : "";
    /// <summary>
    /// A health text on the slot wins; otherwise an existing copy shows blank and a missing one
    /// shows "No backup yet".
    /// </summary>
    public string Health => Slot.Health ?? (Slot.Exists ? "" : "No backup yet");
    public bool Exists => Slot.Exists;
}

/// <summary>One backup file on the server — shown beside the local copies.</summary>
public sealed partial class ServerBackupRow : ObservableObject
{
    /// <summary>
    /// The row reads straight from the DTO, so every display property reflects the file it was
    /// built with.
    /// </summary>
    public ServerBackupRow(ScheduledBackupFileDto file) => File = file;

    public ScheduledBackupFileDto File { get; }

    public string FileName => File.FileName;
    /// <summary>
    /// CreatedAtUtc is forced to Utc kind before ToLocalTime; with Unspecified kind ToLocalTime
    /// would treat it as local time already and shift it the wrong way.
    /// </summary>
    public string Created => DateTime.SpecifyKind(File.CreatedAtUtc, DateTimeKind.Utc).ToLocalTime().ToString("dd-MMM-yyyy hh:mm tt", CultureInfo.InvariantCulture);

    /// <summary>The last voucher entry this server backup recorded.</summary>
    public string LastTransaction =>
        DataSecureText.When(File.LastTransactionAtUtc) is { } text
            ? "Last entry " + text
            : File.VoucherCount is 0 ? "No vouchers" : "";

    /// <summary>Result of pressing Check on this server backup.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CheckGood), nameof(CheckBad))]
    private string _checkResult = string.Empty;

    /// <summary>
    /// Same rule as the local rows: neither badge shows while CheckResult is empty, whatever
    /// CheckOk holds.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CheckGood), nameof(CheckBad))]
    private bool _checkOk = true;

    public bool CheckGood => CheckOk && CheckResult.Length > 0;
    public bool CheckBad => !CheckOk && CheckResult.Length > 0;
}
