namespace BranoRel.Shared.Exceptions;

/// <summary>A request failed validation in a handler; <see cref="Errors"/> lists the messages per field.</summary>
public sealed class ValidationAppException : AppException
{
    public ValidationAppException(IDictionary<string, string[]> errors)
        : base("One or more validation errors occurred.")
        => Errors = errors;

    public IDictionary<string, string[]> Errors { get; }
}
