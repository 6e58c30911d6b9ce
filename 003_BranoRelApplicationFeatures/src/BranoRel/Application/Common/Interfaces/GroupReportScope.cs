/*
 * Counts nested report scopes: each Begin raises a depth counter and returns a handle whose
 * disposal lowers it, so IsActive stays true until every open scope is disposed.
 */
namespace BranoRel.Application.Common.Interfaces;

/// <summary>Tracks whether a (possibly nested) group report scope is active.</summary>
public sealed class GroupReportScope : IGroupReportScope
{
    private int _depth;
    public bool IsActive => _depth > 0;
    public IDisposable Begin()
    {
        _depth++;
        return new Releaser(this);
    }
    private sealed class Releaser(GroupReportScope owner) : IDisposable
    {
        private GroupReportScope? _owner = owner;
        public void Dispose()
        {
            // Swapping the owner to null makes a repeated Dispose do nothing, and the depth check
            // keeps the counter from going below zero.
            if (Interlocked.Exchange(ref _owner, null) is { _depth: > 0 } o) o._depth--;
        }
    }
}
