using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// Raw SQL Server / EF Core error text is written for developers, not for the operator who
/// imported the file. This turns the raw text into something a person can act on.
/// </summary>
public static class MasterImportDbErrors
{
    /// <summary>
    /// SQL Server's duplicate-key message: the table, the unique index and, when given, the key
    /// value. The schema prefix is dropped so Friendly can match the bare table name.
    /// </summary>
    private static readonly Regex Duplicate = new(
        @"duplicate key row in object '(?:\w+\.)?(?<table>[^']+)' with unique index '(?<index>[^']+)'\.(?:\s*The duplicate key value is \((?<value>.*)\))?",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// SQL Server's "String or binary data would be truncated" message, which names the table,
    /// the column and, when available, the start of the value.
    /// </summary>
    private static readonly Regex Truncated = new(
        @"truncated in table '(?:[^.']+\.)*(?<table>[^']+)', column '(?<column>[^']+)'(?:\. Truncated value: '(?<value>.*?)')?",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public static string Explain(string detail)
    {
        detail ??= string.Empty;

        var duplicate = Duplicate.Match(detail);
        if (duplicate.Success)
        {
            var what = Friendly(duplicate.Groups["table"].Value);
            // The last underscore-separated part of the index name is taken as the column, e.g.
            // "IX_StockItems_Code" gives "Code"; an index name of only underscores falls back to
            // "value".
            var index = duplicate.Groups["index"].Value.Split('_', StringSplitOptions.RemoveEmptyEntries);
            var column = index.Length > 0 ? index[^1] : "value";
            var value = duplicate.Groups["value"].Success ? duplicate.Groups["value"].Value : string.Empty;
            // A key scoped by a leading Guid shows only the value after that scope.
            var comma = value.IndexOf(',');
            // Only the first comma is checked, so "guid, A, B" shows "A, B"; a first part that is
            // not a Guid keeps the whole value.
            if (comma >= 0 && Guid.TryParse(value[..comma].Trim(), out _))
            {
                value = value[(comma + 1)..].Trim();
            }
            var shown = value.Length == 0 ? "an empty value" : $"'{value}'";
            return $"two {what} would have the same {column} {shown} (a master in the Recycle Bin also keeps its {column}).";
        }

        var truncated = Truncated.Match(detail);
        if (truncated.Success)
        {
            var value = truncated.Groups["value"].Success && truncated.Groups["value"].Value.Length > 0
                ? $" (it starts '{truncated.Groups["value"].Value}')"
                : string.Empty;
            return $"a {truncated.Groups["column"].Value} of {Friendly(truncated.Groups["table"].Value)} " +
                   $"is longer than the field allows{value}.";
        }

        // Checked after the two patterns, so a message naming both a duplicate key and a foreign
        // key is explained as a duplicate.
        if (detail.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
        {
            return "a row points to a group, category or unit that no longer exists.";
        }

        // Anything unrecognised falls back to its first line, capped at 300 characters plus "...".
        var firstLine = detail.Split('\n', StringSplitOptions.None)[0].Trim();
        return firstLine.Length <= 300 ? firstLine : firstLine[..300] + "...";
    }

    private static string Friendly(string table) => table switch
    {
        "StockItems" => "stock items",
        "StockItemGroups" => "stock groups",
        "StockCategories" => "stock categories",
        "Units" => "units",
        "Ledgers" => "ledgers",
        "AccountGroups" => "account groups",
        "IssuedBarcodes" => "generated barcodes",
        _ => table
    };
}
