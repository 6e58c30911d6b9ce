/*
 * Immutable positional record holding a file name, content type and XML text; the
 * imported-vouchers flag defaults to false.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

public record TallyExportXmlFileDto(
    string FileName,
    string ContentType,
    string XmlContent,
    bool ImportedVouchersIncluded = false);
