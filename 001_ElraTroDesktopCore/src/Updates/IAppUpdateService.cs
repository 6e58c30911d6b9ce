/*
 * Declares the update steps in call order: check the feed for a newer version, stage the installer
 * that result names, then pass the staged path on to install and restart.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Desktop.Core.Updates
{
    public interface IAppUpdateService
    {
        string CurrentVersion { get; }

        string GetUpdateFeedSource();
        void SetUpdateFeedSource(string pathOrUrl);
        Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes a result from CheckForUpdatesAsync and returns the local installer path that
        /// ApplyUpdateAndRestart expects.
        /// </summary>
        Task<string> StageUpdateAsync(
            UpdateCheckResult updateResult,
            IProgress<int>? progress = null,
            CancellationToken cancellationToken = default);
        void ApplyUpdateAndRestart(string stagedInstallerPath, bool silent = true);
        /// The last install's failure description; null when the last install finished.
        string? LastInstallProblem() => null;
    }
}
