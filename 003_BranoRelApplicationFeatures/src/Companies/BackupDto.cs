/*
 * Request and result records for fetching a backup from a URL.
 */
namespace BranoRel.Application.Features.Companies;

public sealed record BackupFromLinkResultDto(
    string FileName,
    long SizeBytes,
    string BackupPayload);

public sealed record BackupFromLinkRequestDto(string Url);
