/*
 * Backs the app's update dialog with observable state and commands that delegate all version,
 * feed, check, download and install work to the injected update service. A check stores its
 * result, which a later download-and-apply call requires before it will stage an installer and
 * hand it to the service. Status text, progress and the checking, available, up-to-date,
 * downloading and ready-to-install flags are reset and set along the way for the view to bind to.
 * Feed editing and the close request are separate small commands.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Updates;
using BranoRel.Application.Features.SystemUpdates.Release;
using ElraTro.Desktop.App.Views;

namespace ElraTro.Desktop.App.ViewModels
{
    public partial class AppUpdateViewModel : ViewModelBase
    {
        private readonly IAppUpdateService _updateService;

        /// <summary>
        /// Both version fields start from AppInfo.Version, but the constructor overwrites them with
        /// the service's own current version.
        /// </summary>
        [ObservableProperty] private string _currentVersion = ElraTro.Desktop.App.Infrastructure.AppInfo.Version;
        [ObservableProperty] private string _latestVersion = ElraTro.Desktop.App.Infrastructure.AppInfo.Version;
        [ObservableProperty] private bool _isChecking;
        [ObservableProperty] private bool _isUpdateAvailable;
        [ObservableProperty] private bool _isUpToDate;
        [ObservableProperty] private string _releaseNotes = string.Empty;
        [ObservableProperty] private string _releaseDateText = string.Empty;
        [ObservableProperty] private string _statusMessage = "Click 'Check for Updates' to search for new versions.";
        [ObservableProperty] private string _updateFeedSource = string.Empty;
        [ObservableProperty] private bool _isCustomFeedVisible;
        [ObservableProperty] private int _downloadProgress;
        [ObservableProperty] private bool _isDownloading;
        [ObservableProperty] private bool _isReadyToInstall;
        [ObservableProperty] private string? _stagedInstallerPath;
        [ObservableProperty] private bool _silentInstall = true;

        /// <summary>
        /// Set only after a check completes without throwing, so a failed check leaves any earlier
        /// result in place for DownloadAndApplyUpdateAsync to use.
        /// </summary>
        private UpdateCheckResult? _lastCheckResult;

        /// <summary>
        /// The changes this build introduced — pulled from the app's own release notes rather than
        /// the release host's unpaginated free text. Falls back to the newest build alone so a fresh
        /// install still shows something.
        /// </summary>
        public string WhatsNewText
        {
            // Recomputed on every read from CurrentVersion, with no property-change notification
            // of its own.
            get
            {
                var range = BranoRel.Application.Features.SystemUpdates.Release.ReleaseNotes.Between(previousVersion: null, currentVersion: CurrentVersion);
                // A null or empty range falls back to the first entry of ReleaseNotes.All, so a
                // version missing from the notes still yields one entry.
                var shown = range is { Count: > 0 } ? range : BranoRel.Application.Features.SystemUpdates.Release.ReleaseNotes.All.Take(1).ToList();
                return WhatsNewWindow.Text(shown);
            }
        }

        public event Action? RequestClose;

        public AppUpdateViewModel(IAppUpdateService updateService)
        {
            _updateService = updateService;
            CurrentVersion = _updateService.CurrentVersion;
            LatestVersion  = CurrentVersion;
            UpdateFeedSource = _updateService.GetUpdateFeedSource();

            // A non-null problem reported by the service replaces the default prompt, so the
            // dialog opens showing why the last install did not complete.
            var lastFailure = _updateService.LastInstallProblem();
            if (lastFailure != null) StatusMessage = lastFailure;
        }

        [RelayCommand]
        public async Task CheckForUpdatesAsync()
        {
            // Every outcome flag is cleared before awaiting, so the view never shows a stale
            // available, up-to-date or ready state during a check.
            IsChecking = true;
            IsDownloading = false;
            IsReadyToInstall = false;
            IsUpdateAvailable = false;
            IsUpToDate = false;
            StatusMessage = "Checking for available updates...";

            try
            {
                var result = await _updateService.CheckForUpdatesAsync();
                _lastCheckResult = result;

                LatestVersion = result.LatestVersion;
                ReleaseNotes  = result.ReleaseNotes;
                // No culture is passed, so the abbreviated month name follows the current culture;
                // a missing date shows the fixed text instead.
                ReleaseDateText = result.ReleaseDate.HasValue 
                    ? result.ReleaseDate.Value.ToString("dd-MMM-yyyy HH:mm") 
                    : "Recent build";

                if (result.IsUpdateAvailable)
                {
                    IsUpdateAvailable = true;
                    IsUpToDate = false;
                    StatusMessage = $"New Version Available: v{result.LatestVersion} (Current: v{CurrentVersion})";
                }
                else
                {
                    IsUpdateAvailable = false;
                    IsUpToDate = true;
                    StatusMessage = $"You are using the latest version (v{CurrentVersion}). No updates needed.";
                }
            }
            catch (Exception ex)
            {
                // The flags stay as reset above, so after an error neither the update-available
                // nor the up-to-date state is shown.
                StatusMessage = $"Error checking updates: {ex.Message}";
            }
            finally
            {
                IsChecking = false;
            }
        }

        [RelayCommand]
        public async Task DownloadAndApplyUpdateAsync()
        {
            // A check must have run first and found an update; otherwise only the status text
            // changes.
            if (_lastCheckResult == null || !_lastCheckResult.IsUpdateAvailable)
            {
                StatusMessage = "No update available to install.";
                return;
            }

            IsDownloading = true;
            DownloadProgress = 0;
            StatusMessage = "Fetching update package...";

            try
            {
                // Progress<int> posts each report to the context it was created on, so percentages
                // from the service update the bound properties there.
                var progress = new Progress<int>(p => {
                    DownloadProgress = p;
                    StatusMessage = $"Fetching update... {p}%";
                });

                var installerPath = await _updateService.StageUpdateAsync(_lastCheckResult, progress);
                StagedInstallerPath = installerPath;
                
                // This flag is set before the apply call, so it stays true even if that call
                // throws and the status shows the error.
                IsReadyToInstall = true;
                StatusMessage = "Update downloaded and staged! Ready to apply.";
                
                // Trigger application handoff and restart
                _updateService.ApplyUpdateAndRestart(installerPath, SilentInstall);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Update not installed: {ex.Message}";
            }
            finally
            {
                // Runs on success and failure alike, so the progress view is hidden whatever
                // happened.
                IsDownloading = false;
            }
        }

        [RelayCommand]
        public void ToggleCustomFeed()
        {
            IsCustomFeedVisible = !IsCustomFeedVisible;
        }

        [RelayCommand]
        public void SaveFeedSource()
        {
            // Blank or whitespace input is ignored: nothing is saved, the panel stays open and the
            // status is unchanged.
            if (!string.IsNullOrWhiteSpace(UpdateFeedSource))
            {
                _updateService.SetUpdateFeedSource(UpdateFeedSource);
                IsCustomFeedVisible = false;
                StatusMessage = $"Update source saved: {UpdateFeedSource}";
            }
        }

        [RelayCommand]
        public void Close()
        {
            // Without a subscriber, this does nothing.
            RequestClose?.Invoke();
        }
    }
}
