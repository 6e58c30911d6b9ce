namespace BranoRel.Application.Features.BranchSync.Policy;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Branch-toggleable rules. The barricade: a branch user who
/// can do bad things to HQ data must not be able to do them on their own branch.
///
/// Deliberately missing: "AllowNegativeStock". That one is company-wide
/// (InventorySettings) — a branch can't opt into stock going negative. You don't
/// get to go negative just because your branch name is on another store.
///
/// Persisted as JSON in Branches.PolicyJson, so adding a flag is a one-line job
/// and an old database reads back as the defaults.
/// </summary>
public sealed record BranchPolicy
{
    public static readonly BranchPolicy Default = new();

    /// <summary>
    /// Never-ignore writes MaxBackdatedDays even when null, so a saved policy always names every
    /// flag explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>Masters from HQ only. ON by default — this is the barricade:
    /// a branch user who can edit HQ data is one typo away from an HQ disaster.</summary>
    public bool MastersFromHqOnly { get; init; } = true;

    public bool AllowBranchCustomers { get; init; } = true;

    /// <summary>How far back a voucher can be dated relative to UTC today.
    /// 0 = today only. Null = no limit. Users only — system roles bypass this
    /// because invoice generation and back-posting can legitimately go back
    /// further than a human working later on the same day.</summary>
    public int? MaxBackdatedDays { get; init; } = null;

    public bool AllowVoucherDelete { get; init; } = true;

    public bool AllowVoucherEdit { get; init; } = true;

    public bool UsersFromHqOnly { get; init; } = true;

    /// <summary>
    /// Record equality compares every property, so any flag changed from its initializer makes this
    /// false.
    /// </summary>
    public bool IsDefault => this == Default;

    /// <summary>
    /// A policy equal to the defaults stores null, so an untouched branch keeps PolicyJson empty
    /// and follows any later change to the initializers.
    /// </summary>
    public string? ToJson() => IsDefault ? null : JsonSerializer.Serialize(this, Json);

    public static BranchPolicy FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Default;
        // Properties missing from stored JSON keep their initializers, so an older row gains new
        // flags at their defaults; a literal "null" document also yields Default.
        try { return JsonSerializer.Deserialize<BranchPolicy>(json, Json) ?? Default; }
        catch (JsonException) { return Default; }   // corrupt JSON → safe defaults, not a 500
    }
}
