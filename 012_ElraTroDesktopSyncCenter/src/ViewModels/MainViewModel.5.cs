/*
 * Holds the main window's observable state as private fields marked with [ObservableProperty]. The
 * CommunityToolkit.Mvvm source generator turns each field into a public property, for example
 * _statusText becomes StatusText, which raises PropertyChanged when its value changes so that
 * bound views refresh. The string fields start with text that is shown until other members of the
 * class assign new values.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Code and bindings should use the generated StatusText property, because writing _statusText
    /// directly skips the change notification and views would keep the old text.
    /// </summary>
    [ObservableProperty]
    private string _statusText = "Checking Sync Service...";

    [ObservableProperty]
    private string _lastSyncText = $"Last sync: {("(none)" == "" ? "(none)" : "(none)")}";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isReady;

    [ObservableProperty]
    private bool _isEnrolled;

    [ObservableProperty]
    private bool _hasCredential;

    /// <summary>
    /// Nullable, so the banner text starts as null rather than an empty string.
    /// </summary>
    [ObservableProperty]
    private string? _bannerText;

    [ObservableProperty]
    private bool _bannerIsError;

    [ObservableProperty]
    private int _selectedTab;

    [ObservableProperty]
    private string _databaseText = "Database: (unknown)";

    /// <summary>
    /// Starts as null, so no package is selected until one is assigned.
    /// </summary>
    [ObservableProperty]
    private PackageRow? _selectedPackage;

    [ObservableProperty]
    private string _packagePreviewSummary = "Select a package to see its counts and last activity.";

    [ObservableProperty]
    private string _mastersTabHeader = "Masters";

    [ObservableProperty]
    private bool _showImportedPackages;

    [ObservableProperty]
    private string _packagesListText = "No packages.";

    [ObservableProperty]
    private TransferRow? _selectedTransfer;

    [ObservableProperty]
    private string _vouchersTabHeader = "Transfers";

    [ObservableProperty]
    private bool _showImportedTransfers;

    [ObservableProperty]
    private string _transfersListText = "No transfers.";

    [ObservableProperty]
    private string _outboxText = "Awaiting Sync Service...";

    /// <summary>
    /// Nullable, so no start date is set until one is assigned.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _backfillFrom;

    [ObservableProperty]
    private CompanyOption? _selectedCompany;

    [ObservableProperty]
    private string _enrollHqUrl = "";

    [ObservableProperty]
    private string _enrollHqCompanyId = "";

    [ObservableProperty]
    private string _enrollBranchCode = "";

    [ObservableProperty]
    private string _enrollCode = "";

    [ObservableProperty]
    private bool _sendExistingOnEnroll;

    [ObservableProperty]
    private string _enrollmentText = "Not enrolled.";

    [ObservableProperty]
    private bool _startWithWindows;

    /// <summary>
    /// Nullable decimal, so the interval starts as null rather than zero.
    /// </summary>
    [ObservableProperty]
    private decimal? _intervalSeconds;

    [ObservableProperty]
    private string _recoveryStatus = "No unrecovered local data is visible.";

    [ObservableProperty]
    private string _recoveryReason = "{explain source system, data owner, and required human decision}";

    [ObservableProperty]
    private string _recoveryConfirmCode = "";

    /// <summary>
    /// Starts false, as every bool field in this class does, since none of them is given an initial
    /// value.
    /// </summary>
    [ObservableProperty]
    private bool _recoveryUnderstood;

    [ObservableProperty]
    private string _recoveryProgress = "";
}
