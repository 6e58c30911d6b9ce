namespace BranoRel.Shared.Constants;

/// <summary>
/// Fixed ids of the non-human users that stamp records, so their work can be told apart from
/// what people entered.
/// </summary>
public static class SystemUsers
{
    /// <summary>Stamped as CreatedByUserId on every voucher the Tally import creates.</summary>
    public static readonly Guid TallyImportUserId = new("7a11e000-0000-4000-8000-000000000001");
}
