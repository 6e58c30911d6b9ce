namespace BranoRel.Api.Controllers;
public record SyncEnvelopeApiResponse(long ServerSequence, Guid CompanyId, string EntityName, Guid EntityId, int Operation, string PayloadJson, DateTimeOffset ServerModifiedUtc, Guid LastModifiedByDeviceId);
/// <summary>
/// One page of pulled envelopes, with NextServerSequence and HasMore given beside the list rather
/// than derived from it.
/// </summary>
public record SyncPullApiResponse(IReadOnlyList<SyncEnvelopeApiResponse> Envelopes, long NextServerSequence, bool HasMore);
/// <summary>
/// BaseServerSequence is nullable, so a change item may carry no base sequence at all.
/// </summary>
public record SyncPushChangeItemApi(long ClientChangeId, string EntityName, Guid EntityId, int Operation, long? BaseServerSequence, string PayloadJson);
public record SyncPushRequestApi(Guid DeviceId, Guid CompanyId, IReadOnlyList<SyncPushChangeItemApi> Changes);
/// <summary>
/// ServerVersionJson and Reason are nullable; Status is a plain int, not an enum.
/// </summary>
public record SyncPushResultItemApi(long ClientChangeId, string EntityName, Guid EntityId, int Status, string? ServerVersionJson, string? Reason);
public record SyncPushResponseApi(IReadOnlyList<SyncPushResultItemApi> Results, long CurrentServerSequence);
