using System.Text.Json;
using BranoRel.Domain.Entities.Printing;

namespace BranoRel.Application.Features.Designer.Layouts;

// A bundled print layout template, shaped as a DTO.
public record PrintLayoutTemplateDto(
    string Key,
    string Name,
    string Kind,
    string Description,
    string LayoutJson);
