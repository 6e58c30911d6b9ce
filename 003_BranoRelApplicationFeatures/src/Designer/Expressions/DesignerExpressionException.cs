namespace BranoRel.Application.Features.Designer.Expressions;

/// <summary>
/// Erros de análise/tokenização/avaliação de fórmulas e templates do Designer.
/// Carrega a posição (índice no texto) do erro, se for possível atribuí-la.
/// </summary>
public sealed class DesignerExpressionException : Exception
{
    public DesignerExpressionException(string message, int position = 0) : base(message)
    {
        Position = position;
    }

    /// <summary>
    /// Zero-based index into the formula or template text. The constructor has no flag for an
    /// unknown position, so callers choose the value.
    /// </summary>
    public int Position { get; }
}
