using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Licensing;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Single editable cell in the matrix. Tracks Original vs Quantity so
/// changed cells can be detected.
/// </summary>
public partial class MatrixCell : ObservableObject
{
    [ObservableProperty] private decimal _quantity;
    public Guid StockItemId { get; init; }
    /// <summary>
    /// Set this to the saved value after saving, or the cell keeps reporting a change.
    /// </summary>
    public decimal Original { get; set; }

    /// <summary>
    /// Not observable either: setting Quantity or Original raises no notice for IsChanged.
    /// </summary>
    public bool IsChanged => Quantity != Original;
}

/// <summary>
/// One row of the matrix (one calendar date) with metadata and its cells.
/// </summary>
public sealed class MatrixRow : ObservableObject
{
    public DateOnly Date { get; init; }
    public string DateLabel { get; init; } = string.Empty;
    public bool IsSunday => Date.DayOfWeek == DayOfWeek.Sunday;
    public List<MatrixCell> Cells { get; init; } = new();

    /// <summary>Row total = sum of Quantity across all cells.</summary>
    public decimal Total => Cells.Sum(c => c.Quantity);

    /// <summary>
    /// Total is computed, not stored, so nothing announces its change on its own; call this after a
    /// cell's Quantity changes or bound totals stay stale.
    /// </summary>
    public void RaiseTotal() => OnPropertyChanged(nameof(Total));
}
