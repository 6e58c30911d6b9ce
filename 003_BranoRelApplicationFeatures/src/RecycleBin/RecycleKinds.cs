/*
 * Normalizes the kind strings that callers send to the Recycle Bin into six canonical constants,
 * then turns them into display labels or rejects them. Parse is the lenient step. Require wraps
 * Parse and turns a miss into a ValidationAppException keyed on "Kind". Label expects a canonical
 * value such as Parse or Require returns.
 */
using BranoRel.Shared.Exceptions;
using FluentValidation.Results;

namespace BranoRel.Application.Features.RecycleBin
{
    /// <summary>
    /// The master kinds the Recycle Bin can park and restore.
    /// </summary>
    public static class RecycleKinds
    {
        /// <summary>
        /// These are the canonical kind values: Parse returns only these or null, and Label matches
        /// against them exactly, so "stock_item" passed straight to Label gives "record".
        /// </summary>
        public const string Ledger = "ledger";
        public const string StockItem = "stockItem";
        public const string StockGroup = "stockGroup";
        public const string StockCategory = "stockCategory";
        public const string Unit = "unit";
        public const string AccountGroup = "accountGroup";

        /// <summary>Accepts "stockItem", "StockItem", "stock_item", and plural forms.</summary>
        public static string? Parse(string kind)
        {
            // Only hyphens and underscores are stripped before lowercasing, so "Stock-Items"
            // becomes "stockitems" and maps to StockItem, while "stock item" keeps its space and
            // yields null; a null kind becomes empty and also yields null.
            string k = (kind ?? "").Replace("-", "").Replace("_", "").ToLowerInvariant();
            return k switch
            {
                "ledger" or "ledgers" => Ledger,
                "stockitem" or "stockitems" or "item" or "items" => StockItem,
                "itemgroup" or "stockgroup" or "itemgroups" or "stockgroups"
                    or "stockitemgroup" or "stockitemgroups" => StockGroup,
                "stockcategory" or "stockcategories" or "category" or "categories" => StockCategory,
                "unit" or "units" => Unit,
                "accountgroup" or "accountgroups" => AccountGroup,
                _ => null,
            };
        }

        /// <summary>
        /// Lists each canonical kind exactly once, in this fixed order.
        /// </summary>
        public static readonly string[] Masters =
            {
                StockItem,
                Ledger,
                StockGroup,
                StockCategory,
                Unit,
                AccountGroup,
            };

        /// <summary>A short name for activity descriptions and error messages.</summary>
        public static string Label(string kind) =>
            kind switch
            {
                Ledger => "ledger",
                StockItem => "stock item",
                StockGroup => "stock group",
                StockCategory => "stock category",
                Unit => "unit",
                AccountGroup => "account group",
                _ => "record",
            };

        /// <summary>Parse or throw a 400 naming what the Recycle Bin does hold.</summary>
        public static string Require(string kind) =>
            Parse(kind)
            ?? throw new ValidationAppException(
                new Dictionary<string, string[]>
                {
                    ["Kind"] = new[] { $"'{kind}' is not something the Recycle Bin holds." },
                }
            );
    }
}
