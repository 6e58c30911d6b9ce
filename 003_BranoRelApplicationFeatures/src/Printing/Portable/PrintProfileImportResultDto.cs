/*
 * Import outcome: imported and updated counts and names, plus skipped names; update fields
 * optional.
 */
using System.Collections.Generic;

namespace BranoRel.Application.Features.Printing.Portable
{
    public record PrintProfileImportResultDto(
        int Imported,
        List<string> Names,
        List<string> Skipped,
        int Updated = 0,
        List<string>? UpdatedNames = null
    );
}
