/*
 * Partial change hooks for the view model's generated observable properties: each keeps dependent
 * state in step when its property changes. Some rebuild bound collections from the new value
 * (connection steps, package preview rows, transfer lines). Others raise notifications for
 * computed properties, start a refresh, or update startup registration. The package preview is the
 * only asynchronous hook; it reads `_engine` and `_settings` and uses the current
 * `SelectedPackage` to drop results that arrive after the selection has changed.
 */
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Core.Sync;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using ElraTro.Desktop.SyncCenter.Services;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

public partial class MainViewModel : ObservableObject
{
    partial void OnConnectionProblemChanged(HqAuthProblem? value)
    {
        // The list is cleared even when the new value is null, so steps from an earlier problem
        // never linger; steps ["Sign in", "Retry"] become "1. Sign in" and "2. Retry".
        ConnectionSteps.Clear();
        if (value is not null)
        {
            for (var i = 0; i < value.Steps.Count; i++)
            {
                ConnectionSteps.Add($"{i + 1}. {value.Steps[i]}");
            }
        }

        // These computed properties are raised by hand so that bindings re-read them whenever the
        // problem changes.
        OnPropertyChanged(nameof(HasConnectionProblem));
        OnPropertyChanged(nameof(ConnectionProblemTitle));
        OnPropertyChanged(nameof(ConnectionProblemReason));
        OnPropertyChanged(nameof(ConnectionProblemHqSaid));
        OnPropertyChanged(nameof(HasConnectionProblemHqSaid));
        OnPropertyChanged(nameof(ConnectionNeedsReconnect));
    }

    /// <summary>
    /// Reconnect-open and enrolment changes both go through RaiseEnrolForm.
    /// </summary>
    partial void OnIsReconnectOpenChanged(bool value) => RaiseEnrolForm();

    partial void OnIsEnrolledChanged(bool value) => RaiseEnrolForm();

    partial void OnBannerTextChanged(string? value) => OnPropertyChanged(nameof(HasBanner));

    /// <summary>
    /// async void handler: exceptions escape to the UI context, so the whole preview body stays
    /// inside try/catch; a preview that finishes after the selection has moved on is discarded.
    /// </summary>
    async partial void OnSelectedPackageChanged(PackageRow? value)
    {
        // The old preview is cleared before the early return, so deselecting a package or being
        // unenrolled leaves no rows from the previous package.
        PackagePreview.Clear();
        PackagePreviewSummary = string.Empty;
        if (value is null || _engine is null || !IsEnrolled)
        {
            return;
        }

        try
        {
            var rows = await _engine.PreviewPackageAsync(_settings, value.Package, CancellationToken.None);
            if (!ReferenceEquals(SelectedPackage, value))
            {
                return;
            }
            foreach (var r in rows)
            {
                PackagePreview.Add(r);
            }

            // The Skip clause appears only when some row is skipped: 2 New, 1 Update, 0 Unchanged
            // and no Skip gives "...2 new, 1 updated, 0 already up to date."
            PackagePreviewSummary = value.Package.Status == StagedPackageStatus.Imported
                ? $"Imported {value.Package.ImportedAtUtc?.ToLocalTime():dd-MM-yyyy HH:mm}: {value.Package.StatusMessage}"
                : $"Checksum verified. If imported now: {rows.Count(r => r.Action == MasterImportAction.New)} new, " +
                  $"{rows.Count(r => r.Action == MasterImportAction.Update)} updated, " +
                  $"{rows.Count(r => r.Action == MasterImportAction.Unchanged)} already up to date" +
                  $"{(rows.Any(r => r.Action == MasterImportAction.Skip) ? $", {rows.Count(r => r.Action == MasterImportAction.Skip)} skipped." : ".")}";
        }
        catch (Exception ex)
        {
            // An error is shown only when the failing package is still the selected one.
            if (ReferenceEquals(SelectedPackage, value))
            {
                PackagePreviewSummary = Inner(ex).Message;
            }
        }
    }

    /// <summary>
    /// The refresh task is discarded, so this handler does not wait for it to finish.
    /// </summary>
    partial void OnShowImportedPackagesChanged(bool value) => _ = RefreshAllAsync();

    partial void OnSelectedTransferChanged(TransferRow? value)
    {
        TransferLines.Clear();
        if (value is null)
        {
            return;
        }

        foreach (var line in value.Lines)
        {
            // The quantity drops trailing zeros ("0.###"), so 2.5 shows as "2.5". The line total
            // is quantity times rate, so 2.5 × 10 shows as "25.00".
            TransferLines.Add(new TransferLineRow(
                line.ItemName, line.ItemCode, line.Unit,
                line.RequestedQuantity.ToString("0.###"),
                line.Rate.ToString("N2"),
                (line.RequestedQuantity * line.Rate).ToString("N2")));
        }
    }

    partial void OnShowImportedTransfersChanged(bool value) => _ = RefreshAllAsync();

    partial void OnStartWithWindowsChanged(bool value)
    {
        // Any exception from the registration call is swallowed, and the property keeps its new
        // value either way.
        try
        {
            StartupRegistration.Set(value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both this hook and the backup-selection hook recompute whether a restore is possible.
    /// </summary>
    partial void OnCanRebuildChanged(bool value) => UpdateCanRestoreDataSafe();

    partial void OnSelectedDataSafeBackupChanged(DataSafeBackupRow? value) => UpdateCanRestoreDataSafe();

    partial void OnIsOnHoldChanged(bool value)
    {
        OnPropertyChanged(nameof(HoldBackground));
        OnPropertyChanged(nameof(HoldBorder));
    }

    partial void OnIsLockedChanged(bool value)
    {
        if (value)
        {
            // Locking cancels any pending exit confirmation.
            IsConfirmingExit = false;
        }
    }

    partial void OnSignInErrorChanged(string? value) => OnPropertyChanged(nameof(HasSignInError));

    partial void OnIsSigningInChanged(bool value) => OnPropertyChanged(nameof(CanSignIn));
}
