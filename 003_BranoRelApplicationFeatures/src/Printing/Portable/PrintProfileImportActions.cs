using System.Text.Json;


using BranoRel.Application.Features.Designer.Barcodes;

using BranoRel.Application.Features.Designer.Layouts;

using BranoRel.Domain.Entities.Printing;

namespace BranoRel.Application.Features.Printing.Portable;

/// <summary>
/// Import collision actions: what to do with an imported profile that
/// collides with an existing one.
/// </summary>
public static class PrintProfileImportActions
{
    /// <summary>
    /// Values are lower case, unlike the other vocabularies here, so imports must use exactly these
    /// spellings.
    /// </summary>
    public const string Copy = "copy";
    public const string Replace = "replace";
    public const string Skip = "skip";
}
