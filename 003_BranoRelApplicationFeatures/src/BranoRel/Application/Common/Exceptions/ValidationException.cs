namespace BranoRel.Application.Common.Exceptions;

/// <summary>
/// A single-message validation failure raised outside a validator; answered like a FluentValidation
/// failure (400, ECP-1000).
/// </summary>
public sealed class ValidationException : FluentValidation.ValidationException
{
    public ValidationException(string message) : base(message) { }
}
