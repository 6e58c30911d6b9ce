/*
 * Maps free-text unit symbols and names onto a fixed table of GST Unique Quantity Codes.
 * StandardList holds each code with its display name and a decimal count, and ByAlias maps
 * normalized spellings onto codes. GetUqc strips case, dots and spaces and looks the result up in
 * the alias table. FindStandard first tries an exact code match against the list and then falls
 * back to GetUqc. It returns only entries found in StandardList.
 */
namespace BranoRel.Shared.Constants;

/// <summary>
/// Standard GST Unique Quantity Codes, and the unit symbols and names that map to them.
/// </summary>
public static class GstUqcCodes
{
    /// <summary>
    /// 45 codes in alphabetical order of code. Decimals is 0 for count-type codes such as BOX, 3
    /// for measured ones such as KGS, and 2 only for OTH.
    /// </summary>
    public static readonly IReadOnlyList<Standard> StandardList = new[]
    {
        new Standard("BAG", "Bags",                 0), new Standard("BAL", "Bale",                 0), new Standard("BDL", "Bundles",              0),
        new Standard("BKL", "Buckles",              0), new Standard("BOU", "Billion of Units",     3), new Standard("BOX", "Box",                  0),
        new Standard("BTL", "Bottles",              0), new Standard("BUN", "Bunches",              0), new Standard("CAN", "Cans",                 0),
        new Standard("CBM", "Cubic Meters",         3), new Standard("CCM", "Cubic Centimeters",    3), new Standard("CMS", "Centimeters",          3),
        new Standard("CTN", "Cartons",              0), new Standard("DOZ", "Dozens",               0), new Standard("DRM", "Drums",                0),
        new Standard("GGK", "Great Gross",          0), new Standard("GMS", "Grammes",              3), new Standard("GRS", "Gross",                0),
        new Standard("GYD", "Gross Yards",          3), new Standard("KGS", "Kilograms",            3), new Standard("KLR", "Kilolitre",            3),
        new Standard("KME", "Kilometre",            3), new Standard("LTR", "Litre",                3), new Standard("MLT", "Millilitre",           3),
        new Standard("MTR", "Meters",               3), new Standard("MTS", "Metric Ton",           3), new Standard("NOS", "Numbers",              0),
        new Standard("OTH", "Others",               2), new Standard("PAC", "Packs",                0), new Standard("PCS", "Pieces",               0),
        new Standard("PRS", "Pairs",                0), new Standard("QTL", "Quintal",              3), new Standard("ROL", "Rolls",                0),
        new Standard("SET", "Sets",                 0), new Standard("SQF", "Square Feet",          3), new Standard("SQM", "Square Meters",        3),
        new Standard("SQY", "Square Yards",         3), new Standard("TBS", "Tablets",              0), new Standard("TGM", "Ten Gross",            0),
        new Standard("THD", "Thousands",            0), new Standard("TON", "Tonnes",               3), new Standard("TUB", "Tubes",                0),
        new Standard("UGS", "US Gallons",           3), new Standard("UNT", "Units",                0), new Standard("YDS", "Yards",                3)
    };

    /// <summary>
    /// A positional record, so two instances with the same code, name and decimals compare equal.
    /// </summary>
    public sealed record Standard(string Code, string Name, int Decimals)
    {
        /// <summary>
        /// For example, "KGS - Kilograms".
        /// </summary>
        public string Display => Code + " - " + Name;
        /// <summary>
        /// Makes string conversion, including interpolation, produce the same text as Display.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Keys are compared ignoring case and hold no dots or spaces, because GetUqc removes them
    /// first. Several targets (MGS, MLM, INH, FTS, CFT, KIT) have no entry in StandardList. PCS,
    /// PIECE and UNIT resolve to NOS, not to the PCS or UNT codes.
    /// </summary>
    private static readonly Dictionary<string, string> ByAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NOS"] = "NOS",     ["NUMBER"] = "NOS",      ["NUMBERS"] = "NOS",   ["UNIT"] = "NOS",
        ["UNITS"] = "NOS",   ["EA"] = "NOS",          ["EACH"] = "NOS",      ["PC"] = "NOS",
        ["PCS"] = "NOS",     ["PIECE"] = "NOS",       ["PIECES"] = "NOS",

        ["KG"] = "KGS",      ["KGS"] = "KGS",         ["KILOGRAM"] = "KGS",  ["KILOGRAMS"] = "KGS",
        ["GM"] = "GMS",      ["GMS"] = "GMS",         ["GRAM"] = "GMS",      ["GRAMS"] = "GMS",
        ["G"] = "GMS",       ["MG"] = "MGS",          ["MGS"] = "MGS",       ["MILLIGRAM"] = "MGS",
        ["TON"] = "TON",     ["TONNE"] = "TON",       ["TONNES"] = "TON",    ["MT"] = "TON",
        ["QTL"] = "QTL",     ["QUINTAL"] = "QTL",

        ["LTR"] = "LTR",     ["LITRE"] = "LTR",       ["LITRES"] = "LTR",    ["LIT"] = "LTR",
        ["L"] = "LTR",       ["ML"] = "MLT",          ["MLT"] = "MLT",       ["MILLILITRE"] = "MLT",
        ["KL"] = "KLR",      ["KLR"] = "KLR",

