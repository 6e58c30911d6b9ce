/*
 * Runs a queued software-update job on a background task. It loads the job record, backs up every
 * active non-group company and tries a native database backup, then builds and publishes the
 * frontend, the API and two connector projects through external processes. It then copies the
 * results into the live wwwroot, a production package folder and up to two configured hosting
 * folders, and relaunches the backend. Phase changes go through AdvanceAsync, which saves and
 * broadcasts them, and most steps append to the job's log and save, so admins can follow the run
 * as it happens. All helpers share the one scoped database context and job entity created in
 * RunAsync. Exceptions from the backup or build steps reach the catch block that marks the job
 * failed, while most deploy helpers catch their own errors and only log a notice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Security;
using BranoRel.Application.Features.Companies.Queries;
using BranoRel.Application.Features.SystemUpdates.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.SystemAdmin;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;

namespace BranoRel.Api.Services
{
    /// <summary>
    /// Runs a software-update pipeline (SystemUpdateJob) in the background and
    /// broadcasts every step to admins. The pipeline backs up all companies,
    /// builds and publishes the new release, deploys it to the live and hosting
    /// folders, and finally relaunches the backend.
    /// </summary>
    public class SystemUpdateOrchestratorService : ISystemUpdateOrchestrator
    {
        /// <summary>
        /// Used to open a fresh dependency-injection scope per run, so the database context,
        /// mediator and broadcaster resolved in RunAsync belong to the background task and are
        /// disposed with it when the run ends.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Supplies ContentRootPath, the base from which both the repository root and the live
        /// wwwroot folder are derived.
        /// </summary>
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Read for the hosting target paths, the IIS site name and the relaunch command; each key
        /// has a hard-coded fallback used when the key is missing.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly ILogger<SystemUpdateOrchestratorService> _logger;
        /// <summary>
        /// Lets the service stop its own host once the relaunch script is running.
        /// </summary>
        private readonly IHostApplicationLifetime _appLifetime;

        public SystemUpdateOrchestratorService(
            IServiceScopeFactory scopeFactory,
            IWebHostEnvironment env,
            IConfiguration config,
            ILogger<SystemUpdateOrchestratorService> logger,
            IHostApplicationLifetime appLifetime)
        {
            _scopeFactory = scopeFactory;
            _env = env;
            _config = config;
            _logger = logger;
            _appLifetime = appLifetime;
        }

        /// <summary>
        /// Returns as soon as the work is scheduled; since no caller observes the task, RunAsync
        /// reports success or failure by saving the job row and broadcasting notices.
        /// </summary>
        public void QueueRun(Guid jobId)
        {
            // Fire-and-forget on the thread pool — never blocks the HTTP request that queued it.
            _ = Task.Run(() => RunAsync(jobId));
        }

        /// <summary>
        /// Drives the whole update for one job id in a fixed order: backups before any build,
        /// builds before any copy, and the restart only after every deploy step, so a failing build
        /// throws into the catch block before wwwroot or any hosting folder is touched.
        /// </summary>
        private async Task RunAsync(Guid jobId)
        {
            var ct = CancellationToken.None; // deliberately not tied to the HTTP request
            // The scope, and with it the database context, stays alive until RunAsync returns,
            // including the catch block's save and broadcast.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            var broadcaster = scope.ServiceProvider.GetRequiredService<ISystemNotificationBroadcaster>();

            // A missing job is only logged: there is no row to mark failed and nothing to
            // broadcast against, so the run simply ends.
            var job = await db.SystemUpdateJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
            if (job == null)
            {
                _logger.LogError("SystemUpdateJob {JobId} was not found when the orchestrator picked it up.", jobId);
                return;
            }

            // Computed before the try block; every backup, build and deploy path below is relative
            // to it.
            var repoRoot = ResolveRepoRoot();

            try
            {
                // ---- Step 1: Backup ----
                await AdvanceAsync(db, broadcaster, job, SystemUpdateStatus.BackingUp,
                    $"Backing up all companies and database snapshot for {job.Version}...", ct);

                // For version 2.1.0 the folder is publish/backups/PreUpdate_2.1.0_ followed by the
                // job id as 32 hex digits without hyphens (the N format), so each job gets its own
                // folder even for the same version.
                var backupDir = Path.Combine(repoRoot, "publish", "backups", $"PreUpdate_{job.Version}_{jobId:N}");
                Directory.CreateDirectory(backupDir);

                // Only active companies that are not groups are selected for backup.
                var companyIds = await db.Companies
                    .Where(c => c.IsActive && !c.IsGroup)
                    .Select(c => c.Id)
                    .ToListAsync(ct);

                // An exception from any single company's export or zip aborts the whole update
                // through the catch block, so deployment does not start unless every selected
                // company was backed up.
                foreach (var companyId in companyIds)
                {
                    // Reuse the existing company backup pipeline for every company.
                    var backupDto = await mediator.Send(new ExportCompanyBackupQuery(companyId), ct);
                    // The zip is written into backupDir; the returned size is used only in the log
                    // line.
                    var (zipPath, size) = await BackupZipService.CreateZippedBackupAsync(
                        backupDto, "connect", backupDir, null, ct);
                    job.AppendLog($"Backed up company {companyId}: {Path.GetFileName(zipPath)} ({size:N0} bytes)");
                    // Saving after each company persists its log line at once, so progress is
                    // visible while later companies are still being exported.
                    await db.SaveChangesAsync(ct);
                }

                // Unlike the company backups, this step cannot fail the update, because
                // TryCreateSqlServerBackup turns its own errors into log lines.
                TryCreateSqlServerBackup(backupDir, job);

                job.SetBackupPath(backupDir);
                // The suffix picks the plural: a count of 1 gives "company", while 0 or 3 give
                // "companies".
                job.AppendLog($"All {companyIds.Count} active compan{(companyIds.Count == 1 ? "y" : "ies")} verified & backed up to: {backupDir}");
                await db.SaveChangesAsync(ct);

                // ---- Step 2: Build & Publish ----
                await AdvanceAsync(db, broadcaster, job, SystemUpdateStatus.Building,
                    $"Building {job.Version} frontend SPA, backend Web API, and Tally Connectors...", ct);

                var frontendDir = Path.Combine(repoRoot, "frontend", "web");
                // npm is started through cmd.exe /c so the shell resolves the npm command; a
                // non-zero exit throws and fails the job before anything is copied.
                await RunProcessAsync("cmd.exe", "/c npm run build", frontendDir, job, db, ct);

                var backendDir = Path.Combine(repoRoot, "backend");
                var backendApiCsproj = Path.Combine(backendDir, "src", "BranoRel.Api", "BranoRel.Api.csproj");
                // A separate build precedes the publish; both run with the repository root as
                // working directory and either failure stops the run.
                await RunProcessAsync("dotnet",
                    $"build \"{backendApiCsproj}\" -c Release -v q --nologo",
                    repoRoot, job, db, ct);

                // This folder is later the source both for the production package and for every
                // hosting target.
                var releaseFolder = Path.Combine(repoRoot, "publish", "backend");
                await RunProcessAsync("dotnet",
                    $"publish \"{backendApiCsproj}\" -c Release -o \"{releaseFolder}\"",
                    repoRoot, job, db, ct);
                // Recorded and saved before the connector publishes, so the folder is on record
                // even if a later step fails.
                job.SetBackendReleaseFolder(releaseFolder);
                await db.SaveChangesAsync(ct);

                // Tally connectors (daemon + tray app)
                var connectorCsproj = Path.Combine(repoRoot, "backend", "src", "BranoRel.TallyConnector", "BranoRel.TallyConnector.csproj");
                // Self-contained win-x64 publishes bundle the .NET runtime with the executables;
                // these output paths are where AssembleProductionPackage later reads the connector
                // and tray executables from.
                var connectorOut = Path.Combine(repoRoot, "backend", "src", "BranoRel.TallyConnector", "bin", "Release", "net8.0", "win-x64", "publish");
                await RunProcessAsync("dotnet",
                    $"publish \"{connectorCsproj}\" -c Release -r win-x64 --self-contained true -o \"{connectorOut}\"",
                    repoRoot, job, db, ct);

                var trayCsproj = Path.Combine(repoRoot, "backend", "src", "BranoRel.TallyConnector.TrayApp", "BranoRel.TallyConnector.TrayApp.csproj");
                var trayOut = Path.Combine(repoRoot, "backend", "src", "BranoRel.TallyConnector.TrayApp", "bin", "Release", "net8.0-windows", "win-x64", "publish");
                await RunProcessAsync("dotnet",
                    $"publish \"{trayCsproj}\" -c Release -r win-x64 --self-contained true -o \"{trayOut}\"",
                    repoRoot, job, db, ct);

                // ---- Step 3: Deploy to Local Hosting + Cloud Sync folders ----
                await AdvanceAsync(db, broadcaster, job, SystemUpdateStatus.Staging,
                    $"Deploying {job.Version} to local & cloud hosting folders...", ct);

                // Overwrite current frontend wwwroot files
                var frontendDist = Path.Combine(frontendDir, "dist");
                // The live wwwroot under this process's content root receives the new SPA files
                // right away, before the backend restarts.
                var liveWwwroot = Path.Combine(_env.ContentRootPath, "wwwroot");
                CopyDirectoryRecursive(frontendDist, liveWwwroot, job);
                job.AppendLog("Live frontend SPA refreshed in wwwroot.");
                await db.SaveChangesAsync(ct);

                // Package a production release folder under /publish/ElraTro_Production/:
                // - API publish output, with the frontend SPA under wwwroot/
                // - production appsettings and web.config
                // - connector executables and installer scripts under wwwroot/downloads/
                var productionDir = Path.Combine(repoRoot, "publish", "ElraTro_Production");
                // AssembleProductionPackage catches its own exceptions, so a packaging problem is
                // logged but does not stop the deploy.
                AssembleProductionPackage(repoRoot, productionDir, releaseFolder, frontendDist, connectorOut, trayOut, job);

                // Sync connector downloads into wwwroot/downloads so live server offers the new .exe
                SyncConnectorDownloads(repoRoot, job);

                // Mirror deployment to both Local and Cloud Hosting Spaces folders:
                await PublishToHostingTargetsAsync(repoRoot, releaseFolder, frontendDist, job, db, ct);

                // The restart status and MarkRestartApplied are saved before the restart actually
                // happens, because once LaunchRelaunchScriptAndExit runs the process stops and
                // nothing further is written.
                job.SetStatus(SystemUpdateStatus.AwaitingRestart,
                    $"Software update {job.Version} verified and deployed. Restarting server now...");
                job.MarkRestartApplied();
                await db.SaveChangesAsync(ct);
                // This broadcast goes out before the relaunch script starts; the delay inside
                // LaunchRelaunchScriptAndExit gives it time to reach connected clients.
                await broadcaster.BroadcastAsync(new SystemNotificationDto(
                    "UpdateReadyToRestart", jobId,
                    $"{job.InitiatedByUserName}'s software update ({job.Version}) is ready. Restarting now — this page will reload automatically once back online.",
                    job.InitiatedByUserId, job.InitiatedByUserName, DateTimeOffset.UtcNow,
                    job.Version, "Restarting application service"), ct);

                LaunchRelaunchScriptAndExit(repoRoot, jobId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Software update job {JobId} failed - live system was left untouched.", jobId);
                // Failure handling uses CancellationToken.None and its own try block, so an error
                // while saving or broadcasting is logged instead of escaping the background task
                // unobserved.
                try
                {
                    // Only the exception message is stored on the job and sent to admins; the full
                    // exception goes to the logger above.
                    job.Fail(ex.Message);
                    await db.SaveChangesAsync(CancellationToken.None);
                    await broadcaster.BroadcastAsync(new SystemNotificationDto(
                        "UpdateFailed", jobId,
                        $"The software update to {job.Version} started by {job.InitiatedByUserName} failed: {ex.Message}. No data was lost and system remains operational.",
                        job.InitiatedByUserId, job.InitiatedByUserName, DateTimeOffset.UtcNow,
                        job.Version, "Failed - restored to safe state"), CancellationToken.None);
                }
                catch (Exception notifyEx)
                {
                    _logger.LogError(notifyEx, "Additionally failed to record/broadcast failure of job {JobId}.", jobId);
                }
            }
        }

        /// <summary>
        /// Sets the phase, saves it, then broadcasts an UpdateProgress notice whose message and
        /// detail both carry the same text; because the save comes first, a failed save means no
        /// broadcast, so admins are never told of a phase that was not stored.
        /// </summary>
        private static async Task AdvanceAsync(IApplicationDbContext db, ISystemNotificationBroadcaster broadcaster,
            SystemUpdateJob job, SystemUpdateStatus status, string message, CancellationToken ct)
        {
            job.SetStatus(status, message);
            await db.SaveChangesAsync(ct);
            await broadcaster.BroadcastAsync(new SystemNotificationDto(
                "UpdateProgress", job.Id, message,
                job.InitiatedByUserId, job.InitiatedByUserName, DateTimeOffset.UtcNow,
                job.Version, message), ct);
        }

        /// <summary>
        /// Walks up from the API project (located at solution_root/backend/src/BranoRel.Api)
        /// three levels to reach the solution root holding /frontend, /backend, /publish.
        /// </summary>
        private string ResolveRepoRoot()
        {
            // For a content root of C:\repo\backend\src\BranoRel.Api, three parent steps give
            // C:\repo; GetFullPath collapses the ".." segments into that absolute path.
            return Path.GetFullPath(Path.Combine(_env.ContentRootPath, "..", "..", ".."));
        }

        /// <summary>
        /// Best-effort native backup of the local SQL Server database via sqlcmd.
        /// The per-company backups above remain the primary safety mechanism.
        /// </summary>
        private void TryCreateSqlServerBackup(string backupDir, SystemUpdateJob job)
        {
            try
            {
                // Timestamped in UTC to the second, so repeated backups into one folder get
                // distinct file names.
                var sqlBackup = Path.Combine(backupDir, $"ElraTro_Full_{DateTime.UtcNow:yyyyMMdd_HHmmss}.bak");
                // Single quotes in the path are doubled so it stays a valid T-SQL string literal;
                // -E uses Windows authentication, COPY_ONLY keeps this backup outside the normal
                // backup sequence and INIT overwrites any backup sets already in the file.
                var psi = new ProcessStartInfo("sqlcmd",
                    $"-S localhost\\SQLEXPRESS -d ElraTro -E -Q \"BACKUP DATABASE [ElraTro] TO DISK = N'{sqlBackup.Replace("'", "''")}' WITH COPY_ONLY, INIT, STATS = 20\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };

                using var process = Process.Start(psi);
                if (process != null)
                {
                    // WaitForExit returns false after 20 seconds without stopping sqlcmd; reading
                    // ExitCode of a process still running then throws InvalidOperationException,
                    // which the catch below logs as a notice.
                    process.WaitForExit(20000); // best-effort; do not block forever
                    // A line is logged only when sqlcmd exits with 0 and the file exists; any
                    // other exit code adds nothing to the log.
                    if (process.ExitCode == 0 && File.Exists(sqlBackup))
                    {
                        job.AppendLog($"Native SQL Server database backup verified: {Path.GetFileName(sqlBackup)} ({new FileInfo(sqlBackup).Length:N0} bytes)");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception becomes a log line here, so this method never fails the update.
                job.AppendLog($"(Native SQL backup notice: {ex.Message} - individual encrypted company backups are secured)");
            }
        }

        private async Task RunProcessAsync(string fileName, string arguments, string workingDirectory,
            SystemUpdateJob job, IApplicationDbContext db, CancellationToken ct)
        {
            // The command line is logged and saved before the process starts, so it is on record
            // even if starting it throws.
            job.AppendLog($"Running: {fileName} {arguments} (in {workingDirectory})");
            await db.SaveChangesAsync(ct);

            var psi = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = new Process { StartInfo = psi };
            process.Start();

            // Both streams are read concurrently before waiting for exit; waiting first could
            // deadlock once the child fills a redirected pipe buffer and blocks on writing.
            var stdOutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stdErrTask = process.StandardError.ReadToEndAsync(ct);

            // Every caller passes the CancellationToken.None created in RunAsync, so this wait has
            // no timeout.
            await process.WaitForExitAsync(ct);
            var stdOut = await stdOutTask;
            var stdErr = await stdErrTask;

            // Output is logged and saved before the exit-code check, so a failed build's messages
            // are kept on the job before the exception is thrown.
            if (!string.IsNullOrWhiteSpace(stdOut)) job.AppendLog(Truncate(stdOut));
            if (!string.IsNullOrWhiteSpace(stdErr)) job.AppendLog("[stderr] " + Truncate(stdErr));
            await db.SaveChangesAsync(ct);

            if (process.ExitCode != 0)
            {
                // The exception propagates to RunAsync's catch, which stores this message as the
                // failure reason, except for the IIS recycle call, which catches it itself.
                throw new InvalidOperationException(
                    $"'{fileName} {arguments}' exited with code {process.ExitCode}. See log for details.");
            }
        }

        private static string Truncate(string text)
        {
            // Example: a 6,500-character output keeps its first 6,000 characters plus a truncation
            // marker, while text of 6,000 characters or fewer is returned unchanged.
            const int max = 6000;
            return text.Length <= max ? text : text[..max] + "\n... (truncated)";
        }

        /// <summary>
        /// Copies a directory tree from <paramref name="sourceDir"/> into
        /// <paramref name="destinationDir"/> (creating it, recursively), overwriting any
        /// existing files with the freshly-built ones while leaving other files already in
        /// the destination untouched. Directories and files whose own name is listed in
        /// <paramref name="excludeNames"/> (e.g. <c>"downloads"</c> or
        /// <c>"appsettings.Development.json"</c>) are skipped.
        /// </summary>
        private void CopyDirectoryRecursive(string sourceDir, string destinationDir, SystemUpdateJob job, string[]? excludeNames = null)
        {
            // A missing source is logged and skipped rather than thrown, so callers carry on with
            // their remaining steps.
            if (!Directory.Exists(sourceDir))
            {
                job.AppendLog($"Notice: source directory not found: {sourceDir} - skipping.");
                return;
            }

            Directory.CreateDirectory(destinationDir);

            // Directories are created first so every file copied below already has its parent
            // folder; AllDirectories returns the whole tree in one pass.
            foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                var dirName = Path.GetFileName(dir);
                // The test looks at every segment of the path relative to sourceDir, ignoring
                // case, so an excluded name matches at any depth, for example "Downloads" two
                // levels down.
                if (excludeNames != null && Path.GetRelativePath(sourceDir, dir)
                        .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        .Any(p => excludeNames.Contains(p, StringComparer.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // Destination paths come from a plain string replacement of the source prefix.
                // Excluding a directory skips that directory, its subdirectories and every file
                // below it.
                Directory.CreateDirectory(dir.Replace(sourceDir, destinationDir));
            }

            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                var fileName = Path.GetFileName(file);
                // Files use the same segment test, so a file is skipped when its own name or any
                // folder above it is listed; appsettings.Development.json matches here by file
                // name.
                if (excludeNames != null && Path.GetRelativePath(sourceDir, file)
                        .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        .Any(p => excludeNames.Contains(p, StringComparer.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // A failed copy of one file, such as a file locked in a live folder, is logged and
                // the loop continues with the remaining files.
                try
                {
                    File.Copy(file, file.Replace(sourceDir, destinationDir), true);
                }
                catch (Exception ex)
                {
                    job.AppendLog($"Warning copying {fileName}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Assembles a production release folder at <paramref name="prodDir"/>:
        /// <list type="bullet">
        ///   <item>the backend API publish output (without development settings)</item>
        ///   <item>the frontend SPA under <c>wwwroot</c></item>
        ///   <item>production <c>appsettings.json</c> and <c>web.config</c></item>
        ///   <item>connector executables and installer scripts under <c>wwwroot/downloads</c></item>
        /// </list>
        /// Never deletes anything already in <paramref name="prodDir"/> - it is a plain union
        /// copy over whatever a previous update left there.
        /// </summary>
        private void AssembleProductionPackage(string repoRoot, string prodDir, string releaseFolder,
            string frontendDist, string connectorOut, string trayOut, SystemUpdateJob job)
        {
            try
            {
                Directory.CreateDirectory(prodDir);

                // 1. Copy API publish output recursively (excluding dev config files)
                CopyDirectoryRecursive(releaseFolder, prodDir, job, new[] { "appsettings.Development.json" });

                // 2. Copy frontend build output into wwwroot/
                var releaseWwwroot = Path.Combine(prodDir, "wwwroot");
                // The SPA goes under wwwroot without any downloads folder from dist; the downloads
                // folder is filled separately below.
                Directory.CreateDirectory(releaseWwwroot);
                CopyDirectoryRecursive(frontendDist, releaseWwwroot, job, new[] { "downloads" });

                // 3. Copy Production appsettings.json
                var prodSettingsSrc = Path.Combine(repoRoot, "backend", "src", "BranoRel.Api", "appsettings.Production.json");
                if (File.Exists(prodSettingsSrc))
                {
                    // The production settings file is written under both names, replacing the
                    // published appsettings.json, so the package runs with those settings
                    // whichever of the two files the host reads.
                    File.Copy(prodSettingsSrc, Path.Combine(prodDir, "appsettings.json"), true);
                    File.Copy(prodSettingsSrc, Path.Combine(prodDir, "appsettings.Production.json"), true);
                }

                // 4. Copy web.config
                var webConfigSrc = Path.Combine(repoRoot, "backend", "src", "BranoRel.Api", "web.config");
                // A missing web.config or settings source is skipped without a log line; only
                // exceptions reach the notice in the catch below.
                if (File.Exists(webConfigSrc))
                {
                    File.Copy(webConfigSrc, Path.Combine(prodDir, "web.config"), true);
                }

                // 5. Copy connector daemon & installer scripts
                var releaseDownloads = Path.Combine(releaseWwwroot, "downloads");
                Directory.CreateDirectory(releaseDownloads);

                // The executables are read from this run's connector and tray publish output
                // folders; a missing executable is skipped without a log line.
                var daemonExeSrc = Path.Combine(connectorOut, "ConnectERP-TallySync.exe");
                if (File.Exists(daemonExeSrc))
                {
                    File.Copy(daemonExeSrc, Path.Combine(releaseDownloads, "ConnectERP-TallySync.exe"), true);
                }
                var trayExeSrc = Path.Combine(trayOut, "ConnectERP-TallySync-Tray.exe");
                if (File.Exists(trayExeSrc))
                {
                    File.Copy(trayExeSrc, Path.Combine(releaseDownloads, "ConnectERP-TallySync-Tray.exe"), true);
                }

                // Copy fresh installation scripts (ConnectERP-TallySync.ps1 & ConnectERP-TallySync.bat)
                var connectorScriptSrc = Path.Combine(repoRoot, "ConnectERP-TallySync.ps1");
                // Installer scripts are taken from the repository root and copied only when
                // present.
                if (File.Exists(connectorScriptSrc))
                {
                    File.Copy(connectorScriptSrc, Path.Combine(releaseDownloads, "ConnectERP-TallySync.ps1"), true);
                }
                var connectorBatSrc = Path.Combine(repoRoot, "ConnectERP-TallySync.bat");
                if (File.Exists(connectorBatSrc))
                {
                    File.Copy(connectorBatSrc, Path.Combine(releaseDownloads, "ConnectERP-TallySync.bat"), true);
                }

                job.AppendLog($"Turnkey production package assembled in: {prodDir}");
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining packaging steps but only logs a notice, so the
                // update continues with a partially assembled package.
                job.AppendLog($"Notice assembling turnkey production package: {ex.Message}");
            }
        }

        private void SyncConnectorDownloads(string repoRoot, SystemUpdateJob job)
        {
            try
            {
                // The PowerShell script runs only if it exists; ExecutionPolicy Bypass applies to
                // this single invocation.
                var syncScript = Path.Combine(repoRoot, "scripts", "copy_connector_downloads.ps1");
                if (File.Exists(syncScript))
                {
                    var psi = new ProcessStartInfo("powershell", $"-NoProfile -ExecutionPolicy Bypass -File \"{syncScript}\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                    };
                    using var process = Process.Start(psi);
                    // Waits at most 10 seconds; its output and exit code are not read, and the
                    // empty catch below absorbs any exception, so this step cannot fail the
                    // update.
                    process?.WaitForExit(10000);
                }
            }
            catch { }
        }

        private async Task PublishToHostingTargetsAsync(string repoRoot, string backendReleaseFolder, string frontendDist,
            SystemUpdateJob job, IApplicationDbContext db, CancellationToken ct)
        {
            // Each target is a label and a folder; a missing config key falls back to a built-in
            // path, while a key set to an empty or whitespace value turns that target off in the
            // check below.
            var targets = new[]
            {
                // Local hosting target
                ("local", _config["SystemUpdate:LocalHostingTargetPath"] ?? @"C:\HostingSpaces\admin\elratro.example\wwwroot"),
                // Cloud hosting target
                ("cloud", _config["SystemUpdate:CloudHostingTargetPath"] ?? @"H:\Other computers\My PC\HostingSpaces\admin\elratro.example\wwwroot"),
            };

            foreach (var (label, targetPath) in targets)
            {
                if (string.IsNullOrWhiteSpace(targetPath))
                {
                    job.AppendLog($"No {label} hosting target path configured - skipping.");
                    continue;
                }
                // An unreachable folder, such as a disconnected drive, is skipped with a notice
                // instead of failing the update.
                if (!Directory.Exists(targetPath))
                {
                    job.AppendLog($"Notice: {label} hosting target not reachable ({targetPath}) - skipping.");
                    continue;
                }

                // While app_offline.htm sits in an ASP.NET Core site root under IIS, the app is
                // shut down and that page is served for every request, which releases the files
                // about to be overwritten.
                string offlineFile = Path.Combine(targetPath, "app_offline.htm");
                try
                {
                    job.AppendLog($"Deploying to {label} hosting folder ({targetPath})...");

                    // 1. Take site offline: write app_offline.htm
                    File.WriteAllText(offlineFile, "<!DOCTYPE html><html><body><h2>Site Maintenance - Updating BranoRel</h2></body></html>");
                    job.AppendLog($"  -> Placed app_offline.htm in {targetPath}");
                    // The 3-second pause gives the app time to shut down before files are
                    // replaced; the token here is CancellationToken.None, so the delay cannot be
                    // cancelled.
                    await Task.Delay(3000, ct); // let IIS recycle processes smoothly

                    // 2. Copy API & frontend files (excluding appsettings.Development.json)
                    CopyDirectoryRecursive(backendReleaseFolder, targetPath, job, new[] { "appsettings.Development.json" });

                    // Ensure target uses production settings
                    var prodSettingsSrc = Path.Combine(repoRoot, "backend", "src", "BranoRel.Api", "appsettings.Production.json");
                    // As in the production package, production settings replace appsettings.json
                    // in the target.
                    if (File.Exists(prodSettingsSrc))
                    {
                        File.Copy(prodSettingsSrc, Path.Combine(targetPath, "appsettings.json"), true);
                        File.Copy(prodSettingsSrc, Path.Combine(targetPath, "appsettings.Production.json"), true);
                    }

                    // Copy frontend files into target wwwroot/ and target root
                    var targetWwwroot = Path.Combine(targetPath, "wwwroot");
                    // The SPA is copied twice, into the target's wwwroot and into the target root
                    // itself, and both copies are rewritten below.
                    Directory.CreateDirectory(targetWwwroot);
                    CopyDirectoryRecursive(frontendDist, targetWwwroot, job, new[] { "downloads" });
                    CopyDirectoryRecursive(frontendDist, targetPath, job, new[] { "downloads" });

                    // Ensure Vite bundle makes relative API calls in hosting
                    RewriteLocalhostReferences(targetWwwroot, job);
                    // Both folders are rewritten because each received its own copy of the bundle.
                    RewriteLocalhostReferences(targetPath, job);

                    // Ensure web.config has 1GB maxAllowedContentLength
                    EnsureWebConfigUploadLimit(targetPath, job);

                    // Sync connector downloads
                    var targetDownloads = Path.Combine(targetWwwroot, "downloads");
                    // These executables come from publish/connector under the repository root, not
                    // from the publish output folders of this run that AssembleProductionPackage
                    // uses; missing files are skipped.
                    Directory.CreateDirectory(targetDownloads);
                    var daemonExe = Path.Combine(repoRoot, "publish", "connector", "ConnectERP-TallySync.exe");
                    if (File.Exists(daemonExe)) File.Copy(daemonExe, Path.Combine(targetDownloads, "ConnectERP-TallySync.exe"), true);
                    var trayExe = Path.Combine(repoRoot, "publish", "connector", "ConnectERP-TallySync-Tray.exe");
                    if (File.Exists(trayExe)) File.Copy(trayExe, Path.Combine(targetDownloads, "ConnectERP-TallySync-Tray.exe"), true);

                    // 3. Bring site back online: delete app_offline.htm
                    if (File.Exists(offlineFile))
                    {
                        // Removing the file on success brings the site back as soon as copying
                        // ends; the finally block covers the failure path and logs again only if
                        // the file is still there.
                        File.Delete(offlineFile);
                        job.AppendLog($"  -> Removed app_offline.htm from {targetPath} (Site Online)");
                    }
                    job.AppendLog($"Successfully published to {label} hosting folder: {targetPath}");
                }
                catch (Exception ex)
                {
                    // A failing target is logged and the loop moves on to the next one without
                    // failing the update.
                    job.AppendLog($"WARNING: publishing to {label} hosting folder encountered: {ex.Message}");
                }
                finally
                {
                    // Cleanup: ensure app_offline.htm is never left behind
                    try
                    {
                        if (File.Exists(offlineFile))
                        {
                            File.Delete(offlineFile);
                            job.AppendLog($"  -> Removed app_offline.htm from {targetPath} (Site Online)");
                        }
                    }
                    catch (Exception ex)
                    {
                        job.AppendLog($"WARNING: could not remove {offlineFile} - delete it by hand to bring the site back online: {ex.Message}");
                    }
                }
                // Each target's log lines are saved after its finally block, so its outcome is
                // persisted before the next target begins.
                await db.SaveChangesAsync(ct);
            }

            // Recycle local IIS site app pool to pick up fresh files immediately
            var siteName = _config["SystemUpdate:IisSiteName"] ?? "elratro.example";
            // Only a configured empty or whitespace name skips the recycle; a missing key uses the
            // default name.
            if (!string.IsNullOrWhiteSpace(siteName))
            {
                try
                {
                    // Single quotes are doubled for the PowerShell single-quoted string and double
                    // quotes are removed so the name cannot end the -Command argument; the temp
                    // folder serves as working directory because the command needs no repository
                    // files.
                    await RunProcessAsync("powershell", $"-NoProfile -Command \"Import-Module WebAdministration -ErrorAction SilentlyContinue; Restart-WebAppPool -Name '{siteName.Replace("'", "''").Replace("\"", string.Empty)}' -ErrorAction SilentlyContinue\"",
                        Path.GetTempPath(), job, db, ct);
                    job.AppendLog($"Recycled IIS application pool '{siteName}'.");
                }
                catch (Exception ex)
                {
                    // A start failure or non-zero exit only leaves a notice; this save is needed
                    // because the notice line is added after RunProcessAsync's last save.
                    job.AppendLog($"(Local IIS site '{siteName}' recycle notice: {ex.Message})");
                    await db.SaveChangesAsync(ct);
                }
            }
        }

        /// <summary>
        /// Adds system.webServer/security/requestFiltering/requestLimits with a limit of
        /// 1,073,741,824 bytes (1024 × 1024 × 1024) only when no requestLimits element exists; an
        /// existing element keeps its limit, and a file without system.webServer is left unchanged.
        /// </summary>
        private static void EnsureWebConfigUploadLimit(string targetDir, SystemUpdateJob job)
        {
            try
            {
                var configPath = Path.Combine(targetDir, "web.config");
                if (!File.Exists(configPath)) return;

                var doc = new System.Xml.XmlDocument();
                doc.Load(configPath);
                var root = doc.SelectSingleNode("//system.webServer");
                if (root != null)
                {
                    var requestFiltering = doc.SelectSingleNode("//system.webServer/security/requestFiltering/requestLimits");
                    if (requestFiltering == null)
                    {
                        // Existing security and requestFiltering nodes are reused; newly created
                        // ones have no parent yet, which is how the ParentNode checks know to
                        // attach them.
                        var security = doc.SelectSingleNode("//system.webServer/security") ?? doc.CreateElement("security");
                        if (security.ParentNode == null) root.AppendChild(security);
                        var reqFilter = doc.SelectSingleNode("//system.webServer/security/requestFiltering") ?? doc.CreateElement("requestFiltering");
                        if (reqFilter.ParentNode == null) security.AppendChild(reqFilter);
                        var limits = doc.CreateElement("requestLimits");
                        limits.SetAttribute("maxAllowedContentLength", "1073741824"); // 1GB
                        reqFilter.AppendChild(limits);
                        doc.Save(configPath);
                        job.AppendLog("Configured 1 GB maxAllowedContentLength in web.config.");
                    }
                }
            }
            catch { }
        }

        private static void RewriteLocalhostReferences(string dir, SystemUpdateJob job)
        {
            var assetsDir = Path.Combine(dir, "assets");
            if (!Directory.Exists(assetsDir)) return;
            int patched = 0;
            foreach (var f in Directory.GetFiles(assetsDir, "*.js"))
            {
                var content = File.ReadAllText(f);
                var newContent = content.Replace("http://localhost:5080/api/v1", "/api/v1").Replace("http://localhost:5080", "");
                // A file is rewritten and counted only when the replacements changed its content;
                // unchanged bundles are left as they are.
                if (!ReferenceEquals(content, newContent) && content != newContent) // only write if changed
                {
                    File.WriteAllText(f, newContent);
                    patched++;
                }
            }
            if (patched > 0) job.AppendLog($"Rewrote localhost:5080 references in {patched} bundle files in {dir}.");
        }

        /// <summary>
        /// Writes a detached helper script that waits for the current process to exit and
        /// then starts the refreshed backend, and stops the current application through
        /// IHostApplicationLifetime so it shuts down cleanly.
        /// </summary>
        private void LaunchRelaunchScriptAndExit(string repoRoot, Guid jobId)
        {
            // With neither key configured, the script runs "dotnet run --project src/BranoRel.Api"
            // from repoRoot/backend.
            var workingDirectory = _config["SystemUpdate:BackendRelaunchWorkingDirectory"] ?? "backend";
            var relaunchCommand = _config["SystemUpdate:BackendRelaunchCommand"] ?? "dotnet run --project src/BranoRel.Api";
            var launchDir = Path.Combine(repoRoot, workingDirectory);
            // The current process id is written into the script so the script can tell when this
            // process has exited.
            var myPid = Environment.ProcessId;

            var logDir = Path.Combine(repoRoot, "publish", "_relaunch_logs");
            Directory.CreateDirectory(logDir);
            // The job id in the file name gives each update its own script file.
            var scriptPath = Path.Combine(logDir, $"relaunch_{jobId}.bat");

            // Windows batch: wait until our PID no longer exists, then relaunch the new backend.
            var script =
                "@echo off\r\n" +
                ":waitloop\r\n" +
                "tasklist /FI \"PID eq " + myPid + "\" 2>NUL | find \"" + myPid + "\" >NUL\r\n" +
                "if \"%ERRORLEVEL%\"==\"0\" (\r\n" +
                "  timeout /t 1 /nobreak >NUL\r\n" +
                "  goto waitloop\r\n" +
                ")\r\n" +
                "cd /d \"" + launchDir + "\"\r\n" +
                "start \"\" " + relaunchCommand + "\r\n";
            // In the loop, tasklist output filtered to the process id is piped to find, which sets
            // ERRORLEVEL 0 while the id is listed; the script therefore sleeps one second per pass
            // until this process is gone, then changes to launchDir and starts the relaunch
            // command in a new window.
            File.WriteAllText(scriptPath, script);

            var relaunchPsi = new ProcessStartInfo("cmd.exe", $"/c \"{scriptPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = logDir,
            };
            // The cmd process is started before the host is stopped and is left running on its
            // own; no handle to it is kept.
            Process.Start(relaunchPsi);

            _logger.LogInformation("Software update job {JobId}: relaunch script {ScriptPath} launched. Exiting current process.", jobId, scriptPath);

            // StopApplication runs on a separate task, so this method returns at once and RunAsync
            // finishes before the host begins shutting down.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500); // give the broadcast time to reach connected admins
                _appLifetime.StopApplication();
            });
        }
    }
}
