/*
 * Positional records holding already-formatted display values, so consumers only read and never
 * compute.
 */
namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Holds one month's sales and purchase bar heights with a prepared tip string.
/// </summary>
public record TrendBar(string Month, double SalesHeight, double PurchaseHeight, string Tip);

/// <summary>Sıralı cari / firma satırı.</summary>
public record RankRow(int Rank, string Name, string Amount, string Note, double Share);
