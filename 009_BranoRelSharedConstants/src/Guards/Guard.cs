using System.Runtime.CompilerServices;

namespace BranoRel.Shared.Guards;

/// <summary>
/// Argument checks the entities run on their input. Each returns the value it checked, so it can
/// be assigned in the same line; a bad value throws an <see cref="ArgumentException"/> naming the
/// parameter.
/// </summary>
public static class Guard
{
    public static Guid AgainstEmpty(Guid value, [CallerArgumentExpression(nameof(value))] string? parameterName = null)
    {
        if (value == Guid.Empty)
            throw new ArgumentException($"{parameterName} cannot be empty.", parameterName);
        return value;
    }

    public static string AgainstNullOrWhiteSpace(string? value, [CallerArgumentExpression(nameof(value))] string? parameterName = null)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{parameterName} cannot be null or empty.", parameterName);
        return value;
    }

    public static decimal AgainstNegative(decimal value, [CallerArgumentExpression(nameof(value))] string? parameterName = null)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(parameterName, value, $"{parameterName} cannot be negative.");
        return value;
    }
}
