namespace ElraTro.Desktop.App.Views;

/// <summary>What <see cref="CreditTenderPicker.HandleKey"/> did with a key.</summary>
public enum PickerKey
{
    /// <summary>Not a picker key; the caller handles it as usual.</summary>
    NotMine,
    /// <summary>The picker used the key.</summary>
    Handled,
    /// <summary>The key belongs to the focused control inside the picker.</summary>
    LeaveToControl
}
