/*
 * Defines the JSON shape of a GSTR-1 upload for the GST portal, written through System.Text.Json
 * attributes. Every property carries an explicit portal key, so renaming a C# property leaves the
 * output unchanged, while changing a key changes the upload format. The root holds two identity
 * strings and one optional member per table. Most sections nest groups, then documents, then
 * numbered rate lines. Nullable members marked ignore-when-null are left out of the output; under
 * default serializer settings, every other member is written even when it is zero or empty.
 */
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// GSTR-1 in the GSTN portal's JSON upload format (offline tool V3.2): the portal's section keys
/// over the same <see cref="Gstr1Dto"/>. A section with no rows stays null and is not written.
/// </summary>
public sealed class Gstr1PortalPayloadDto
{
    /// <summary>
    /// Both identity strings default to empty, so an unset value is written as "" rather than being
    /// left out.
    /// </summary>
    [JsonPropertyName("gstin")] public string Gstin { get; set; } = string.Empty;
    [JsonPropertyName("fp")] public string Fp { get; set; } = string.Empty;

    /// <summary>
    /// Ignore-when-null drops only a null section. An empty list is still written as [], so an
    /// absent section has to stay null.
    /// </summary>
    [JsonPropertyName("b2b"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnB2bGroupDto>? B2b { get; set; }

    [JsonPropertyName("b2cl"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnB2clGroupDto>? B2cl { get; set; }

    [JsonPropertyName("b2cs"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnB2csLineDto>? B2cs { get; set; }

    [JsonPropertyName("cdnr"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnCdnrGroupDto>? Cdnr { get; set; }

    [JsonPropertyName("cdnur"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnCdnurItemDto>? Cdnur { get; set; }

    [JsonPropertyName("exp"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnExpGroupDto>? Exp { get; set; }

    /// <summary>
    /// The nil, HSN and document sections are single objects that wrap lists, unlike the
    /// list-valued sections above them.
    /// </summary>
    [JsonPropertyName("nil"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GstnNilContainerDto? Nil { get; set; }

    [JsonPropertyName("hsn"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GstnHsnContainerDto? Hsn { get; set; }

    [JsonPropertyName("doc_issue"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GstnDocIssueContainerDto? DocIssue { get; set; }
}

/// <summary>B2B invoices of one recipient GSTIN.</summary>
public sealed class GstnB2bGroupDto
{
    [JsonPropertyName("ctin")] public string Ctin { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a group never writes inv as null.
    /// </summary>
    [JsonPropertyName("inv")] public List<GstnB2bInvDto> Inv { get; set; } = [];
}

public sealed class GstnB2bInvDto
{
    [JsonPropertyName("inum")] public string Inum { get; set; } = string.Empty;
    [JsonPropertyName("idt")] public string Idt { get; set; } = string.Empty;
    [JsonPropertyName("val")] public decimal Val { get; set; }
    [JsonPropertyName("pos")] public string Pos { get; set; } = string.Empty;
    /// <summary>
    /// These defaults are written whenever the mapper does not set them, so every invoice carries
    /// both keys.
    /// </summary>
    [JsonPropertyName("rchrg")] public string Rchrg { get; set; } = "N";
    [JsonPropertyName("inv_typ")] public string InvTyp { get; set; } = "R";
    /// <summary>
    /// The rate lines here use the detail with all four amount fields. B2C large invoices,
    /// unregistered notes and exports use narrower line shapes.
    /// </summary>
    [JsonPropertyName("itms")] public List<GstnItmDto> Itms { get; set; } = [];
}

/// <summary>One rate line with IGST, CGST and SGST.</summary>
public sealed class GstnItmDto
{
    [JsonPropertyName("num")] public int Num { get; set; }
    /// <summary>
    /// Starts with an empty detail, so a line is never written with a null itm_det.
    /// </summary>
    [JsonPropertyName("itm_det")] public GstnItmDetDto ItmDet { get; set; } = new();
}

public sealed class GstnItmDetDto
{
    /// <summary>
    /// Amounts are decimals written as JSON numbers, and no rounding is applied here, so any
    /// rounding has to be done before the values are set.
    /// </summary>
    [JsonPropertyName("rt")] public decimal Rt { get; set; }
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("camt")] public decimal Camt { get; set; }
    [JsonPropertyName("samt")] public decimal Samt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

/// <summary>B2C large invoices of one place of supply.</summary>
public sealed class GstnB2clGroupDto
{
    /// <summary>
    /// This shape is grouped by pos and has no ctin key.
    /// </summary>
    [JsonPropertyName("pos")] public string Pos { get; set; } = string.Empty;
    [JsonPropertyName("inv")] public List<GstnB2clInvDto> Inv { get; set; } = [];
}

public sealed class GstnB2clInvDto
{
    [JsonPropertyName("inum")] public string Inum { get; set; } = string.Empty;
    [JsonPropertyName("idt")] public string Idt { get; set; } = string.Empty;
    [JsonPropertyName("val")] public decimal Val { get; set; }
    [JsonPropertyName("itms")] public List<GstnInterItmDto> Itms { get; set; } = [];
}

/// <summary>One inter-state rate line: IGST only.</summary>
public sealed class GstnInterItmDto
{
    [JsonPropertyName("num")] public int Num { get; set; }
    [JsonPropertyName("itm_det")] public GstnInterItmDetDto ItmDet { get; set; } = new();
}

/// <summary>
/// It has iamt and csamt but no camt or samt fields, so only those two tax amounts can be
/// expressed.
/// </summary>
public sealed class GstnInterItmDetDto
{
    [JsonPropertyName("rt")] public decimal Rt { get; set; }
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

/// <summary>One B2C small summary line.</summary>
public sealed class GstnB2csLineDto
{
    /// <summary>
    /// This line has no document number or date; it carries rt, txval and all four amount fields
    /// directly, with no itms list.
    /// </summary>
    [JsonPropertyName("sply_ty")] public string SplyTy { get; set; } = string.Empty;
    [JsonPropertyName("pos")] public string Pos { get; set; } = string.Empty;
    [JsonPropertyName("typ")] public string Typ { get; set; } = string.Empty;
    [JsonPropertyName("rt")] public decimal Rt { get; set; }
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("camt")] public decimal Camt { get; set; }
    [JsonPropertyName("samt")] public decimal Samt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

/// <summary>Credit/debit notes of one registered recipient.</summary>
public sealed class GstnCdnrGroupDto
{
    [JsonPropertyName("ctin")] public string Ctin { get; set; } = string.Empty;
    [JsonPropertyName("nt")] public List<GstnCdnrNtDto> Nt { get; set; } = [];
}

/// <summary>
/// It mirrors the B2B invoice shape, with note keys in place of inum and idt, and shares the same
/// four-amount rate line.
/// </summary>
public sealed class GstnCdnrNtDto
{
    [JsonPropertyName("ntty")] public string Ntty { get; set; } = string.Empty;
    [JsonPropertyName("nt_num")] public string NtNum { get; set; } = string.Empty;
    [JsonPropertyName("nt_dt")] public string NtDt { get; set; } = string.Empty;
    [JsonPropertyName("val")] public decimal Val { get; set; }
    [JsonPropertyName("pos")] public string Pos { get; set; } = string.Empty;
    [JsonPropertyName("rchrg")] public string Rchrg { get; set; } = "N";
    [JsonPropertyName("inv_typ")] public string InvTyp { get; set; } = "R";
    [JsonPropertyName("itms")] public List<GstnItmDto> Itms { get; set; } = [];
}

/// <summary>One credit/debit note to an unregistered recipient or an export.</summary>
public sealed class GstnCdnurItemDto
{
    [JsonPropertyName("typ")] public string Typ { get; set; } = string.Empty;
    [JsonPropertyName("ntty")] public string Ntty { get; set; } = string.Empty;
    [JsonPropertyName("nt_num")] public string NtNum { get; set; } = string.Empty;
    [JsonPropertyName("nt_dt")] public string NtDt { get; set; } = string.Empty;
    [JsonPropertyName("val")] public decimal Val { get; set; }

    /// <summary>
    /// Here pos is the only optional key, omitted when null; every other note field is always
    /// written.
    /// </summary>
    [JsonPropertyName("pos"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Pos { get; set; }

    [JsonPropertyName("itms")] public List<GstnInterItmDto> Itms { get; set; } = [];
}

/// <summary>Export invoices of one export type (WPAY / WOPAY).</summary>
public sealed class GstnExpGroupDto
{
    /// <summary>
    /// Each exp_typ value forms its own group, so a period with both export types yields two
    /// groups.
    /// </summary>
    [JsonPropertyName("exp_typ")] public string ExpTyp { get; set; } = string.Empty;
    [JsonPropertyName("inv")] public List<GstnExpInvDto> Inv { get; set; } = [];
}

public sealed class GstnExpInvDto
{
    [JsonPropertyName("inum")] public string Inum { get; set; } = string.Empty;
    [JsonPropertyName("idt")] public string Idt { get; set; } = string.Empty;
    [JsonPropertyName("val")] public decimal Val { get; set; }

    /// <summary>
    /// Each of the three sb fields is omitted independently, only when that particular field is
    /// null.
    /// </summary>
    [JsonPropertyName("sbpcode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sbpcode { get; set; }

    [JsonPropertyName("sbnum"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sbnum { get; set; }

    [JsonPropertyName("sbdt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sbdt { get; set; }

    [JsonPropertyName("itms")] public List<GstnExpItmDto> Itms { get; set; } = [];
}

public sealed class GstnExpItmDto
{
    /// <summary>
    /// Export lines are flat objects with no num or itm_det wrapper, unlike the rate lines of the
    /// other sections.
    /// </summary>
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("rt")] public decimal Rt { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

/// <summary>Nil-rated, exempt and non-GST supplies (table 8).</summary>
public sealed class GstnNilContainerDto
{
    /// <summary>
    /// All table 8 rows sit under a single inv key, each row tagged by its sply_ty.
    /// </summary>
    [JsonPropertyName("inv")] public List<GstnNilLineDto> Inv { get; set; } = [];
}

public sealed class GstnNilLineDto
{
    [JsonPropertyName("sply_ty")] public string SplyTy { get; set; } = string.Empty;
    [JsonPropertyName("nil_amt")] public decimal NilAmt { get; set; }
    /// <summary>
    /// All three amounts are always written, zeros included.
    /// </summary>
    [JsonPropertyName("expt_amt")] public decimal ExptAmt { get; set; }
    [JsonPropertyName("ngsup_amt")] public decimal NgsupAmt { get; set; }
}

/// <summary>HSN summary (table 12): combined <c>data</c>, or split B2B / B2C from May 2025.</summary>
public sealed class GstnHsnContainerDto
{
    /// <summary>
    /// data, hsn_b2b and hsn_b2c are each optional; setting the unused ones to null is what keeps
    /// them out of the file.
    /// </summary>
    [JsonPropertyName("data"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnHsnItemDto>? Data { get; set; }

    [JsonPropertyName("hsn_b2b"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnHsnItemDto>? HsnB2b { get; set; }

    [JsonPropertyName("hsn_b2c"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<GstnHsnItemDto>? HsnB2c { get; set; }
}

public sealed class GstnHsnItemDto
{
    [JsonPropertyName("num")] public int Num { get; set; }
    [JsonPropertyName("hsn_sc")] public string HsnSc { get; set; } = string.Empty;
    [JsonPropertyName("desc")] public string Desc { get; set; } = string.Empty;
    [JsonPropertyName("uqc")] public string Uqc { get; set; } = string.Empty;
    [JsonPropertyName("qty")] public decimal Qty { get; set; }

    /// <summary>
    /// Val is the only nullable amount in an HSN item, so it alone can be dropped while the other
    /// amounts always appear.
    /// </summary>
    [JsonPropertyName("val"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? Val { get; set; }

    [JsonPropertyName("rt")] public decimal Rt { get; set; }
    [JsonPropertyName("txval")] public decimal Txval { get; set; }
    [JsonPropertyName("iamt")] public decimal Iamt { get; set; }
    [JsonPropertyName("camt")] public decimal Camt { get; set; }
    [JsonPropertyName("samt")] public decimal Samt { get; set; }
    [JsonPropertyName("csamt")] public decimal Csamt { get; set; }
}

/// <summary>Documents issued (table 13), grouped by document type.</summary>
public sealed class GstnDocIssueContainerDto
{
    [JsonPropertyName("doc_det")] public List<GstnDocDetDto> DocDet { get; set; } = [];
}

public sealed class GstnDocDetDto
{
    /// <summary>
    /// Each document type is one entry here, and its ranges are listed in docs.
    /// </summary>
    [JsonPropertyName("doc_num")] public int DocNum { get; set; }
    [JsonPropertyName("doc_typ")] public string DocTyp { get; set; } = string.Empty;
    [JsonPropertyName("docs")] public List<GstnDocLineDto> Docs { get; set; } = [];
}

public sealed class GstnDocLineDto
{
    [JsonPropertyName("num")] public int Num { get; set; }
    [JsonPropertyName("from")] public string From { get; set; } = string.Empty;
    [JsonPropertyName("to")] public string To { get; set; } = string.Empty;
    /// <summary>
    /// The three counts are plain integers set by the caller; this class enforces no relation
    /// between them.
    /// </summary>
    [JsonPropertyName("totnum")] public int Totnum { get; set; }
    [JsonPropertyName("cancel")] public int Cancel { get; set; }
    [JsonPropertyName("net_issue")] public int NetIssue { get; set; }
}
