namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Ambient per-request state that lets a report handler run a multi-company
/// pass as one shared scope instead of independent per-company passes.
/// </summary>
public interface IGroupReportScope
{
    /// <summary>True while a multi-company report pass is in effect.</summary>
    bool IsActive { get; }

    /// <summary>Begins a group scope. Returns null when one is already active,
    /// so a nested call never opens a second, inner pass.</summary>
    IDisposable? Begin();
}
