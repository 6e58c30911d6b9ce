using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// ERP master for a field-staff route - a named beat a salesman works, with the days it is
/// visited and optionally the vehicle that normally covers it.
/// VisitDays is stored as a short set of three-letter day codes ("Mon,Tue,Sat").
/// </summary>
public class SalesRoute : BaseAuditableEntity, ICompanyScoped
{
    public const int MaxNameLength = 100;

    public const int MaxCodeLength = 20;

    public const int MaxAreaLength = 200;

    public const int MaxVisitDaysLength = 50;

    public const int MaxRemarksLength = 500;

    /// <summary>Three-letter day codes, Monday first. Order is the canonical display order.</summary>
    public static readonly string[] WeekDays = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    public Guid CompanyId { get; private set; }

    public string Name { get; private set; } = string.Empty;

    /// <summary>Optional short handle, stored upper-case.</summary>
    public string? Code { get; private set; }

    /// <summary>Area the route covers, free text.</summary>
    public string? Area { get; private set; }

    /// <summary>Days of the week the route is worked, "Mon,Tue,Sat" style. Null = any day.</summary>
    public string? VisitDays { get; private set; }

    /// <summary>Salesman who normally works the route. Optional.</summary>
    public Guid? SalesmanId { get; private set; }

    /// <summary>Vehicle normally covering the route. Optional.</summary>
    public Guid? DefaultVehicleId { get; private set; }

    /// <summary>Manual display order in the master list; never negative.</summary>
    public int SortOrder { get; private set; }

    public string? Remarks { get; private set; }

    public bool IsActive { get; private set; } = true;

    private SalesRoute()
    {
    }

    /// <summary>
    /// Only the name is set at creation. Code, days and links stay null until Update.
    /// </summary>
    public SalesRoute(Guid companyId, string name)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));
        CompanyId = companyId;
        Name = CleanName(name);
    }

    public void Update(
        string name,
        string? code,
        string? area,
        string? visitDays,
        Guid? salesmanId,
        Guid? defaultVehicleId,
        int sortOrder,
        string? remarks,
        bool isActive)
    {
        Name = CleanName(name);
        // Clipped before upper-casing, so the 20-character limit applies to the trimmed input.
        Code = Clip(code, MaxCodeLength)?.ToUpperInvariant();
        Area = Clip(area, MaxAreaLength);
        VisitDays = NormaliseVisitDays(visitDays);
        SalesmanId = salesmanId is { } s && s != Guid.Empty ? s : null;
        DefaultVehicleId = defaultVehicleId is { } v && v != Guid.Empty ? v : null;
        // Negative sort orders are raised to 0.
        SortOrder = Math.Max(0, sortOrder);
        Remarks = Clip(remarks, MaxRemarksLength);
        // Update also sets the active flag, so every edit must pass the intended IsActive value.
        IsActive = isActive;
    }

    /// <summary>
    /// Day codes in the same canonical order, de-duplicated, or null when nothing valid was given.
    /// Tokenises on comma/space/semicolon/slash/pipe so a hand-typed "mon tue" or "Mon/Wed" both keep.
    /// </summary>
    public static string? NormaliseVisitDays(string? visitDays)
    {
        if (string.IsNullOrWhiteSpace(visitDays))
            return null;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty pieces are dropped, so "Mon,,Tue" and "Mon  Tue" both parse.
        foreach (var raw in visitDays.Split([',', ';', ' ', '/', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (raw.Length < 3)
                continue; // 'Tu' could be Tue or Thu - ambiguous, so it is dropped rather than guessed.

            // Matches on prefix, so "monday" and "Mondays" both map to Mon; a token with no
            // matching prefix is ignored.
            var code = WeekDays.FirstOrDefault(d => raw.StartsWith(d, StringComparison.OrdinalIgnoreCase));
            if (code is not null)
                seen.Add(code);
        }

        // The output follows WeekDays order rather than input order: "sat, MON, mon" becomes
        // "Mon,Sat".
        return seen.Count == 0 ? null : string.Join(",", WeekDays.Where(seen.Contains));
    }

    private static string CleanName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("The route name is required.", nameof(name));
        var trimmed = name.Trim();
        // Over-long names are cut to 100 characters, not rejected.
        return trimmed.Length <= MaxNameLength ? trimmed : trimmed[..MaxNameLength];
    }

    private static string? Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
