using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Security;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Queries;

/// <summary>A backup archive's name and bytes.</summary>
public record ScheduledBackupFileContent(string FileName, byte[] Bytes);

/// <summary>
/// One of the company's backup archives (as <see cref="ScheduledBackupFiles.List"/> shows them), by file name.
/// </summary>
public record GetScheduledBackupFileQuery(Guid CompanyId, string FileName) : IRequest<ScheduledBackupFileContent>, ICompanyScopedRequest;

public class GetScheduledBackupFileQueryHandler : IRequestHandler<GetScheduledBackupFileQuery, ScheduledBackupFileContent>
{
    private readonly IApplicationDbContext _db;
    private readonly IWebHostEnvironment _env;

    public GetScheduledBackupFileQueryHandler(IApplicationDbContext db, IWebHostEnvironment env)
    {
        _db = db;
        _env = env;
    }

    public async Task<ScheduledBackupFileContent> Handle(GetScheduledBackupFileQuery request, CancellationToken cancellationToken)
    {
        var path = await ScheduledBackupFilePath.ResolveAsync(_db, _env, request.CompanyId, request.FileName, cancellationToken);
        return new ScheduledBackupFileContent(Path.GetFileName(path), await File.ReadAllBytesAsync(path, cancellationToken));
    }
}

/// <summary>The full path of a listed backup archive of the company; anything else is not found.</summary>
internal static class ScheduledBackupFilePath
{
    public static async Task<string> ResolveAsync(IApplicationDbContext db, IWebHostEnvironment env, Guid companyId, string fileName, CancellationToken ct)
    {
        var config = await db.ScheduledBackupConfigurations.AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);
        var folder = ScheduledBackupFiles.Folder(config, env.ContentRootPath, companyId);

        // Only a bare file name of an archive in the company's folder whose manifest names the company.
        var path = Path.Combine(folder, fileName);
        if (Path.GetFileName(fileName) != fileName || !File.Exists(path)
            || BackupZipService.ReadManifest(path)?.CompanyId != companyId)
            throw new NotFoundException("Backup file", fileName);
        return path;
    }
}
