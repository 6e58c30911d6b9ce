/*
 * Resolves names for Designer expressions through a chain of scopes, each holding its own field
 * map, optional row scopes and an optional parent that is asked when a name is missing here.
 */
namespace BranoRel.Application.Features.Designer.Expressions;

public sealed class DesignerScope : IDesignerScope
{
    private readonly IReadOnlyDictionary<string, object?> _fields;
    private readonly IDesignerScope? _parent;

    public DesignerScope(
        IReadOnlyDictionary<string, object?> fields,
        IReadOnlyList<IDesignerScope>? rows = null,
        IDesignerScope? parent = null)
    {
        _fields = fields;
        Rows = rows;
        _parent = parent;
    }

    /// <summary>
    /// TryGet never searches these rows.
    /// </summary>
    public IReadOnlyList<IDesignerScope>? Rows { get; }

    public bool TryGet(string name, out object? value)
    {
        // Mais específico vence: a linha atual (_fields) sobrepõe o escopo pai.
        if (_fields.TryGetValue(name, out value))
            return true;
        if (_parent != null)
            return _parent.TryGet(name, out value);

        // Returning false separates a missing name from a field stored as null, which returns
        // true.
        value = null;
        return false;
    }
}
