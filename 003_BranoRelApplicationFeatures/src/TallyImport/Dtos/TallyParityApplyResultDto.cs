namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>Result of the parity apply cancel: how many of the requested vouchers landed in each outcome.</summary>
public record TallyParityApplyResultDto(
    int Requested,
    int Cancelled,
    int ProtectedByTallyGuid,
    int SkippedNotImporterCreated,
    int AlreadyCancelled,
    int NotFound,
    int Failed);
