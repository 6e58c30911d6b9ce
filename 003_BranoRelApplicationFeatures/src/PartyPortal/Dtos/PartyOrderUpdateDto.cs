using System;

namespace BranoRel.Application.Features.PartyPortal.Dtos;

/// <summary>
/// One row in a party order's update history — sourced from the SignalR
/// event log (<c>AppDbContext.EventLogs</c>) read-only. Backs the timeline
/// panel on the order detail page.
/// </summary>
public record PartyOrderUpdateDto(
    string         Title,
    string         Message,
    DateTimeOffset At);
