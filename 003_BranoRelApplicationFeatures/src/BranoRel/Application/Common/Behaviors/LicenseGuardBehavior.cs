/*
 * Stops every request before its handler when the licence guard reports Locked or any higher
 * level. Otherwise the request passes on unchanged.
 */
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Common.Behaviors;

/// <summary>
/// Refuses every request while the licence is locked. Without a registered
/// <see cref="ILicenseGuard"/> nothing is enforced.
/// </summary>
public class LicenseGuardBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly ILicenseGuard? _guard;

    /// <summary>
    /// Defaults to null, so the behaviour can still be built when no guard is registered.
    /// </summary>
    public LicenseGuardBehavior(ILicenseGuard? guard = null) => _guard = guard;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // A blank guard message falls back to the default wording, and the guard's code is carried
        // on the exception.
        if (_guard is not null && _guard.Level >= LicenseLevel.Locked)
            throw new LicenseRequiredException(
                string.IsNullOrWhiteSpace(_guard.Message) ? "The licence does not allow this. Activate or renew the licence." : _guard.Message,
                _guard.Code);
        return await next();
    }
}
