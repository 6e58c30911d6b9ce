namespace BranoRel.Application.Features.Designer.Expressions;

/// <summary>
/// A name scope for expression evaluation: resolves an identifier to a
/// value, plus — for aggregate roots — the repeated rows underneath.
/// </summary>
public interface IDesignerScope
{
    /// <summary>Identifier lookup. "Not found" is <c>false</c>, never an exception;
    /// a bound name with a null value is found with <c>null</c>.</summary>
    bool TryGet(string name, out object? value);

    /// <summary>Rows beneath this scope — what <c>Sum(child.field)</c> walks one
    /// level deep. Empty when there are none.</summary>
    IReadOnlyList<IDesignerScope> Rows { get; }
}
