namespace BranoRel.Shared.Constants;

/// <summary>
/// GST state codes (the first two digits of a GSTIN and the portal's place-of-supply codes) and
/// their state / union territory names.
/// </summary>
public static class GstStateCodes
{
    /// <summary>Two-digit code to state or union territory name.</summary>
    public static readonly IReadOnlyDictionary<string, string> ByCode = new Dictionary<string, string>
    {
        ["01"] = "Jammu and Kashmir",
        ["02"] = "Himachal Pradesh",
        ["03"] = "Punjab",
        ["04"] = "Chandigarh",
        ["05"] = "Uttarakhand",
        ["06"] = "Haryana",
        ["07"] = "Delhi",
        ["08"] = "Rajasthan",
        ["09"] = "Uttar Pradesh",
        ["10"] = "Bihar",
        ["11"] = "Sikkim",
        ["12"] = "Arunachal Pradesh",
        ["13"] = "Nagaland",
        ["14"] = "Manipur",
        ["15"] = "Mizoram",
        ["16"] = "Tripura",
        ["17"] = "Meghalaya",
        ["18"] = "Assam",
        ["19"] = "West Bengal",
        ["20"] = "Jharkhand",
        ["21"] = "Odisha",
        ["22"] = "Chhattisgarh",
        ["23"] = "Madhya Pradesh",
        ["24"] = "Gujarat",
        ["25"] = "Daman and Diu",
        ["26"] = "Dadra and Nagar Haveli and Daman and Diu",
        ["27"] = "Maharashtra",
        ["28"] = "Andhra Pradesh (Old)",
        ["29"] = "Karnataka",
        ["30"] = "Goa",
        ["31"] = "Lakshadweep",
        ["32"] = "Kerala",
        ["33"] = "Tamil Nadu",
        ["34"] = "Puducherry",
        ["35"] = "Andaman and Nicobar Islands",
        ["36"] = "Telangana",
        ["37"] = "Andhra Pradesh",
        ["38"] = "Ladakh",
        ["97"] = "Other Territory",
        ["99"] = "Centre Jurisdiction",
    };

    // Names compare on letters only, with "&" read as "and".
    private static string Key(string name) =>
        new(name.Replace("&", "and").Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());

    private static readonly Dictionary<string, string> ByName = BuildByName();

    private static Dictionary<string, string> BuildByName()
    {
        var map = new Dictionary<string, string>();
        foreach (var (code, name) in ByCode)
            map.TryAdd(Key(name), code);
        return map;
    }

    /// <summary>The two-digit code of a state name, or null when the name is not known.</summary>
    public static string? TryGetCode(string? stateName) =>
        string.IsNullOrWhiteSpace(stateName) ? null : ByName.GetValueOrDefault(Key(stateName));

    /// <summary>The state name of a two-digit code, or null when the code is not known.</summary>
    public static string? TryGetStateName(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : ByCode.GetValueOrDefault(code.Trim());

    /// <summary>
    /// A 15-character GSTIN: state code, PAN (5 letters, 4 digits, 1 letter), entity number, 'Z',
    /// check character. The state code must be a known one.
    /// </summary>
    public static bool IsValidGstinFormat(string? gstin) =>
        gstin is { Length: 15 }
        && ByCode.ContainsKey(gstin[..2])
        && System.Text.RegularExpressions.Regex.IsMatch(gstin, "^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$");
}
