using System.Globalization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Common;

/// <summary>
/// Item group and stock category codes: 3-digit numbers, 001-999.
/// A typed code such as 15 is stored as 015; the default for the 26th group is 026.
/// </summary>
public static class MasterCodes
{
    public const int Digits = 3;
    public const int MaxNumber = 999;
    public const string InvalidMessage = "The code must be a number of 1 to 3 digits (001 to 999).";

    /// <summary>15 becomes 015, so the codes of the master line up in a list.</summary>
    public static string Format(int number) => number.ToString("D" + Digits, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the number of a valid code, or null for blank, longer than 3 characters, non-digit,
    /// or 0/000; surrounding spaces are ignored, so " 7 " gives 7.
    /// </summary>
    public static int? NumberOf(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var trimmed = code.Trim();
        // The length check comes first, so int.Parse only sees at most 3 ASCII digits and cannot
        // overflow or throw.
        if (trimmed.Length > Digits || !trimmed.All(char.IsAsciiDigit))
        {
            return null;
        }

        var number = int.Parse(trimmed, CultureInfo.InvariantCulture);
        return number is >= 1 and <= MaxNumber ? number : null;
    }

    /// <summary>Blank passes (a code is generated then); otherwise the code must be a valid number.</summary>
    public static bool IsValidOrBlank(string? code) => string.IsNullOrWhiteSpace(code) || NumberOf(code) is not null;

    /// <summary>"015" or "15" is the same group, so a code counts as one number.</summary>
    public static string? Normalize(string? code)
    {
        // Blank means "no code typed" and returns null so the caller can assign the next number; a
        // non-blank invalid code throws instead.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        int? number = NumberOf(code);
        if (number == null)
        {
            throw new ConflictException(InvalidMessage);
        }

        return Format(number.Value);
    }

    /// <summary>
    /// Codes that are not valid numbers count as 0, and an empty list gives 0, so the first code
    /// handed out is 001.
    /// </summary>
    private static int Highest(List<string> codes) =>
        codes.Select(c => NumberOf(c) ?? 0).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Query filters are ignored so that codes of rows they hide still count, and a new default
    /// never reuses one of them.
    /// </summary>
    public static async Task<int> HighestItemGroupNumberAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        Highest(await db.StockItemGroups.IgnoreQueryFilters()
            .Where(g => g.CompanyId == companyId && g.Code != null)
            .Select(g => g.Code!).ToListAsync(ct));

    public static async Task<int> HighestCategoryNumberAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        Highest(await db.StockCategories.IgnoreQueryFilters()
            .Where(c => c.CompanyId == companyId && c.Code != null)
            .Select(c => c.Code!).ToListAsync(ct));

    /// <summary>
    /// Gives highest + 1 and never wraps: once 999 is used the caller must type a free lower code.
    /// </summary>
    private static string NextOrThrow(int highest, string what) =>
        highest >= MaxNumber
            ? throw new ConflictException($"All {MaxNumber} {what} codes are used. Type a free code (1 to 3 digits) for this one.")
            : Format(highest + 1);

    public static async Task<string> NextItemGroupCodeAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        NextOrThrow(await HighestItemGroupNumberAsync(db, companyId, ct), "item group");

    public static async Task<string> NextCategoryCodeAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        NextOrThrow(await HighestCategoryNumberAsync(db, companyId, ct), "stock category");

    /// <summary>015 and 15 are the same group, so a colliding code check counts as a number.</summary>
    public static async Task<bool> ItemGroupCodeTakenAsync(IApplicationDbContext db, Guid companyId, string code, Guid? exceptId, CancellationToken ct)
    {
        var number = NumberOf(code);
        // Compares by number, not by text, so a stored "15" and a typed "015" collide; exceptId
        // leaves the row being edited out.
        var codes = await db.StockItemGroups
            .Where(g => g.CompanyId == companyId && g.Id != exceptId && g.Code != null)
            .Select(g => g.Code!).ToListAsync(ct);

        return codes.Any(c => NumberOf(c) == number);
    }

    public static async Task<bool> CategoryCodeTakenAsync(IApplicationDbContext db, Guid companyId, string code, Guid? exceptId, CancellationToken ct)
    {
        var number = NumberOf(code);
        var codes = await db.StockCategories
            .Where(c => c.CompanyId == companyId && c.Id != exceptId && c.Code != null)
            .Select(c => c.Code!).ToListAsync(ct);

        return codes.Any(c => NumberOf(c) == number);
    }
}
