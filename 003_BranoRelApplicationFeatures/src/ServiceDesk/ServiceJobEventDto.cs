/*
 * Immutable record of one service job event: its UTC time, who recorded it, its status and label,
 * and a note.
 */
using BranoRel.Domain.Entities.Service;

namespace BranoRel.Application.Features.ServiceDesk;

public sealed record ServiceJobEventDto(DateTimeOffset AtUtc, string By, ServiceJobStatus Status, string StatusLabel, string Note);
