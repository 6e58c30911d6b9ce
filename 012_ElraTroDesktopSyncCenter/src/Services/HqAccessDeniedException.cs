using ElraTro.Desktop.Core.Sync;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// HQ refused the request. Carries the HQ problem so the diagnosis can advise the right action.
/// </summary>
public sealed class HqAccessDeniedException : Exception
{
    public HqAuthProblem Problem { get; }

    /// <summary>
    /// The problem's summary becomes the exception message, so logs show it without reading
    /// Problem.
    /// </summary>
    public HqAccessDeniedException(HqAuthProblem problem) : base(problem.Summary) => Problem = problem;
}
