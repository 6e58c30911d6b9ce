/*
 * Immutable barcode profile record with badge text for the default profile.
 */
using System;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record BarcodeProfileItem(Guid Id, string Name, string ConfigJson, bool IsDefault)
{
    /// <summary>
    /// Empty unless IsDefault is true.
    /// </summary>
    public string DefaultBadge => IsDefault ? "Default" : string.Empty;
}
