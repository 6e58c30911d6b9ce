namespace BranoRel.Application.Common.Exceptions;

/// <summary>
/// A request that is malformed as a whole (e.g. a route id that does not match the body). It is a
/// validation failure, so it is answered like one (400, ECP-1000).
/// </summary>
public sealed class BadRequestException : FluentValidation.ValidationException
{
    public BadRequestException(string message) : base(message) { }
}
