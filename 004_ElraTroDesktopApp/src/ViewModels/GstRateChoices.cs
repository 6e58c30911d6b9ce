using System.Collections.Generic;
using System.Linq;
using BranoRel.Application.Features.Inventory.GstRates;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The GST rates offered app-wide (stock item GST box, report rate filter): the company's active
/// rates once a screen has loaded them, the standard slabs until then.
/// </summary>
public static class GstRateChoices
{
    public static IReadOnlyList<decimal> Rates { get; private set; } = StandardGstRates.All;

    /// <summary>Replaces the list with these rates, each once, in ascending order.</summary>
    public static void Set(IEnumerable<decimal> rates) =>
        Rates = rates.Distinct().OrderBy(r => r).ToList();
}
