/*
 * Gives every field of the Sync Center view model a starting value, so bound text starts as an
 * empty string or a fixed message and every list starts as an empty collection before any data
 * loads. The brushes, the version text and the time spans are static, so they are made once and
 * shared by every instance. Three SemaphoreSlim gates are created here for the sync cycle, the
 * data-safe backups and the Tally work, and each admits one holder at a time. The licence monitor
 * is built last among the service objects, from the version text read off the assembly.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core;
using ElraTro.Desktop.SyncCenter.Services;
using ElraTro.Desktop.SyncCenter.Views;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using BranoRel.Persistence;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

/// <summary>
/// The whole Sync Center: synced masters (HQ → here, with preview), transfers, and
/// the Outbox (what is still on its way to HQ and whether it applied).
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private static readonly TimeSpan RefusedRetryInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Placeholder company entry; its text is what a list shows, because CompanyOption.ToString
    /// returns Name.
    /// </summary>
    private static readonly CompanyOption NoCompanyYet = new(Guid.Empty, "(none yet - this PC will be recovered from HQ)");
    private static readonly string SyncCenterVersion =
        typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Parsed once at type load and shared by every instance; the two internal brushes can also be
    /// used by other classes in this assembly.
    /// </summary>
    internal static readonly IBrush OkBrush = Brush.Parse("#166534");
    internal static readonly IBrush BadBrush = Brush.Parse("#B91C1C");
    private static readonly IBrush HoldBg = Brush.Parse("#FEF2F2");
    private static readonly IBrush HoldLine = Brush.Parse("#EF4444");
    private static readonly IBrush OkBg = Brush.Parse("#ECFDF5");
    private static readonly IBrush OkLine = Brush.Parse("#10B981");

    /// <summary>Locks Sync Center after this much idle time (a clerk walking away).</summary>
    public static readonly TimeSpan IdleLockAfter = TimeSpan.FromMinutes(10);

    public MainViewModel()
    {
        // The earliest possible value, so any comparison with the current time finds this moment
        // already passed.
        _nextAutomaticTryUtc = DateTimeOffset.MinValue;
        _connectionTestText = string.Empty;
        ConnectionSteps = new ObservableCollection<string>();
        _settings = new SyncCenterSettings();
        // One slot, so a second caller has to wait or give up until the current holder releases
        // it.
        _cycleGate = new SemaphoreSlim(1, 1);
        _title = "ElraTro Sync Center";
        _branchText = "Not enrolled";
        _hqText = string.Empty;
        _statusText = "Starting...";
        _lastSyncText = "Never";
        _databaseText = string.Empty;
        Packages = new ObservableCollection<PackageRow>();
        PackagePreview = new ObservableCollection<MasterImportPreviewRow>();
        _packagePreviewSummary = string.Empty;
        _mastersTabHeader = "Masters from HQ";
        _packagesListText = string.Empty;
        Transfers = new ObservableCollection<TransferRow>();
        TransferLines = new ObservableCollection<TransferLineRow>();
        _vouchersTabHeader = "Vouchers / transfers";
        _transfersListText = string.Empty;
        OutboxProblems = new ObservableCollection<OutboxProblemRow>();
        _outboxText = string.Empty;
        // Builds April 1 of the current financial year: from April onward it is this year's April
        // 1, and in January to March it is the previous year's. The DateTime has unspecified kind,
        // so the offset comes from the local time zone.
        _backfillFrom = new DateTimeOffset(new DateTime(
            DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1));
        Log = new ObservableCollection<LogRow>();
        Companies = new ObservableCollection<CompanyOption>();
        _enrollHqUrl = string.Empty;
        _enrollHqCompanyId = string.Empty;
        _enrollBranchCode = string.Empty;
        _enrollCode = string.Empty;
        _sendExistingOnEnroll = true;
        _enrollmentText = string.Empty;
        _intervalSeconds = 60m;
        RecoveryFacts = new ObservableCollection<string>();
        RecoveryNotes = new ObservableCollection<string>();
        RecoveryResults = new ObservableCollection<string>();
        _recoveryStatus = "Click 'Check with HQ' to see what HQ can restore. Nothing is changed by checking.";
        _recoveryReason = string.Empty;
        _recoveryConfirmCode = string.Empty;
        _recoveryProgress = string.Empty;
        // A gate separate from the cycle gate, so a backup and a sync cycle can hold their own
        // gates at the same time.
        _dataSafeGate = new SemaphoreSlim(1, 1);
        _dataSafeEnabled = true;
        _dataSafeIntervalHours = 4;
        _dataSafeLastText = "No backup yet.";
        _dataSafeLastOk = true;
        _dataSafeNextText = string.Empty;
        _dataSafeProgress = string.Empty;
        DataSafeBackups = new ObservableCollection<DataSafeBackupRow>();
        _dataSafeRestoreText = string.Empty;
        _erpDatabaseText = string.Empty;
        _erpSignature = string.Empty;
        // Static fields are set before any constructor runs, so SyncCenterVersion already holds
        // its value when it is passed here.
        _license = new ElraTro.Licensing.LicenseMonitor("SyncCenter", SyncCenterVersion, null, null);
        _licenseText = "checking...";
        RestoreMonths = new ObservableCollection<RestoreMonthView>();
        RestoreFindings = new ObservableCollection<RestoreFindingView>();
        RestoreProblems = new ObservableCollection<string>();
        _holdTitle = "Not checked yet";
        _holdDetail = "Sync Center checks this branch's books against HQ by itself after a restore, and you can check at any time.";
        _restoreProgress = string.Empty;
        _restoreSummary = string.Empty;
        _restoreReportPath = string.Empty;
        _overrideEmail = string.Empty;
        _overridePassword = string.Empty;
        _overrideReason = string.Empty;
        // The view model starts locked, with the sign-in name, password and signed-in user all
        // empty.
        _isLocked = true;
        _signInName = string.Empty;
        _signInPassword = string.Empty;
        _signedInAs = string.Empty;
        TallyExports = new ObservableCollection<TallyExportRow>();
        _tallyUrl = "http://localhost:9000";
        _tallyStatus = "Tally exports are set up at HQ: Utilities > App Connect > Tally.";
        _tallyGate = new SemaphoreSlim(1, 1);
    }
}
