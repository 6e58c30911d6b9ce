/*
 * Input for previewing a backup: the payload text plus a password that has a default.
 */
namespace BranoRel.Application.Features.Companies.Dtos
{
    public record PreviewCompanyBackupRequestDto(
        string BackupPayload,
        string Password = "connect");
}
