using BranoRel.Application.Common.Security;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.Companies.Queries;

/// <summary>
/// Where a company's backup archives are written, and the archives found there.
/// </summary>
public static class ScheduledBackupFiles
{
    /// <summary>
    /// The schedule's StoragePath when set; otherwise App_Data/Backups/&lt;companyId&gt; under the
    /// content root, the same folder the backup writers use.
    /// </summary>
    public static string Folder(ScheduledBackupConfiguration? config, string contentRootPath, Guid companyId)
        => config is not null && !string.IsNullOrWhiteSpace(config.StoragePath)
            ? config.StoragePath
            : Path.Combine(contentRootPath, "App_Data", "Backups", companyId.ToString());

    /// <summary>
    /// The newest <paramref name="max"/> backup archives of the company in the folder. A storage
    /// path may be shared, so an archive counts only when its manifest names this company.
    /// </summary>
    public static IReadOnlyList<ScheduledBackupFileDto> List(string folder, Guid companyId, int max)
    {
        if (!Directory.Exists(folder)) return [];

        var files = new List<ScheduledBackupFileDto>();
        foreach (var file in new DirectoryInfo(folder).GetFiles("*.zip").OrderByDescending(f => f.CreationTimeUtc))
        {
            if (files.Count >= max) break;
            var manifest = BackupZipService.ReadManifest(file.FullName);
            if (manifest is null || manifest.CompanyId != companyId) continue;
            files.Add(new ScheduledBackupFileDto(
                file.Name,
                file.Length,
                file.CreationTimeUtc,
                VoucherCount: manifest.VoucherCount,
                LastTransactionAtUtc: manifest.LastTransactionAtUtc));
        }
        return files;
    }
}
