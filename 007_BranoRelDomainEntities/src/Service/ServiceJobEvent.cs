/*
 * Immutable service job status entry with its time, actor and optional note.
 */
namespace BranoRel.Domain.Entities.Service;

public sealed record ServiceJobEvent(DateTimeOffset AtUtc, string By, ServiceJobStatus Status, string? Note);
