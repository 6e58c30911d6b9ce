/*
 * Exposes versioned HTTP endpoints for companies: listing and reading them, creating and updating
 * them, splitting a year end, purging old data, exporting, previewing and restoring backups,
 * deleting, and managing scheduled backups. Nearly every action maps route, query and body values
 * into a query or command object, sends it through Mediator and returns the result as 200, or 201
 * for Create; the controller keeps no state of its own. The class-level Authorize attribute covers
 * every action, and all actions except the list, by-id and branch-settings reads also require the
 * Companies.Manage permission. ExportBackup is the one action that does work itself: it picks the
 * password, encrypts the backup and builds the download file name.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Companies.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The {version:apiVersion} segment makes every route carry the version, e.g.
/// api/v1.0/companies/{id}, so any generated link must supply a version value.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies")]
[Authorize]
public class CompaniesController : BaseApiController
{
    [HttpGet]
    [ProducesResponseType(typeof(IReadOnlyCollection<CompanyDto>), 200)]
    public async Task<ActionResult<IReadOnlyCollection<CompanyDto>>> GetAll(CancellationToken ct)
        => Ok(await Mediator.Send(new GetCompaniesQuery(), ct));

    [HttpGet("mine")]
    [ProducesResponseType(typeof(IReadOnlyCollection<CompanyDto>), 200)]
    public async Task<ActionResult<IReadOnlyCollection<CompanyDto>>> GetMine(CancellationToken ct)
        => Ok(await Mediator.Send(new GetCompaniesQuery(), ct));

    /// <summary>
    /// The guid constraint stops non-GUID segments from binding here, so a request for "mine"
    /// reaches GetMine and other malformed ids simply fail to match.
    /// </summary>
    [HttpGet("{id:guid}")]
    [ProducesResponseType(typeof(CompanyDto), 200)]
    public async Task<ActionResult<CompanyDto>> GetById(Guid id, CancellationToken ct)
        => Ok(await Mediator.Send(new GetCompanyByIdQuery(id), ct));

    [HttpPost]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(CompanyDto), 201)]
    public async Task<ActionResult<CompanyDto>> Create(CreateCompanyCommand command, CancellationToken ct)
    {
        var result = await Mediator.Send(command, ct);
        // The Location header points at GetById for the new Id; the explicit version value is
        // needed because the route template contains the version segment, so without it the link
        // for this route could not be built.
        return CreatedAtAction(nameof(GetById), new { id = result.Id, version = "1.0" }, result);
    }

    [HttpPut("{id:guid}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(CompanyDto), 200)]
    public async Task<ActionResult<CompanyDto>> Update(Guid id, UpdateCompanyCommand command, CancellationToken ct)
    {
        // The body's CompanyId is what the command carries, so a request whose URL id and body id
        // differ is refused with 400 before anything is sent.
        if (id != command.CompanyId) return BadRequest("Route id does not match request body.");
        return Ok(await Mediator.Send(command, ct));
    }

    [HttpPost("{id:guid}/split-year-end")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(SplitCompanyYearEndResultDto), 200)]
    public async Task<ActionResult<SplitCompanyYearEndResultDto>> SplitCompanyYearEnd(
        Guid id,
        [FromBody] SplitCompanyYearEndRequestDto dto,
        CancellationToken ct)
    {
        // The company comes from the route, not the body; the body fields are passed positionally,
        // so their order must follow the command's constructor.
        var command = new SplitCompanyYearEndCommand(
            id,
            dto.NewCompanyName,
            dto.SplitFromDate,
            dto.BooksBeginningFrom,
            dto.RetainedEarningsLedgerName,
            dto.CopyMasterPreferences);

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/branch-settings")]
    [ProducesResponseType(typeof(BranchMasterSettingsDto), 200)]
    public async Task<ActionResult<BranchMasterSettingsDto>> BranchSettings(Guid id, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBranchMasterSettingsQuery(id), ct));

    /// <summary>
    /// Gets purge preview - shows how many vouchers and how much data will be deleted before a cut-off date.
    /// </summary>
    [HttpGet("{id:guid}/purge-preview")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(PurgePreviewDto), 200)]
    public async Task<ActionResult<PurgePreviewDto>> GetPurgePreview(Guid id, [FromQuery] DateOnly cutOffDate, CancellationToken ct)
    {
        // Takes the same company id and cut-off date that PurgeCompanyData uses, which lets a
        // client show counts before committing to the purge.
        var query = new BranoRel.Application.Features.Companies.Queries.GetPurgePreviewQuery(id, cutOffDate);
        var result = await Mediator.Send(query, ct);
        return Ok(result);
    }

    /// <summary>
    /// Purges old transaction data before a specified date.
    /// </summary>
    [HttpPost("{id:guid}/purge-data")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(PurgeCompanyDataResultDto), 200)]
    public async Task<ActionResult<PurgeCompanyDataResultDto>> PurgeCompanyData(
        Guid id,
        [FromBody] PurgeCompanyDataRequestDto dto,
        CancellationToken ct)
    {
        // The typed confirmation name is forwarded unchanged with the cut-off date; this method
        // does no comparison against the company's real name.
        var command = new PurgeCompanyDataCommand(
            id,
            dto.CutOffDate,
            dto.ConfirmationCompanyName);

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>
    /// Exports encrypted company backup package from server database.
    /// </summary>
    [HttpGet("{id:guid}/export-backup")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(CompanyBackupDto), 200)]
    public async Task<IActionResult> ExportBackup(
        Guid id,
        [FromHeader(Name = "X-Backup-Password")] string? passwordHeader,
        [FromQuery] string? password,
        CancellationToken ct)
    {
        // A non-empty header takes precedence over the query parameter, and it is URL-unescaped
        // first so characters not allowed raw in a header can be sent, e.g. "p%40ss" becomes
        // "p@ss".
        if (!string.IsNullOrEmpty(passwordHeader))
        {
            password = Uri.UnescapeDataString(passwordHeader);
        }

        var command = new BranoRel.Application.Features.Companies.Queries.ExportCompanyBackupQuery(id);
        // The plain backup is loaded first; its Company.Name is also used below for the file name.
        var backup = await Mediator.Send(command, ct);

        
        // Always encrypt
        var pwd = string.IsNullOrWhiteSpace(password) ? "connect" : password;
        // A blank or missing password falls back to a built-in default, so the export is encrypted
        // in every case; the encrypted result is a string, turned into UTF-8 bytes for the
        // response.
        var backupString = BranoRel.Application.Common.Security.BackupEncryptionHelper.EncryptBackup(backup, pwd);
        var bytes = System.Text.Encoding.UTF8.GetBytes(backupString);
        
        // Sanitize company name for filename
        var safeCompanyName = string.Join("_", backup.Company.Name.Split(System.IO.Path.GetInvalidFileNameChars()));
        // Each character that is invalid in a file name becomes a split point and the pieces are
        // joined with "_", e.g. "A/B" gives "A_B"; a UTC timestamp in yyyyMMdd_HHmmss form then
        // keeps repeated exports from sharing a name.
        var fileName = $"{safeCompanyName}_Backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}.elratro";
        
        // Returning a file result with a download name makes the response an attachment under that
        // name instead of inline JSON.
        return File(bytes, "application/json", fileName);
    }

    /// <summary>
    /// Parses a backup package and returns restore impact summary without changing data.
    /// </summary>
    [HttpPost("preview-backup")]
    [HasPermission("Companies.Manage")]
    [RequestSizeLimit(100 * 1024 * 1024)]
    [ProducesResponseType(typeof(PreviewCompanyBackupResultDto), 200)]
    public async Task<ActionResult<PreviewCompanyBackupResultDto>> PreviewBackup(
        [FromBody] PreviewCompanyBackupRequestDto dto,
        CancellationToken ct)
    {
        // The payload arrives inside the JSON body, so the 100 * 1024 * 1024 limit, 104,857,600
        // bytes, bounds the backup size that can be previewed.
        var command = new PreviewCompanyBackupCommand(dto.BackupPayload, dto.Password);
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>
    /// Downloads a backup package from a URL, so the client can restore it with Preview/Restore.
    /// </summary>
    [HttpPost("backup-from-link")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(Application.Features.Companies.BackupFromLinkResultDto), 200)]
    public async Task<ActionResult<Application.Features.Companies.BackupFromLinkResultDto>> BackupFromLink(
        [FromBody] Application.Features.Companies.BackupFromLinkRequestDto dto,
        [FromServices] System.Net.Http.IHttpClientFactory httpClients,
        CancellationToken ct)
    {
        // The client is created from the factory by name, so whatever settings are registered
        // under "BackupLink" apply to this download.
        var client = httpClients.CreateClient("BackupLink");
        // The URL from the body is handed straight to DownloadAsync; its result goes back
        // unchanged for a later Preview or Restore call.
        var result = await Application.Features.Companies.BackupFromLink.DownloadAsync(client, dto.Url, ct);
        return Ok(result);
    }

    /// <summary>
    /// Restores a company from an encrypted backup package.
    /// </summary>
    [HttpPost("restore-company")]
    [HasPermission("Companies.Manage")]
    [RequestSizeLimit(100 * 1024 * 1024)]
    [ProducesResponseType(typeof(RestoreCompanyResultDto), 200)]
    public async Task<ActionResult<RestoreCompanyResultDto>> RestoreCompany(
        [FromBody] RestoreCompanyRequestDto dto,
        CancellationToken ct)
    {
        // Takes the same payload and password as PreviewBackup plus the name for the restored
        // company, under the same request size limit.
        var command = new RestoreCompanyCommand(dto.BackupPayload, dto.Password, dto.TargetCompanyName);
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>
    /// Deletes a company and all related data after confirming backup was downloaded and owner credentials are valid.
    /// </summary>
    [HttpPost("{id:guid}/delete-company")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(DeleteCompanyResultDto), 200)]
    public async Task<ActionResult<DeleteCompanyResultDto>> DeleteCompany(
        Guid id,
        [FromBody] DeleteCompanyRequestDto dto,
        CancellationToken ct)
    {
        // Owner credentials and the backup-downloaded flag are only forwarded here; this method
        // checks none of them.
        var command = new DeleteCompanyCommand(
            id,
            dto.OwnerUsername,
            dto.OwnerPassword,
            dto.ConfirmedBackupDownloaded);

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>
    /// Gets the scheduled daily backup configuration for a company.
    /// </summary>
    [HttpGet("{id:guid}/scheduled-backup")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(ScheduledBackupConfigDto), 200)]
    public async Task<ActionResult<ScheduledBackupConfigDto>> GetScheduledBackupConfig(Guid id, CancellationToken ct)
        => Ok(await Mediator.Send(new GetScheduledBackupConfigQuery(id), ct));

    /// <summary>
    /// Updates the scheduled daily backup configuration for a company.
    /// </summary>
    [HttpPost("{id:guid}/scheduled-backup")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(ScheduledBackupConfigDto), 200)]
    public async Task<ActionResult<ScheduledBackupConfigDto>> UpdateScheduledBackupConfig(
        Guid id,
        [FromBody] UpdateScheduledBackupConfigDto dto,
        CancellationToken ct)
    {
        // POST on the same path as the GET updates the settings; the route id picks the company
        // and the body supplies all four settings.
        var command = new UpdateScheduledBackupConfigCommand(
            id,
            dto.IsEnabled,
            dto.BackupTime,
            dto.BackupPassword,
            dto.RetentionDays);

        return Ok(await Mediator.Send(command, ct));
    }

    /// <summary>
    /// Creates one backup file for this company right now.
    /// </summary>
    [HttpPost("{id:guid}/scheduled-backup/run-now")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(ScheduledBackupFileDto), 200)]
    public async Task<ActionResult<ScheduledBackupFileDto>> RunScheduledBackupNow(Guid id, CancellationToken ct)
        => Ok(await Mediator.Send(new Application.Features.Companies.Commands.CreateInstantBackupCommand(id), ct));

    /// <summary>
    /// Downloads a scheduled backup file by file name.
    /// </summary>
    [HttpGet("{id:guid}/scheduled-backup/download/{fileName}")]
    [HasPermission("Companies.Manage")]
    public async Task<IActionResult> DownloadScheduledBackupFile(Guid id, string fileName, CancellationToken ct)
    {
        // The query returns both the bytes and the file name, so the download keeps the stored
        // name instead of the requested one.
        var file = await Mediator.Send(new GetScheduledBackupFileQuery(id, fileName), ct);
        return File(file.Bytes, "application/zip", file.FileName);
    }

    /// <summary>
    /// Runs a pre-restore check on a selected scheduled backup file.
    /// </summary>
    [HttpPost("{id:guid}/scheduled-backup/check/{fileName}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(PreviewCompanyBackupResultDto), 200)]
    public async Task<ActionResult<PreviewCompanyBackupResultDto>> CheckScheduledBackupFile(
        Guid id,
        string fileName,
        CancellationToken ct)
    {
        // Returns the same result type as PreviewBackup, so clients can handle a stored file check
        // and an uploaded package check the same way.
        var result = await Mediator.Send(new CheckScheduledBackupFileQuery(id, fileName), ct);
        return Ok(result);
    }
}
