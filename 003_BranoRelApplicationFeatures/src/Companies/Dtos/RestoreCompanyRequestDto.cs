/*
 * Input for restoring a backup, with a defaulted password and an optional rename.
 */
namespace BranoRel.Application.Features.Companies.Dtos
{
    public record RestoreCompanyRequestDto(
        string BackupPayload,
        string Password        = "connect",
        string? TargetCompanyName = null);  // overrides CompanyName from backup
}