        ["MTR"] = "MTR",     ["METER"] = "MTR",       ["METERS"] = "MTR",    ["METRE"] = "MTR",
        ["METRES"] = "MTR",  ["M"] = "MTR",           ["CM"] = "CMS",        ["CMS"] = "CMS",
        ["CENTIMETER"] = "CMS", ["MM"] = "MLM",       ["MLM"] = "MLM",       ["MILLIMETER"] = "MLM",
        ["KM"] = "KME",      ["KME"] = "KME",         ["KILOMETER"] = "KME", ["INCH"] = "INH",
        ["INH"] = "INH",     ["FT"] = "FTS",          ["FTS"] = "FTS",       ["FEET"] = "FTS",
        ["FOOT"] = "FTS",    ["YD"] = "YDS",          ["YDS"] = "YDS",       ["YARD"] = "YDS",
        ["YARDS"] = "YDS",   ["SQM"] = "SQM",         ["SQFT"] = "SQF",      ["SQF"] = "SQF",
        ["CBM"] = "CBM",     ["CUM"] = "CBM",         ["CFT"] = "CFT",

        ["BOX"] = "BOX",     ["BOXES"] = "BOX",       ["BAG"] = "BAG",       ["BAGS"] = "BAG",
        ["BTL"] = "BTL",     ["BOTTLE"] = "BTL",      ["BOTTLES"] = "BTL",   ["CAN"] = "CAN",
        ["CANS"] = "CAN",    ["CTN"] = "CTN",         ["CARTON"] = "CTN",    ["CARTONS"] = "CTN",
        ["DOZ"] = "DOZ",     ["DOZEN"] = "DOZ",       ["DRUM"] = "DRM",      ["DRM"] = "DRM",
        ["GROSS"] = "GRS",   ["GRS"] = "GRS",         ["KIT"] = "KIT",       ["KITS"] = "KIT",
        ["PAC"] = "PAC",     ["PACK"] = "PAC",        ["PACKS"] = "PAC",     ["PACKET"] = "PAC",
        ["PACKETS"] = "PAC", ["PAIR"] = "PRS",        ["PAIRS"] = "PRS",     ["PRS"] = "PRS",
        ["ROL"] = "ROL",     ["ROLL"] = "ROL",        ["ROLLS"] = "ROL",     ["SET"] = "SET",
        ["SETS"] = "SET",    ["TUBE"] = "TUB",        ["TUB"] = "TUB",       ["BUNDLE"] = "BDL",
        ["BDL"] = "BDL",     ["BUNDLES"] = "BDL",     ["OTHERS"] = "OTH",    ["OTHER"] = "OTH",
        ["BAL"] = "BAL",     ["BALE"] = "BAL",        ["BKL"] = "BKL",       ["BUCKLES"] = "BKL",
        ["BOU"] = "BOU",     ["BUN"] = "BUN",         ["BUNCHES"] = "BUN",   ["CCM"] = "CCM",
        ["GGK"] = "GGK",     ["GYD"] = "GYD",         ["MTS"] = "MTS",       ["METRICTON"] = "MTS",
        ["SQY"] = "SQY",     ["SQYD"] = "SQY",        ["TBS"] = "TBS",       ["TABLET"] = "TBS",
        ["TABLETS"] = "TBS", ["TGM"] = "TGM",         ["THD"] = "THD",       ["THOUSAND"] = "THD",
        ["THOUSANDS"] = "THD", ["UGS"] = "UGS",       ["UNT"] = "UNT",       ["OTH"] = "OTH"
    };

    /// <summary>The standard this symbol or unit name maps to, by the code itself or by a known alias.</summary>
    public static Standard? FindStandard(string? symbol)
    {
        // A null symbol is treated as blank.
        string key = (symbol ?? "").Trim();
        if (key.Length == 0)
        {
            // Blank or whitespace-only input gives no standard, rather than OTH.
            return null;
        }
        // An exact code is checked first. So "pcs" returns the PCS entry even though the alias
        // table sends PCS to NOS. Dots and spaces are not stripped on this path.
        Standard? direct = StandardList.FirstOrDefault(x => string.Equals(x.Code, key, StringComparison.OrdinalIgnoreCase));
        if (direct is not null)
        {
            return direct;
        }
        // Only reached when the input is not itself a listed code.
        string code = GetUqc(key, out bool matched);
        // Unmatched input gives null instead of the OTH entry. A matched alias whose code is
        // missing from the list also gives null: "mm" becomes MLM, which StandardList lacks.
        return matched ? StandardList.FirstOrDefault(x => x.Code == code) : null;
    }

    /// <summary>The UQC a unit symbol or name maps to, and whether it was matched at all; "OTH" when it was not.</summary>
    public static string GetUqc(string? symbolOrName, out bool matched)
    {
        // For example, " Sq. Ft " becomes "SQFT" and then maps to SQF. "kg." becomes "KG" and maps
        // to KGS.
        string key = (symbolOrName ?? "").Trim().ToUpperInvariant().Replace(".", "").Replace(" ", "");
        // The length check keeps blank input on the unmatched path.
        if (key.Length > 0 && ByAlias.TryGetValue(key, out string? code))
        {
            matched = true;
            return code;
        }
        // The out flag tells a real match apart from this fallback, since "OTH" or "others" also
        // return OTH but with matched true.
        matched = false;
        return "OTH";
    }
}
