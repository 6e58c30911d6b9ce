using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.Inventory.Barcodes;

/// <summary>
/// Whether a company generates product barcodes itself, and how those numbers
/// are minted -- i.e. whether someone may type or change one by hand.
/// </summary>
/// <remarks>
/// Barcodes are generated when the setting generates by default
/// (<c>AutoGenerateOnCreate</c>) and the company is not a branch; a branch
/// never generates its own.
/// </remarks>
public sealed record BarcodeRules(BarcodeGenerationSetting Setting, bool IsBranch)
{
    /// <summary>This company's barcodes are minted for it.</summary>
    public bool Generates => Setting.AutoGenerateOnCreate && !IsBranch;

    /// <summary>Someone may type a barcode instead, or leave it empty.</summary>
    public bool ManualEntryAllowed => !Generates;

    /// <summary>The symbology and strategy, for messages: "Code128, Random".</summary>
    public string Describe => $"{Setting.Symbology}, {Setting.Strategy}";

    /// <summary>
    /// Why a typed barcode is refused.
    /// </summary>
    public string LockedMessage =>
        $"Barcodes are generated automatically ({Describe}) by the Barcode Generation Setting, " +
        "so a barcode can not be typed or changed here. To use a product's own printed barcode, " +
        "turn off \"Generate automatically\" in Barcode Generation Setting first.";

    /// <summary>
    /// Reads the company's setting, or a default when none is stored, together with whether the
    /// company is a branch; a branch never generates barcodes even when the setting says to.
    /// </summary>
    public static async Task<BarcodeRules> ForCompanyAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var setting = await BarcodeIssuer.GetSettingOrDefaultAsync(db, companyId, ct);
        var isBranch = await BarcodeIssuer.IsBranchAsync(db, companyId, ct);
        return new BarcodeRules(setting, isBranch);
    }
}
