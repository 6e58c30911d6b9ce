namespace BranoRel.Shared.Exceptions;

/// <summary>The user may not do this; <see cref="Code"/> optionally names the exact reason.</summary>
public sealed class ForbiddenException : AppException
{
    public ForbiddenException(string message, string? code = null) : base(message) => Code = code;

    public string? Code { get; }
}
