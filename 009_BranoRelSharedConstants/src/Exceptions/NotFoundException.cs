namespace BranoRel.Shared.Exceptions;

/// <summary>The record asked for does not exist (deleted, or of another company).</summary>
public sealed class NotFoundException : AppException
{
    public NotFoundException(string message) : base(message) { }

    public NotFoundException(string name, object key)
        : base($"{name} ({key}) was not found.") { }
}
