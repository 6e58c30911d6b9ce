namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Кратко-цифровая ссылка на элемент макета: (группа, часть, Id).
/// </summary>
public readonly record struct LayoutElementRef(int Band, LayoutBandPart Part, string Id);
