namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>A layout that cannot be read or printed; the message is shown to the user.</summary>
public sealed class PrintLayoutException : Exception
{
    public PrintLayoutException(string message) : base(message) { }
}
