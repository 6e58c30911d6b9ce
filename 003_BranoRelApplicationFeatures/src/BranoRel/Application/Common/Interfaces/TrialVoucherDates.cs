namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// The trial rule: a trial licence may date vouchers only on the 1st or 2nd
/// of a month.
/// </summary>
public static class TrialVoucherDates
{
    public const string Message =
        "This is the trial version: vouchers can be dated only on the 1st or 2nd of a month. Activate your licence (Help > License) to enter vouchers on any date.";

    /// <summary>
    /// Only the day is checked; for example 2 March is allowed and 3 March is refused, in any month
    /// or year.
    /// </summary>
    public static bool IsAllowed(DateOnly date) => date.Day is 1 or 2;
}
