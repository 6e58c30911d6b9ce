using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.BranchSync.Dtos;

/// <summary>One HQ event inside a push batch — same envelope fields as
/// <c>SyncEventDto</c> (PayloadJson top-level).</summary>
public record SyncPushEventDto(
    Guid EventId,
    long SequenceNumber,
    string EntityType,
    Guid EntityId,
    string Operation,
    string PayloadJson,
    string ChecksumSha256,
    DateTimeOffset CreatedAtUtc);

/// <summary>One HQ→Branch push batch for the branch <see cref="BranchId"/>.</summary>
public record BranchSyncPushRequest(
    Guid BranchId,
    List<SyncPushEventDto> Events);
