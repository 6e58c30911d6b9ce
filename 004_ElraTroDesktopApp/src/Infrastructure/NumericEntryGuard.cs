using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// One-time application-wide fix for the numeric entry boxes.
///
/// A numeric binding cannot convert text such as "", "-" or "1,234.50" back to a number, and
/// Avalonia reports that through DataValidationErrors. When a box with such an error holds text
/// that reads as zero, the text is re-assigned after the binding's own update. When the box loses
/// focus while it still has a conversion error, the candidates from <see cref="Candidates"/> are
/// tried in turn until one converts, ending with "0".
/// The error template is replaced by an empty panel; the red border already shows the invalid state.
/// One handler is registered per TextBox event type, for the whole app, so the existing numeric
/// fields are fixed without touching any of them.
/// </summary>
public static class NumericEntryGuard
{
    /// <summary>
    /// Set while the guard itself writes Text, so its own assignments do not re-enter OnTextChanged
    /// or OnLostFocus.
    /// </summary>
    private static readonly AttachedProperty<bool> SettingProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("NumericGuardSetting", typeof(NumericEntryGuard));

    private static bool _installed;

    public static void Install(Application app)
    {
        // Class handlers are global; installing twice would run every handler twice per event.
        if (_installed) return;
        _installed = true;

        TextBox.TextProperty.Changed.AddClassHandler<TextBox>((box, _) => OnTextChanged(box));
        // LostFocus is watched even when it is already handled; the guard only ever acts when
        // there IS a conversion error.
        InputElement.LostFocusEvent.AddClassHandler<TextBox>((box, _) => OnLostFocus(box),
            handledEventsToo: true, routes: RoutingStrategies.Bubble);

        // Registered after the theme's styles, so the empty template wins.
        app.Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters = { new Setter(DataValidationErrors.ErrorTemplateProperty,
                new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => new Panel(), true)) }
        });
    }

    /// <summary>
    /// Texts the user can be part-way through typing, such as a lone sign, point or rupee symbol,
    /// and which count as an empty amount.
    /// </summary>
    internal static bool MeansZero(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        return trimmed.Length == 0 || trimmed is "-" or "." or "-." or "," or "₹";
    }

    private static bool HasConversionError(TextBox box) =>
        DataValidationErrors.GetHasErrors(box) &&
        (DataValidationErrors.GetErrors(box)?.Any(e => e is InvalidCastException or FormatException) ?? false);

    private static void OnTextChanged(TextBox box)
    {
        if (box.GetValue(SettingProperty) || !MeansZero(box.Text)) return;

        // Deferred at Background priority so the binding has already set its conversion error; the
        // state is re-checked because the text may have changed meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            if (box.GetValue(SettingProperty) || !MeansZero(box.Text) || !HasConversionError(box)) return;

            var typed = box.Text;
            var caret = box.CaretIndex;
            box.SetValue(SettingProperty, true);
            try
            {
                // Assigning "0" and then the typed text again makes the binding run a fresh
                // update, while the box still shows what was typed.
                box.Text = "0";
                box.Text = typed;                       // keep what the user typed
                // The caret is clamped because the restored text may be shorter than where the
                // caret stood.
                box.CaretIndex = Math.Min(caret, (typed ?? string.Empty).Length);
            }
            finally { box.SetValue(SettingProperty, false); }
        }, DispatcherPriority.Background);              // after the binding's own update
    }

    private static void OnLostFocus(TextBox box)
    {
        if (box.GetValue(SettingProperty) || !HasConversionError(box)) return;

        box.SetValue(SettingProperty, true);
        try
        {
            // One Text assignment per candidate, stopping at the first one that converts.
            foreach (var candidate in Candidates(box.Text))
            {
                box.Text = candidate;
                // Stops at the first candidate the binding accepts; if none is accepted, the box
                // keeps "0", the last candidate.
                if (!HasConversionError(box)) return;
            }
        }
        finally { box.SetValue(SettingProperty, false); }
    }

    /// <summary>
    /// The texts to commit, in the order they should be tried: the typed number in the current
    /// culture, in the invariant culture, without its decimal part, and finally "0".
    /// Only digits and decimal points are kept from the typed text, so grouping separators and
    /// currency symbols are dropped; a leading '-' makes the number negative.
    /// </summary>
    internal static IEnumerable<string> Candidates(string? text)
    {
        var source = text ?? string.Empty;
        var negative = source.TrimStart().StartsWith('-');
        // Commas are dropped along with everything else, so "1,234.50" becomes "1234.50", while
        // "1.234,50" becomes "1.23450".
        var digits = new string(source.Where(c => char.IsDigit(c) || c == '.').ToArray());
        var beforeDot = digits.IndexOf('.');
        if (beforeDot >= 0)   // keep only the first decimal point
            digits = digits[..(beforeDot + 1)] + digits[(beforeDot + 1)..].Replace(".", string.Empty);
        // A trailing point is removed, so "12." parses as 12.
        digits = digits.TrimEnd('.');
        if (digits.Length > 0 && decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out var typed))
        {
            // The sign is read only from the first non-blank character, so "5-" stays positive.
            var number = negative ? -typed : typed;
            yield return number.ToString(CultureInfo.CurrentCulture);    // e.g. 1234.50
            yield return number.ToString(CultureInfo.InvariantCulture);  // plain 1234.50
            // Truncate keeps the sign: -12.7 becomes -12.
            yield return decimal.Truncate(number).ToString(CultureInfo.InvariantCulture);  // no decimal part: 1234
        }
        yield return "0";
    }
}
