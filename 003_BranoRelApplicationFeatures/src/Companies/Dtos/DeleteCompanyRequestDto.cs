/*
 * Holds the owner's credentials and a backup-download confirmation sent with a request to delete a
 * company.
 */
namespace BranoRel.Application.Features.Companies.Dtos;

public record DeleteCompanyRequestDto(
    string OwnerUsername,
    string OwnerPassword,
    bool ConfirmedBackupDownloaded);
