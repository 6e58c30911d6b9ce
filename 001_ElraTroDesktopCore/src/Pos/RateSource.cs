namespace ElraTro.Desktop.Core.Pos;

/// <summary>Where a billing row's rate came from (see <see cref="ItemRateResolver"/>).</summary>
public enum RateSource
{
    None,
    PriceList,
    PartyLast,
    History,
    Master,
}
