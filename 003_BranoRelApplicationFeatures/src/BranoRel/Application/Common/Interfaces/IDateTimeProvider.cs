/*
 * Supplies the current instant as a UTC DateTimeOffset and the current day as a DateOnly.
 */
namespace BranoRel.Application.Common.Interfaces;

public interface IDateTimeProvider
{
    DateTimeOffset UtcNow { get; }
    DateOnly Today { get; }
}
