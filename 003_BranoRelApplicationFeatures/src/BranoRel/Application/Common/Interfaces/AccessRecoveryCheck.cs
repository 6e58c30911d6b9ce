namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Outcome of an access-recovery check: whether it passed, the grant and
/// method it used, or the problem that refused it.
/// </summary>
public sealed record AccessRecoveryCheck(
    bool Ok,
    string? GrantId,
    string? Method,
    string? Problem = null)
{
    /// <summary>
    /// A refusal carries only the problem; grant and method are always null.
    /// </summary>
    public static AccessRecoveryCheck Refused(string problem) => new(false, null, null, problem);
}
