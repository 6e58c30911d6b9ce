namespace BranoRel.Shared.Exceptions;

/// <summary>The request clashes with existing data (a duplicate name / number, or a state that does not allow it).</summary>
public sealed class ConflictException : AppException
{
    public ConflictException(string message) : base(message) { }
}
