/*
 * Times each request's handling with a stopwatch started before the rest of the pipeline runs. It
 * then logs the request type's name with the elapsed milliseconds.
 */
using System.Diagnostics;
using MediatR;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Common.Behaviors;

/// <summary>Logs every request with the time its handling took.</summary>
public class LoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly ILogger<LoggingBehavior<TRequest, TResponse>> _logger;

    public LoggingBehavior(ILogger<LoggingBehavior<TRequest, TResponse>> logger) => _logger = logger;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        // The log call sits in finally, so a request that throws is still logged with its time
        // before the exception travels on.
        try
        {
            return await next();
        }
        finally
        {
            _logger.LogInformation("{Request} handled in {ElapsedMs} ms", typeof(TRequest).Name, watch.ElapsedMilliseconds);
        }
    }
}
