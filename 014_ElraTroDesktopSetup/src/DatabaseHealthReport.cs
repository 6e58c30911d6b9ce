/*
 * Holds the outcome of a database health check as lists of problems, warnings and passed checks,
 * and turns them into one-line texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BranoRel.Domain.Entities;
using BranoRel.Persistence;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.Setup;

/// <summary>Result of a database health check.</summary>
public sealed record DatabaseHealthReport(
    bool Healthy,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Passed,
    DateTime CheckedAt)
{
    /// <summary>
    /// A healthy report shows only its warnings and a damaged one only its problems, joined by
    /// spaces; one warning gives "Healthy, with 1 warning(s): " plus that warning.
    /// </summary>
    public string Summary => Healthy
        ? (Warnings.Count == 0 ? "Healthy - all checks passed." : "Healthy, with " + Warnings.Count + " warning(s): " + string.Join(" ", Warnings))
        : "PROBLEM: " + string.Join(" ", Problems);

    /// <summary>
    /// Gives only the state and the warning count, without the messages themselves.
    /// </summary>
    public string Short => Healthy ? (Warnings.Count == 0 ? "Healthy" : $"Healthy ({Warnings.Count} warning(s))") : "Damaged - needs attention";
}
