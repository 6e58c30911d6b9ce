using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record EnsureGstLedgersCommand(Guid CompanyId)
    : IRequest<EnsureGstLedgersResult>, ICompanyScopedRequest;

public record EnsureGstLedgersResult(
    IReadOnlyList<LedgerDto> Created,
    string? SkippedReason);

public class EnsureGstLedgersCommandValidator : AbstractValidator<EnsureGstLedgersCommand>
{
    public EnsureGstLedgersCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}

public static class GstLedgerNames
{
    public const string Cgst = "CGST";
    public const string Sgst = "SGST";
    public const string Igst = "IGST";
    public const string DutiesAndTaxes = "Duties & Taxes";

    public enum Head { None, Central, State, Integrated, Combined }

    /// <summary>
    /// Classifies a duty ledger name by the GST head it serves, using substring
    /// matches so custom names classify too.
    /// </summary>
    public static Head Classify(string name)
    {
        // Null, blank or whitespace names classify as None.
        var n = (name ?? string.Empty).Trim().ToLowerInvariant();
        if (n.Length == 0)
            return Head.None;

        // Order matters: "igst" contains "gst" and must win before the combined check, and
        // integrated is tested before central and state.
        if (n.Contains("igst") || n.Contains("integrated"))
            return Head.Integrated;
        if (n.Contains("cgst") || n.Contains("central tax"))
            return Head.Central;
        if (n.Contains("sgst") || n.Contains("utgst") || n.Contains("state tax") || n.Contains("ut tax"))
            return Head.State;

        // A name with "gst" but no specific head counts as one combined ledger, unless it is cess,
        // TDS or TCS, which are separate duties.
        if (n.Contains("gst")
            && !n.Contains("cess")
            && !n.Contains("tds")
            && !n.Contains("tcs"))
            return Head.Combined;

        return Head.None;
    }

    /// <summary>
    /// The CGST/SGST/IGST ledgers that are missing, in that order, each with the
    /// head it serves. A head is not missing when a duty ledger already serves it
    /// or a ledger with the exact name exists. Empty when any duty ledger is a
    /// combined GST ledger.
    /// </summary>
    public static IReadOnlyList<(string Name, Head Head)> Missing(
        IEnumerable<string> dutyLedgerNames,
        IEnumerable<string> allLedgerNames)
    {
        var heads = dutyLedgerNames.Select(Classify).ToHashSet();

        // A combined GST ledger covers every head, so nothing is reported missing.
        if (heads.Contains(Head.Combined))
            return Array.Empty<(string, Head)>();

        // Names are trimmed and compared case-insensitively, so " cgst " counts as an existing
        // CGST ledger.
        var existing = new HashSet<string>(
            allLedgerNames.Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var missing = new List<(string, Head)>();
        foreach (var (name, head) in new[]
            {
                (Cgst, Head.Central),
                (Sgst, Head.State),
                (Igst, Head.Integrated),
            })
        {
            // Either a duty ledger already serving the head or any ledger named exactly CGST, SGST
            // or IGST suppresses that entry.
            if (heads.Contains(head) || existing.Contains(name))
                continue;

            missing.Add((name, head));
        }

        return missing;
    }
}
