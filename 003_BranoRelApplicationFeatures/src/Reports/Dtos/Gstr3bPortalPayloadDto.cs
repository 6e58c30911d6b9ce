/*
 * Models the GSTN portal's GSTR-3B JSON as a tree of mutable DTOs that System.Text.Json writes
 * with the portal's own keys. Each key is fixed by JsonPropertyName, so renaming a C# property
 * leaves the output unchanged. The root holds the GSTIN, the return period and one object per
 * table. Row-based sections use lists and single totals use nested objects. Every reference
 * property starts as an empty string, a new object or an empty list, and amounts start at decimal
 * zero, so a freshly built payload writes every key without nulls.
 */
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// GSTR-3B in the GSTN portal's JSON format: the portal's keys over the same
/// <see cref="Gstr3bDto"/>.
/// </summary>
public sealed class Gstr3bPortalPayloadDto
{
    [JsonPropertyName("gstin")] public string Gstin { get; set; } = string.Empty;
    /// <summary>
    /// Kept as a plain string, so its text format is whatever the filling code writes; nothing here
    /// checks it.
    /// </summary>
    [JsonPropertyName("ret_period")] public string RetPeriod { get; set; } = string.Empty;
    [JsonPropertyName("sup_details")] public Gstr3bPortalSupDetailsDto SupDetails { get; set; } = new();
    [JsonPropertyName("inter_sup")] public Gstr3bPortalInterSupDto InterSup { get; set; } = new();
    [JsonPropertyName("itc_elg")] public Gstr3bPortalItcElgDto ItcElg { get; set; } = new();
    [JsonPropertyName("inward_sup")] public Gstr3bPortalInwardSupDto InwardSup { get; set; } = new();
    [JsonPropertyName("intr_ltfee")] public Gstr3bPortalIntrLtFeeDto IntrLtfee { get; set; } = new();
}

/// <summary>Table 3.1: outward and reverse-charge inward supplies.</summary>
public sealed class Gstr3bPortalSupDetailsDto
{
    [JsonPropertyName("osup_det")] public Gstr3bPortalOsupDetDto OsupDet { get; set; } = new();
    [JsonPropertyName("osup_zero")] public Gstr3bPortalOsupZeroDto OsupZero { get; set; } = new();
    [JsonPropertyName("osup_nil_exmp")] public Gstr3bPortalOsupNilExmpDto OsupNilExmp { get; set; } = new();
    [JsonPropertyName("isup_rev")] public Gstr3bPortalIsupRevDto IsupRev { get; set; } = new();
    /// <summary>
    /// Reuses the nil/exempt shape, so non-GST supplies are written with only a txval amount.
    /// </summary>
    [JsonPropertyName("osup_nongst")] public Gstr3bPortalOsupNilExmpDto OsupNonGst { get; set; } = new();
}

/// <summary>
/// Carries all four tax amounts beside txval; the reverse-charge block has the same fields but is a
/// separate class.
/// </summary>
public sealed class Gstr3bPortalOsupDetDto
{
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("camt")] public decimal Camt { get; set; }
    [JsonPropertyName("samt")] public decimal Samt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

/// <summary>
/// Zero-rated supplies write only iamt and csamt beside txval, so no camt or samt keys appear in
/// this block.
/// </summary>
public sealed class Gstr3bPortalOsupZeroDto
{
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

public sealed class Gstr3bPortalOsupNilExmpDto
{
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
}

/// <summary>Inward supplies liable to reverse charge; not tracked, so reported as zero.</summary>
public sealed class Gstr3bPortalIsupRevDto
{
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("camt")] public decimal Camt { get; set; }
    [JsonPropertyName("samt")] public decimal Samt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

/// <summary>Table 3.2: inter-state supplies by place of supply.</summary>
public sealed class Gstr3bPortalInterSupDto
{
    /// <summary>
    /// Each list holds one line per place of supply; a list left empty serializes as [] rather than
    /// being omitted.
    /// </summary>
    [JsonPropertyName("unreg_details")] public List<Gstr3bPortalInterSupLineDto> UnregDetails { get; set; } = [];
    [JsonPropertyName("comp_details")] public List<Gstr3bPortalInterSupLineDto> CompDetails { get; set; } = [];
    [JsonPropertyName("uin_details")] public List<Gstr3bPortalInterSupLineDto> UinDetails { get; set; } = [];
}

public sealed class Gstr3bPortalInterSupLineDto
{
    /// <summary>
    /// Left unset, the place of supply is written as an empty string.
    /// </summary>
    [JsonPropertyName("pos")] public string Pos { get; set; } = string.Empty;
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
}

/// <summary>Table 4: eligible ITC.</summary>
public sealed class Gstr3bPortalItcElgDto
{
    [JsonPropertyName("itc_avl")] public List<Gstr3bPortalItcItemDto> ItcAvl { get; set; } = [];
    [JsonPropertyName("itc_rev")] public List<Gstr3bPortalItcItemDto> ItcRev { get; set; } = [];
    /// <summary>
    /// A single object, not a list, so the net figure has no ty key; the same class is reused for
    /// interest and late fee.
    /// </summary>
    [JsonPropertyName("itc_net")] public Gstr3bPortalItcNetDto ItcNet { get; set; } = new();
    [JsonPropertyName("itc_inelg")] public List<Gstr3bPortalItcItemDto> ItcInelg { get; set; } = [];
}

public sealed class Gstr3bPortalItcItemDto
{
    /// <summary>
    /// Ty is what tells apart the rows of one list, since one item class serves the available,
    /// reversed and ineligible lists.
    /// </summary>
    [JsonPropertyName("ty")] public string Ty { get; set; } = string.Empty;
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("camt")] public decimal Camt { get; set; }
    [JsonPropertyName("samt")] public decimal Samt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

public sealed class Gstr3bPortalItcNetDto
{
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("camt")] public decimal Camt { get; set; }
    [JsonPropertyName("samt")] public decimal Samt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

/// <summary>Table 5: exempt, nil-rated and non-GST inward supplies.</summary>
public sealed class Gstr3bPortalInwardSupDto
{
    [JsonPropertyName("isup_details")] public List<Gstr3bPortalInwardLineDto> IsupDetails { get; set; } = [];
}

public sealed class Gstr3bPortalInwardLineDto
{
    /// <summary>
    /// Each inward line splits one ty value into inter and intra amounts instead of tax heads.
    /// </summary>
    [JsonPropertyName("ty")] public string Ty { get; set; } = string.Empty;
    [JsonPropertyName("inter")] public decimal Inter { get; set; }
    [JsonPropertyName("intra")] public decimal Intra { get; set; }
}

/// <summary>Table 5.1: interest and late fee; not computed, so reported as zero.</summary>
public sealed class Gstr3bPortalIntrLtFeeDto
{
    /// <summary>
    /// Reuses the net-ITC shape, so interest and late fee are written under iamt, camt, samt and
    /// csamt, all zero unless set.
    /// </summary>
    [JsonPropertyName("intr_details")] public Gstr3bPortalItcNetDto IntrDetails { get; set; } = new();
}
