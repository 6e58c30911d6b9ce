/*
 * Holds what pagination produces for one page, and the scope used when it is written. Each
 * Placement is one band, detail row, column header or filler, set at a fixed top and height, with
 * the scope its elements read from. Order is the band's position in the layout, or -1 for page
 * headers and footers. PageScope answers Page.Number and Page.Count as decimals, ignoring case. It
 * passes every other name, and its rows, to the wrapped scope.
 */
using System.Collections.Generic;
using BranoRel.Application.Features.Designer.Expressions;

namespace BranoRel.Application.Features.Designer.Layouts;

public static partial class PrintLayoutRenderer
{
    /// <summary>One page's contents, with paging fields resolved at the very end.</summary>
    private sealed class PageBuild
    {
        public List<Placement> Items { get; } = new();
    }
    private sealed record Placement(LayoutBand Band, IReadOnlyList<LayoutElement> Elements, IDesignerScope Scope,
        decimal Top, decimal Height, bool Zebra, int Order = -1);

    /// <summary>A scope that adds Page.Number / Page.Count on top of a document's scope.</summary>
    private sealed class PageScope : IDesignerScope
    {
        private readonly IDesignerScope _inner;
        private readonly int _number, _count;
        public PageScope(IDesignerScope inner, int number, int count) { _inner = inner; _number = number; _count = count; }
        public IReadOnlyList<IDesignerScope> Rows => _inner.Rows;
        public bool TryGet(string name, out object? value)
        {
            if (name.Equals("Page.Number", StringComparison.OrdinalIgnoreCase)) { value = (decimal)_number; return true; }
            if (name.Equals("Page.Count", StringComparison.OrdinalIgnoreCase)) { value = (decimal)_count; return true; }
            return _inner.TryGet(name, out value);
        }
    }
}
