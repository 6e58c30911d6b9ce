/*
 * Drives a recycle bin screen for the active company: it loads deleted vouchers, ledgers and other
 * masters from the client, then restores, permanently deletes or empties them. Each restore or
 * purge command captures the selected item and company id and hands lambdas to RestoreAsync or
 * PurgeAsync. Those helpers ask the user through Confirm, call the server, and remove the item
 * from its local list only on success. IsLoading and StatusMessage are shared by every command.
 * The view must set Confirm, because without it every question counts as declined, so nothing is
 * restored, purged or emptied.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.RecycleBin.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class RecycleBinViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Used only by Back to return to the dashboard.
    /// </summary>
    private readonly MainWindowViewModel _mainViewModel;

    [ObservableProperty]
    private ObservableCollection<RecycleBinVoucherDto> _vouchers = new();

    [ObservableProperty]
    private ObservableCollection<RecycleBinLedgerDto> _ledgers = new();

    [ObservableProperty]
    private ObservableCollection<RecycleBinMasterDto> _masters = new();

    [ObservableProperty]
    private RecycleBinVoucherDto? _selectedVoucher;

    [ObservableProperty]
    private RecycleBinLedgerDto? _selectedLedger;

    [ObservableProperty]
    private RecycleBinMasterDto? _selectedMaster;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Called with a title, a message and the confirm-button text, and should complete with true
    /// when the user agrees.
    /// </summary>
    public Func<string, string, string, Task<bool>>? Confirm { get; set; }

    public RecycleBinViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
    {
        _client = client;
        _settings = settings;
        _mainViewModel = mainViewModel;
    }

    /// <summary>
    /// A missing setting becomes Guid.Empty, which every command treats as a signal to do nothing.
    /// </summary>
    private Guid GetCompanyId() => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

    /// <summary>
    /// With no Confirm handler this answers false, so informational dialogs are skipped and every
    /// confirmation counts as a refusal.
    /// </summary>
    private Task<bool> AskAsync(string title, string message, string yes)
        => Confirm?.Invoke(title, message, yes) ?? Task.FromResult(false);

    [RelayCommand]
    public async Task LoadRecycleBinAsync()
    {
        var companyId = GetCompanyId();
        // Without a company it returns silently, leaving the lists and status as they were.
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        StatusMessage = "Loading recycle bin...";
        try
        {
            var data = await _client.RecycleBin.GetRecycleBinAsync(companyId);
            // It assigns new collections instead of clearing the old ones, so the generated
            // properties raise change notifications and bound lists rebind.
            Vouchers = new ObservableCollection<RecycleBinVoucherDto>(data.Vouchers);
            Ledgers = new ObservableCollection<RecycleBinLedgerDto>(data.Ledgers);
            // A null Masters list in the response is shown as an empty list.
            Masters = new ObservableCollection<RecycleBinMasterDto>(data.Masters ?? Array.Empty<RecycleBinMasterDto>());
            StatusMessage = $"Recycle bin: {Vouchers.Count} vouchers, {Ledgers.Count} ledgers, {Masters.Count} other masters.";
        }
        catch (Exception ex)
        {
            // On failure the lists keep their previous contents, and only the status changes.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The header depends on blocked first and then on the warning count. Warnings are then sorted
    /// as Danger, then Warning, then everything else, and OrderBy keeps server order within each
    /// group. Info lines get no prefix. For example, "voucher 12" with warnings Info "a" and Danger
    /// "b" gives "Restoring voucher 12 will affect your data:", then "• Danger: b", then "• a".
    /// </summary>
    internal static string ImpactText(string what, bool blocked, System.Collections.Generic.IReadOnlyList<RestoreImpactWarningDto> warnings)
    {
        var b = new StringBuilder();
        if (blocked)
        {
            b.AppendLine($"{what} cannot be restored yet:");
        }
        else if (warnings.Count == 0)
        {
            b.AppendLine($"Restore {what}? Nothing else changes.");
        }
        else
        {
            b.AppendLine($"Restoring {what} will affect your data:");
        }

        foreach (var w in warnings.OrderBy(w => w.Severity == "Danger" ? 0 : w.Severity == "Warning" ? 1 : 2))
        {
            b.AppendLine($"• {(w.Severity == "Info" ? "" : w.Severity + ": ")}{w.Message}");
        }
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return b.ToString().TrimEnd();
    }

    /// <summary>
    /// It fetches the impact, builds the text, and then stops if the restore is blocked. Otherwise
    /// it asks for confirmation and only then calls restore. removeFromList runs only when the
    /// server reports success.
    /// </summary>
    private async Task RestoreAsync(string what, Func<Task<(bool blocked, System.Collections.Generic.IReadOnlyList<RestoreImpactWarningDto> warnings)>> impact, Func<Task<RestoreResultDto>> restore, Action removeFromList)
    {
        IsLoading = true;
        try
        {
            var (blocked, warnings) = await impact();
            var message = ImpactText(what, blocked, warnings);

            if (blocked)
            {
                // Environment.NewLine is never null, so the pattern always matches, and the
                // multi-line text is flattened to one line for the status.
                StatusMessage = System.Environment.NewLine is string nl ? message.Replace(nl, " ") : message;
                // A blocked restore only informs the user, so the answer is ignored.
                await AskAsync("Cannot restore", message, "OK");
                return;
            }

            var yes = await AskAsync("Restore from the Recycle Bin?", message, "Yes, restore");
            if (!yes) { StatusMessage = "Restore cancelled."; return; }

            // This passes acknowledgeWarnings as true, because the user has just confirmed after
            // seeing those warnings.
            var result = await restore();
            if (!result.Success) { StatusMessage = "Not restored: " + result.Message; return; }

            // A failed result or an exception leaves the item in its list.
            removeFromList();
            StatusMessage = $"Restored {what}. {result.Message}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Restore failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task RestoreVoucherAsync()
    {
        // The selection is captured before any await, so every lambda acts on this item even if
        // the selection changes while a dialog is open.
        var v = SelectedVoucher;
        var companyId = GetCompanyId();
        if (v == null || companyId == Guid.Empty) return;

        await RestoreAsync(
            $"voucher {v.VoucherNumber}",
            async () =>
            {
                var impact = await _client.RecycleBin.GetVoucherRestoreImpactAsync(companyId, v.Id);
                return (impact.HasBlockingCollision, impact.Warnings);
            },
            () => _client.RecycleBin.RestoreVoucherAsync(companyId, v.Id, acknowledgeWarnings: true),
            () =>
            {
                Vouchers.Remove(v);
                SelectedVoucher = null;
            });
    }

    [RelayCommand]
    public async Task RestoreLedgerAsync()
    {
        var l = SelectedLedger;
        var companyId = GetCompanyId();
        if (l == null || companyId == Guid.Empty) return;

        await RestoreAsync(
            $"ledger '{l.Name}'",
            async () =>
            {
                // Ledgers go through the master endpoints with the fixed kind "ledger".
                var impact = await _client.RecycleBin.GetMasterRestoreImpactAsync(companyId, "ledger", l.Id);
                return (impact.HasBlockingCollision, impact.Warnings);
            },
            () => _client.RecycleBin.RestoreMasterAsync(companyId, "ledger", l.Id, acknowledgeWarnings: true),
            () =>
            {
                Ledgers.Remove(l);
                SelectedLedger = null;
            });
    }

    [RelayCommand]
    public async Task RestoreMasterAsync()
    {
        var m = SelectedMaster;
        var companyId = GetCompanyId();
        if (m == null || companyId == Guid.Empty) return;

        await RestoreAsync(
            $"{m.KindLabel} '{m.Name}'",
            async () =>
            {
                // Other masters pass their own Kind, so one command serves every master type in
                // the list.
                var impact = await _client.RecycleBin.GetMasterRestoreImpactAsync(companyId, m.Kind, m.Id);
                return (impact.HasBlockingCollision, impact.Warnings);
            },
            () => _client.RecycleBin.RestoreMasterAsync(companyId, m.Kind, m.Id, acknowledgeWarnings: true),
            () =>
            {
                Masters.Remove(m);
                SelectedMaster = null;
            });
    }
    /// <summary>
    /// Confirmation comes before IsLoading is set, so no busy state shows while the dialog is open.
    /// There is no impact preview here, and an in-use item comes back as an unsuccessful result.
    /// </summary>
    private async Task PurgeAsync(string what, Func<Task<RestoreResultDto>> purge, Action removeFromList)
    {
        var yes = await AskAsync(
            $"Delete permanently?",
            $"Delete {what} permanently? It is removed from the Recycle Bin for good and cannot be restored. "
            + "Anything that still uses it is protected - the delete is refused in that case.",
            "Yes, delete permanently");
        if (!yes) return;

        IsLoading = true;
        try
        {
            var result = await purge();
            if (!result.Success) { StatusMessage = "Not deleted: " + result.Message; return; }

            removeFromList();
            StatusMessage = $"Deleted {what} permanently.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Not deleted: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task PurgeVoucherAsync()
    {
        var v = SelectedVoucher;
        var companyId = GetCompanyId();
        if (v == null || companyId == Guid.Empty) return;
        // The captured v is used both for the call and for removal from the list.
        await PurgeAsync($"voucher {v.VoucherNumber}",
            () => _client.RecycleBin.PurgeVoucherAsync(companyId, v.Id),
            () => { Vouchers.Remove(v); SelectedVoucher = null; });
    }

    [RelayCommand]
    public async Task PurgeLedgerAsync()
    {
        var l = SelectedLedger;
        var companyId = GetCompanyId();
        if (l == null || companyId == Guid.Empty) return;
        await PurgeAsync($"ledger '{l.Name}'",
            () => _client.RecycleBin.PurgeMasterAsync(companyId, "ledger", l.Id),
            () => { Ledgers.Remove(l); SelectedLedger = null; });
    }

    [RelayCommand]
    public async Task PurgeMasterAsync()
    {
        var m = SelectedMaster;
        var companyId = GetCompanyId();
        if (m == null || companyId == Guid.Empty) return;
        await PurgeAsync($"{m.KindLabel} '{m.Name}'",
            () => _client.RecycleBin.PurgeMasterAsync(companyId, m.Kind, m.Id),
            () => { Masters.Remove(m); SelectedMaster = null; });
    }

    /// <summary>
    /// The kept list shows at most 15 entries. For example, 18 kept items give 15 bullet lines plus
    /// "• ...and 3 more".
    /// </summary>
    internal static string EmptyPreviewText(EmptyRecycleBinResultDto p)
    {
        var b = new StringBuilder();
        b.AppendLine($"{p.VouchersRemoved} voucher(s) and {p.MastersRemoved} master(s) will be removed for good. "
                   + "This cannot be undone - take a backup first.");

        if (p.Kept.Count > 0)
        {
            b.AppendLine();
            b.AppendLine($"{p.Kept.Count} will stay in the Recycle Bin:");
            foreach (var k in p.Kept.Take(15))
            {
                b.AppendLine($"• {k.KindLabel} '{k.Name}': {k.Reason}");
            }
            if (p.Kept.Count > 15) b.AppendLine($"• ...and {p.Kept.Count - 15} more");
        }
        return b.ToString().TrimEnd();
    }

    [RelayCommand]
    public async Task EmptyRecycleBinAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        string message;
        try
        {
            // Ask the server what would happen before destroying anything.
            var preview = await _client.RecycleBin.EmptyRecycleBinAsync(companyId, dryRun: true);
            // When nothing can be removed, only an informational dialog is shown. The finally
            // block still clears IsLoading.
            if (preview.VouchersRemoved + preview.MastersRemoved == 0)
            {
                // The wording depends on whether anything is left at all or whether everything
                // left is still in use.
                StatusMessage = preview.Kept.Count == 0
                    ? "The Recycle Bin is already empty."
                    : "Nothing can be removed - everything left is still in use.";
                await AskAsync("Empty Recycle Bin", EmptyPreviewText(preview), "OK");
                return;
            }

            // This shows the same preview text as the confirmation.
            var yes = await AskAsync("Empty Recycle Bin?", EmptyPreviewText(preview), "Empty Recycle Bin");
            if (!yes) return;

            // This second call does the real removal, and its counts, not the preview's, are
            // reported.
            var result = await _client.RecycleBin.EmptyRecycleBinAsync(companyId, dryRun: false);
            message = $"Removed for good: {result.VouchersRemoved} voucher(s), {result.MastersRemoved} master(s)."
                          + (result.Kept.Count > 0 ? $" {result.Kept.Count} kept because they are still in use." : "");
        }
        catch (Exception ex)
        {
            // Returning here skips the reload, so the error message stays visible.
            StatusMessage = "Could not empty the Recycle Bin: " + ex.Message;
            return;
        }
        finally
        {
            IsLoading = false;
        }

        // The reload happens after the finally block and sets its own IsLoading and status. The
        // summary is therefore written afterwards so it replaces the reload's status. Every path
        // that reaches this point has assigned message.
        await LoadRecycleBinAsync();
        StatusMessage = message;
    }

    [RelayCommand]
    public void Back()
    {
        // The null-conditional call makes Back do nothing when no main view model was supplied.
        _mainViewModel?.NavigateToDashboard();
    }
}
