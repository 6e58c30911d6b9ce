using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Shared figure helpers for the Statement of Financial Position and Statement of Comprehensive Income
/// views and their print (PDF) artifacts. Pure: no I/O.
///
/// <para>
/// Net totals use a <b>debit − credit</b> convention: a credit-normal account (liability / equity / income) has a
/// negative net, so credit-normal classes are negated to be reported as positive magnitudes
/// — that is why working capital is <c>CurrentAssets − CurrentLiabilities</c> where
/// <see cref="WorkingCapitalResult.CurrentLiabilities"/> is reported as a positive magnitude.
/// </para>
/// </summary>
public static class FinancialFigures
{
    /// <summary>
    /// Profit as a percentage of sales, rounded to two decimal places (midpoints away from zero).
    /// Returns zero when there are no sales.
    /// </summary>
    public static decimal MarginPercent(decimal profit, decimal sales)
    {
        // Example: profit 25 on sales 80 gives 31.25; profit 1 on sales 3 gives 33.333… and rounds
        // to 33.33. A zero sales figure returns 0 instead of dividing by zero.
        return sales == 0m ? 0m : Math.Round(profit * 100m / sales, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Classifies statement lines into current assets and current liabilities by walking each line's
    /// account group and its ancestors, and adds each line's <see cref="Line.Net"/>.
    /// </summary>
    public static WorkingCapitalResult WorkingCapital(
        IEnumerable<Line> lines,
        IEnumerable<Group> groups)
    {
        // Filled before any line is classified, because Kind looks parents up here. A group id
        // listed twice keeps its last entry.
        var byId = new Dictionary<Guid, Group>();

        // Nearest "Current Assets" / "Current Liabilities" ancestor wins; depth-capped against cycles.
        int Kind(Guid groupId)
        {
            var cursor = groupId;
            // The depth limit stops a parent loop in the data from walking forever. It also means
            // a matching ancestor more than ten levels up is not found.
            for (var depth = 0; depth < 10 && byId.TryGetValue(cursor, out var g); depth++)
            {
                if (g.Name.Trim().Equals("Current Assets", StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }

                if (g.Name.Trim().Equals("Current Liabilities", StringComparison.OrdinalIgnoreCase))
                {
                    return 2;
                }

                // A null or empty parent ends the walk, so the line counts as neither class.
                if (!(g.ParentId is var pid) || pid is not Guid id || id == Guid.Empty)
                {
                    break;
                }

                cursor = id;
            }

            return 0;
        }

        foreach (var group in groups)
        {
            byId[group.Id] = group;
        }

        decimal currentAssets = 0m, currentLiab = 0m;
        foreach (var line in lines)
        {
            // A line whose group is unknown, or which has no Current Assets or Current Liabilities
            // ancestor, adds nothing.
            switch (Kind(line.GroupId))
            {
                case 1: currentAssets += line.Net; break;
                case 2: currentLiab += line.Net; break;
            }
        }

        // Liabilities total as a negative debit − credit figure, so negating gives a positive
        // magnitude. Example: nets of −500 report as 500.
        return new WorkingCapitalResult(currentAssets, -currentLiab);
    }

    /// <summary>
    /// A statement's account group: its stable id, display name, and the id of its parent group
    /// (<see langword="null"/> for a top-level group).
    /// </summary>
    public readonly record struct Group(Guid Id, string Name, Guid? ParentId);

    /// <summary>
    /// One statement line: the stable id of the account group its account sits in and the line's net as a
    /// D − C figure.
    /// </summary>
    public readonly record struct Line(Guid GroupId, decimal Net);

    /// <summary>
    /// Current assets and current liabilities as reported by <see cref="FinancialFigures.WorkingCapital"/>.
    /// </summary>
    public readonly record struct WorkingCapitalResult(decimal CurrentAssets, decimal CurrentLiabilities)
    {
        /// <summary>
        /// Current assets less current liabilities.
        /// </summary>
        public decimal WorkingCapital => CurrentAssets - CurrentLiabilities;
    }
}
