namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>How a row colours one piece of <see cref="ItemSearchDetail"/>.</summary>
public enum ItemSearchDetailKind
{
    Plain,
    Rate,
    Stock,
    Code
}
