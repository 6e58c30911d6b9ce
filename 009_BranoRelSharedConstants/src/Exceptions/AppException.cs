namespace BranoRel.Shared.Exceptions;

/// <summary>
/// Base of the application's own business and access refusals; its message is meant to be shown
/// to the user as it is.
/// </summary>
public abstract class AppException : Exception
{
    protected AppException(string message) : base(message) { }
}
