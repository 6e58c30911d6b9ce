/*
 * Gives the current UTC instant, and today's date as BusinessClock reports it.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Infrastructure.Services;

public class DateTimeProvider : IDateTimeProvider
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public DateOnly Today => BusinessClock.Today;
}
