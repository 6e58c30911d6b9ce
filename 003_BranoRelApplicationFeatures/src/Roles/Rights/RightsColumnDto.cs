namespace BranoRel.Application.Features.Roles.Rights;

/// <summary>A right column: its Key and display Label.</summary>
public sealed record RightsColumnDto(string Key, string Label);
