using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Designer.Layouts;

namespace BranoRel.Application.Features.Printing.Portable
{
    // ---- preview all profiles of a file (dry run, no writes) ----------------
    public record PrintProfileImportPreviewItemDto(
        int Index, string Type, string Kind, string Name,
        bool Exists, string? CopyName, string? Problem);
}
