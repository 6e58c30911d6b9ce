/*
 * Two immutable records carry a company's barcode label and printer profiles with their JSON
 * configuration.
 */
using System;

namespace BranoRel.Application.Features.Printing.Dtos;

public record BarcodeLabelProfileDto(Guid Id, Guid CompanyId, string Name, string ConfigJson, bool IsDefault);

public record BarcodePrinterProfileDto(Guid Id, Guid CompanyId, string Name, string ConfigJson, bool IsDefault);
