using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Common.Behaviors;

/// <summary>
/// Outermost behaviour: logs a failure that is not one of the application's own refusals, with the
/// request that caused it, and lets it travel on to the host's exception handling, which turns it
/// into the reply.
/// </summary>
public class UnhandledExceptionBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly ILogger<UnhandledExceptionBehavior<TRequest, TResponse>> _logger;

    public UnhandledExceptionBehavior(ILogger<UnhandledExceptionBehavior<TRequest, TResponse>> logger) => _logger = logger;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        try
        {
            return await next();
        }
        catch (Exception ex) when (ex is not (AppException or ValidationException or OperationCanceledException))
        {
            _logger.LogError(ex, "Unhandled exception for request {Request}", typeof(TRequest).Name);
            throw;
        }
    }
}
