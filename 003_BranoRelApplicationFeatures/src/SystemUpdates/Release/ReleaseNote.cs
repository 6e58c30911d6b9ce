/*
 * Holds one release note as an immutable record: its version, release date, title and list of
 * highlights.
 */
namespace BranoRel.Application.Features.SystemUpdates.Release;

/// <summary>
/// Record equality compares Highlights by list reference, not by the strings it contains.
/// </summary>
public sealed record ReleaseNote(string Version, DateOnly Date, string Title, System.Collections.Generic.IReadOnlyList<string> Highlights);
