/*
 * Previews one of the company's stored backup archives before a restore. ScheduledBackupFilePath
 * resolves the file name to a path. It throws not-found unless the name is a bare file name whose
 * archive manifest names the company. The data entry is then read as text and sent with the
 * schedule's password to the preview command.
 */
using System.IO.Compression;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Queries;

/// <summary>
/// The pre-restore check of one of the company's backup archives: its data is previewed as an uploaded
/// backup is, with the schedule's password ("connect" when none is set, as the archive was sealed).
/// </summary>
public record CheckScheduledBackupFileQuery(Guid CompanyId, string FileName) : IRequest<PreviewCompanyBackupResultDto>, ICompanyScopedRequest;

public class CheckScheduledBackupFileQueryHandler : IRequestHandler<CheckScheduledBackupFileQuery, PreviewCompanyBackupResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IWebHostEnvironment _env;
    private readonly ISender _sender;

    public CheckScheduledBackupFileQueryHandler(IApplicationDbContext db, IWebHostEnvironment env, ISender sender)
    {
        _db = db;
        _env = env;
        _sender = sender;
    }

    public async Task<PreviewCompanyBackupResultDto> Handle(CheckScheduledBackupFileQuery request, CancellationToken cancellationToken)
    {
        var path = await ScheduledBackupFilePath.ResolveAsync(_db, _env, request.CompanyId, request.FileName, cancellationToken);

        string payload;
        // The archive is closed as soon as the entry's text is read, before the database query and
        // the preview command run.
        using (var archive = ZipFile.OpenRead(path))
        {
            // An archive without this entry fails as invalid data instead of previewing nothing.
            var entry = archive.GetEntry("backup_data.elratro")
                        ?? throw new InvalidDataException("The backup file has no data.");
            using var reader = new StreamReader(entry.Open());
            payload = await reader.ReadToEndAsync(cancellationToken);
        }

        var config = await _db.ScheduledBackupConfigurations.AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);
        // A company with no schedule, or one whose password is null, falls back to "connect". The
        // schedule is read again here because ResolveAsync returns only the path.
        return await _sender.Send(new PreviewCompanyBackupCommand(payload, config?.BackupPassword ?? "connect"), cancellationToken);
    }
}
