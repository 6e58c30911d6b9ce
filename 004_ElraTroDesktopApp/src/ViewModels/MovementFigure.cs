namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Figure de controle : un libelle, une valeur et une precision.
/// </summary>
public sealed record MovementFigure(string Label, string Value, string Sub);
