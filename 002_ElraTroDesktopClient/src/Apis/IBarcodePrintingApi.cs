/*
 * Defines the label-profile and printer-profile operations for barcode printing, one matching set
 * for each profile kind, all scoped by company id. BarcodePrintingApiClient implements it over
 * HTTP.
 */
using BranoRel.Application.Features.Printing.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IBarcodePrintingApi
{
    Task<IReadOnlyList<BarcodeLabelProfileDto>> GetLabelProfilesAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>
    /// Create and update return the profile; delete and set-default return only a Task.
    /// </summary>
    Task<BarcodeLabelProfileDto> CreateLabelProfileAsync(Guid companyId, string name, string configJson, CancellationToken ct = default);
    Task<BarcodeLabelProfileDto> UpdateLabelProfileAsync(Guid companyId, Guid profileId, string name, string configJson, CancellationToken ct = default);
    Task DeleteLabelProfileAsync(Guid companyId, Guid profileId, CancellationToken ct = default);
    /// <summary>
    /// The isDefault flag lets one call either set or clear a profile as default.
    /// </summary>
    Task SetDefaultLabelProfileAsync(Guid companyId, Guid profileId, bool isDefault, CancellationToken ct = default);

    /// <summary>
    /// Printer profiles mirror the label-profile methods: the same parameters and the same pattern
    /// of return types.
    /// </summary>
    Task<IReadOnlyList<BarcodePrinterProfileDto>> GetPrinterProfilesAsync(Guid companyId, CancellationToken ct = default);
    Task<BarcodePrinterProfileDto> CreatePrinterProfileAsync(Guid companyId, string name, string configJson, CancellationToken ct = default);
    Task<BarcodePrinterProfileDto> UpdatePrinterProfileAsync(Guid companyId, Guid profileId, string name, string configJson, CancellationToken ct = default);
    Task DeletePrinterProfileAsync(Guid companyId, Guid profileId, CancellationToken ct = default);
    Task SetDefaultPrinterProfileAsync(Guid companyId, Guid profileId, bool isDefault, CancellationToken ct = default);
}
