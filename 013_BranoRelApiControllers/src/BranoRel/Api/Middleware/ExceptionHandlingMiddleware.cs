using BranoRel.Application.Common.Exceptions;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Api.Middleware;

/// <summary>
/// Turns the exceptions of the application layer into HTTP answers in the shape the desktop client reads
/// (<c>ErpApi.Describe</c>/<c>ErrorCode</c>): a problem document with <c>title</c>, <c>status</c>,
/// <c>detail</c>, the validation bag under <c>errors</c>, an optional <c>code</c> and the <c>errorId</c>
/// the failure is logged under.
/// </summary>
public sealed class ExceptionHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ExceptionHandlingMiddleware> _logger;

    public ExceptionHandlingMiddleware(RequestDelegate next, ILogger<ExceptionHandlingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // The caller went away; there is nobody to answer.
        }
        catch (Exception ex) when (!context.Response.HasStarted)
        {
            await WriteAsync(context, ex);
        }
    }

    private async Task WriteAsync(HttpContext context, Exception ex)
    {
        // The same errorId is in the log line and the body, so a client's report can be matched to
        // the log.
        var errorId = Guid.NewGuid().ToString();
        var (status, title, detail, code, errors) = Map(ex);

        // Only 5xx answers are logged as errors with the exception. Client errors get one
        // information line with the message.
        if (status >= StatusCodes.Status500InternalServerError)
            _logger.LogError(ex, "Request {Method} {Path} failed ({ErrorId})", context.Request.Method, context.Request.Path, errorId);
        else
            _logger.LogInformation("Request {Method} {Path} answered {Status}: {Message} ({ErrorId})",
                context.Request.Method, context.Request.Path, status, ex.Message, errorId);

        var body = new Dictionary<string, object?>
        {
            ["title"] = title,
            ["status"] = status,
            ["detail"] = detail,
            ["errorId"] = errorId,
        };
        if (code is not null) body["code"] = code;
        if (errors is not null) body["errors"] = errors;

        // Clear drops any headers and buffered body. Nothing has been sent, since HasStarted was
        // false.
        context.Response.Clear();
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(body, (System.Text.Json.JsonSerializerOptions?)null, "application/problem+json");
    }

    /// <summary>
    /// Arms are tried in order, so a type must stay above any of its base types listed here.
    /// AppException comes after the specific exceptions. FluentValidation errors are grouped by
    /// property, with a null name as "", and repeated messages are kept once. With no errors the
    /// message becomes the detail. An ArgumentException is a 400 only when thrown from the Domain
    /// or Shared assembly, otherwise a 500. The 500 answer never carries the exception message.
    /// </summary>
    private static (int Status, string Title, string? Detail, string? Code, IDictionary<string, string[]>? Errors) Map(Exception ex) => ex switch
    {
        ValidationAppException v => (StatusCodes.Status400BadRequest, v.Message, null, null, v.Errors),
        FluentValidation.ValidationException v when v.Errors.Any() => (StatusCodes.Status400BadRequest,
            "One or more validation errors occurred.", null, null,
            v.Errors.GroupBy(e => e.PropertyName ?? string.Empty)
                .ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).Distinct().ToArray())),
        FluentValidation.ValidationException v => (StatusCodes.Status400BadRequest, "Bad Request", v.Message, null, null),
        NotFoundException => (StatusCodes.Status404NotFound, "Not Found", ex.Message, null, null),
        ConflictException => (StatusCodes.Status409Conflict, "Conflict", ex.Message, null, null),
        ForbiddenException f => (StatusCodes.Status403Forbidden, "Forbidden", ex.Message, f.Code, null),
        LicenseRequiredException l => (StatusCodes.Status403Forbidden, "Forbidden", ex.Message, l.LicenseCode, null),
        BranchDataOnHoldException => (StatusCodes.Status423Locked, "Locked", ex.Message, null, null),
        CredentialRejectedException c => (StatusCodes.Status401Unauthorized, "Unauthorized", ex.Message, c.Code, null),
        UnauthorizedAccessException => (StatusCodes.Status401Unauthorized, "Unauthorized", ex.Message, null, null),
        GspApiException g => (StatusCodes.Status502BadGateway, "Bad Gateway", ex.Message, g.NicErrorCodes, null),
        AppException => (StatusCodes.Status400BadRequest, "Bad Request", ex.Message, null, null),
        // The domain entities' own guards (a GST rate above 100%, an empty id): the caller's input.
        ArgumentException when ex.TargetSite?.DeclaringType?.Assembly is { } thrower
            && (thrower == typeof(BranoRel.Domain.Common.BaseEntity).Assembly || thrower == typeof(BranoRel.Shared.Guards.Guard).Assembly)
            => (StatusCodes.Status400BadRequest, "Bad Request", ex.Message, null, null),
        _ => (StatusCodes.Status500InternalServerError, "Internal Server Error", "An unexpected error occurred.", null, null),
    };
}
