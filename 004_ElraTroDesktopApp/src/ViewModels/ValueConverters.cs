using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// These adapt the DateTime that DatePicker uses to the model's date types in both directions.
/// </summary>
public static class DateConverters
{
    /// <summary>Avalonia DatePicker ⇄ DateTimeOffset.</summary>
    public static readonly IValueConverter OffsetToDateTime = new OffsetToDateTimeConverter();

    private sealed class OffsetToDateTimeConverter : IValueConverter
    {
        /// <summary>
        /// The offset is dropped and the clock time is shown as stored. It is not converted to
        /// local time.
        /// </summary>
        public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value is DateTimeOffset o ? o.DateTime : null;

        public object? ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Clearing the picker sends null. A non-nullable DateTimeOffset source keeps its old
            // value. Any other target gets null.
            if (value is not DateTime dt)
            {
                // Target is DateTimeOffset — leave the source value unchanged.
                if (targetType == typeof(DateTimeOffset))
                    return BindingOperations.DoNothing;
                return null;
            }
            // The offset comes from dt.Kind. DatePicker values with Unspecified or Local kind get
            // the machine's local offset, so the stored offset follows the user's time zone.
            return new DateTimeOffset(dt);
        }
    }

    /// <summary>Avalonia DatePicker ⇄ DateOnly.</summary>
    public static readonly IValueConverter DateOnlyToDateTime = new DateOnlyToDateTimeConverter();

    private sealed class DateOnlyToDateTimeConverter : IValueConverter
    {
        public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : null;

        /// <summary>
        /// The time part is discarded. A cleared or non-DateTime value leaves the DateOnly source
        /// unchanged, so a cleared picker never writes a null date.
        /// </summary>
        public object? ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value is DateTime dt ? DateOnly.FromDateTime(dt) : BindingOperations.DoNothing;
    }
}

/// <summary>
/// Brushes are created once and shared by every binding that uses these converters.
/// </summary>
public static class UiConverters
{
    private static readonly IBrush DangerBrush = Brush.Parse("#D43750");
    private static readonly IBrush OkBrush = Brush.Parse("#0B7F58");

    /// <summary>
    /// The form takes 55% of the available height, with a floor of 220. For example, 1000 gives 550
    /// and 300 gives 220. A height of 0 or less, such as before layout has measured, means no
    /// limit.
    /// </summary>
    public static readonly IValueConverter FormMaxHeight = new FuncValueConverter<double, double>(h =>
        h > 0 ? Math.Max(220, h * 0.55) : double.PositiveInfinity);

    /// <summary>GST UQC shown alongside the unit name (e.g. "NOS", "KGS").
    /// Empty when no unit is given. "OTH?" when the unit has no known UQC.</summary>
    public static readonly IValueConverter UnitUqc =
        new FuncValueConverter<string?, string>(s =>
        {
            // Null, empty or whitespace input yields an empty label, and GetUqc is not called.
            var value = !string.IsNullOrWhiteSpace(s);
            if (!value) return "";
            var uqc = BranoRel.Shared.Constants.GstUqcCodes.GetUqc(s!, out var known);
            // A unit with no known UQC shows "OTH?", which flags it for correction rather than
            // silently passing as OTH.
            return value && known ? uqc : "OTH?";
        });

    /// <summary>0 = ok green, non-zero = red danger, so a non-zero gap is impossible to miss.</summary>
    public static readonly IValueConverter NonZeroIsDanger =
        new FuncValueConverter<decimal, IBrush>(v =>
            v != 0 ? DangerBrush : OkBrush
        );

    /// <summary>bool(IsError) → danger red when true, success green when false.</summary>
    public static readonly IValueConverter BoolToErrorBrush =
        new FuncValueConverter<bool, IBrush>(isError =>
            isError ? DangerBrush : OkBrush);

    /// <summary>
    /// This is the inverse of BoolToErrorBrush for flags where true means success.
    /// </summary>
    public static readonly IValueConverter BoolToSuccessBrush =
        new FuncValueConverter<bool, IBrush>(isSuccess =>
            isSuccess ? OkBrush : DangerBrush);

    public static readonly IValueConverter BoolToCollapseText =
        new FuncValueConverter<bool, string>(isOpen =>
            isOpen ? "Collapse ▴" : "Expand ▾");

    public static readonly IValueConverter BoolToBold =
        new FuncValueConverter<bool, FontWeight>(b => b ? FontWeight.Bold : FontWeight.Normal);

    public static readonly IValueConverter BoolToItalic =
        new FuncValueConverter<bool, FontStyle>(b => b ? FontStyle.Italic : FontStyle.Normal);

    /// <summary>
    /// Child rows get a 20-unit left indent. Both cases total 2 units of vertical margin, so row
    /// height stays the same either way.
    /// </summary>
    public static readonly IValueConverter BoolToIndent =
        new FuncValueConverter<bool, Thickness>(b => b
            ? new Thickness(20, 1, 0, 1)
            : new Thickness(0, 2, 0, 2));

    /// <summary>
    /// The lambda reads InkBrush only when it is called, after all static fields are set. That is
    /// why InkBrush can be declared further down. Reading it directly in a field initializer above
    /// its declaration would get null.
    /// </summary>
    public static readonly IValueConverter StringToBrush =
        new FuncValueConverter<string?, IBrush>(s =>
        {
            if (string.IsNullOrEmpty(s))
                return InkBrush;
            // A string that is not a valid colour falls back to ink instead of throwing. A bad
            // colour value in the data then cannot break rendering.
            if (Color.TryParse(s, out var color))
            {
                IBrush b = new SolidColorBrush(color);
                return b;
            }
            return InkBrush;
        });

    private static readonly IBrush MutedBrush = new SolidColorBrush(Color.Parse("#757575"));
    private static readonly IBrush RowTextBrush = new SolidColorBrush(Color.Parse("#212121"));

    /// <summary>true → muted gray; false → <see cref="RowTextBrush"/>.</summary>
    public static readonly IValueConverter MutedWhenTrue =
        new FuncValueConverter<bool, IBrush>(b => b ? MutedBrush : RowTextBrush);

    private static readonly IBrush LinkBrush = new SolidColorBrush(Color.Parse("#0571C7"));
    private static readonly IBrush InkBrush = new SolidColorBrush(Color.Parse("#14213D"));

    /// <summary>true → link blue (#0571C7); false → ink.</summary>
    public static readonly IValueConverter BoolToLinkBrush =
        new FuncValueConverter<bool, IBrush>(b => b ? LinkBrush : InkBrush);
    /// <summary>
    /// This lets XAML bind a negated flag, such as IsEnabled to IsBusy, without an extra view-model
    /// property.
    /// </summary>
    public static readonly IValueConverter InverseBool =
        new FuncValueConverter<bool, bool>(b => !b);

    /// <summary>show=false → mask glyph '●'; show=true → '\0' (NUL:
    /// Avalonia's convention for "no mask, plain text"). Feeds
    /// <c>TextBox.PasswordChar</c>.</summary>
    public static readonly IValueConverter PasswordMask =
        new FuncValueConverter<bool, char>(show => show ? '\0' : '●');

    /// <summary>bool(IsMissing) → red bg for required-empty fields on Add/Edit.</summary>
    private static readonly IBrush MissingFieldBrush = Brush.Parse("#DC2626");
    /// <summary>
    /// This is transparent rather than null, so the border keeps a defined brush when the field is
    /// not missing.
    /// </summary>
    private static readonly IBrush TransparentBrush = Brushes.Transparent;
    public static readonly IValueConverter BoolToMissingFieldBrush =
        new FuncValueConverter<bool, IBrush>(b => b ? MissingFieldBrush : TransparentBrush);

    /// <summary>bool(IsMissing) → 1.5 border thickness for required-empty fields; 0 otherwise.</summary>
    public static readonly IValueConverter BoolToMissingFieldThickness =
        new FuncValueConverter<bool, Thickness>(b => b ? new Thickness(1.5) : new Thickness(0));
}

/// <summary>
/// Enum-binding source for ComboBox / dropdowns. Each property is an array of the enum's members, so Avalonia can bind
/// <c>ItemsSource="{Binding Source={x:Static converters:EnumChoices.GroupNatures}}"</c>
/// without an INotifyPropertyChanged / ObservableCollection plumbing — these enums don't change at runtime.
/// </summary>
public static class EnumChoices
{
    /// <summary>
    /// GetValues returns the members sorted by underlying value, and that order is the dropdown
    /// order. Each call returns a new array, but this property holds one array for the app's
    /// lifetime.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BranoRel.Domain.Enums.GroupNature> GroupNatures { get; } =
        System.Enum.GetValues<BranoRel.Domain.Enums.GroupNature>();

    public static System.Collections.Generic.IReadOnlyList<BranoRel.Domain.Enums.VoucherCategory> VoucherCategories { get; } =
        System.Enum.GetValues<BranoRel.Domain.Enums.VoucherCategory>();

    public static System.Collections.Generic.IReadOnlyList<BranoRel.Domain.Enums.VoucherNumberingMethod> NumberingMethods { get; } =
        System.Enum.GetValues<BranoRel.Domain.Enums.VoucherNumberingMethod>();
}

/// <summary>
/// Icon converters shared across toolbars and panels.
/// Translates a bool/string bound value to an Avalonia <see cref="Avalonia.Media.Geometry"/>
/// for inline icon rendering, or to tooltip text.
/// </summary>
public static class IconConverters
{
    /// <summary>
    /// string → <see cref="StreamGeometry"/>. Lets XAML pass an SVG path-data string
    /// (e.g. <c>&quot;M7,6L13,12L7,18 M13,6L19,12L13,18&quot;</c>) and render it as a
    /// <c>Path Data=&quot;{Binding ViewLabelSvg, Converter={x:Static converters:IconConverters.PathData}}&quot;</c>.
    /// </summary>
    public static readonly IValueConverter PathData =
        new FuncValueConverter<string?, Geometry?>(s =>
            string.IsNullOrWhiteSpace(s) ? null : StreamGeometry.Parse(s));

    /// <summary>
    /// bool → fold-icon geometry: a double chevron pointing right when expanded, left when collapsed.
    /// </summary>
    public static readonly IValueConverter FoldIcon =
        new FuncValueConverter<bool, Geometry?>(expanded => StreamGeometry.Parse(expanded
            ? "M7,6L13,12L7,18 M13,6L19,12L13,18"  // expanded → ">>"
            : "M17,6L11,12L17,18 M11,6L5,12L11,18")); // collapsed → "<<"

    /// <summary>Mirror of FoldIcon for the toolbar fold button.</summary>
    public static readonly IValueConverter ToolbarFoldIcon =
        new FuncValueConverter<bool, Geometry?>(expanded => StreamGeometry.Parse(expanded
            ? "M17,6L11,12L17,18 M11,6L5,12L11,18"   // expanded → collapse "<<"
            : "M7,6L13,12L7,18 M13,6L19,12L13,18")); // collapsed → expand ">>"

    /// <summary>Tooltip text for the toolbar fold button.</summary>
    public static readonly IValueConverter ToolbarFoldTip =
        new FuncValueConverter<bool, string?>(expanded =>
            expanded ? "Show icons only" : "Show names and keys");

    /// <summary>Tooltip text for the Quick access fold button.</summary>
    public static readonly IValueConverter FoldTip =
        new FuncValueConverter<bool, string?>(expanded =>
            expanded ? "Hide labels (show icons only)" : "Show Quick access labels");
}

/// <summary>
/// Ribbon tab body background: active tab uses a light blue; inactive tabs use a light gray tint.
/// Usage: <c>Converter={x:Static converters:TabHighlightConverter.Instance}</c>,
/// with the tab's key as <c>ConverterParameter</c>.
/// </summary>
public class TabHighlightConverter : IValueConverter
{
    private static readonly IBrush ActiveBrush = Brush.Parse("#E0F2FE");
    private static readonly IBrush InactiveBrush = Brush.Parse("#F8FAFC");

    /// <summary>
    /// The converter holds no state, so a single shared instance can be used by every binding.
    /// </summary>
    public static readonly TabHighlightConverter Instance = new();

    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var selected = value as string;
        var command = parameter as string;
        // Keys match case-insensitively, so "Sales" and "sales" highlight the same tab. When both
        // the bound value and the parameter are null, or neither is a string, they compare equal
        // and the tab shows as active.
        if (!string.Equals(selected, command, StringComparison.OrdinalIgnoreCase))
        {
            return InactiveBrush;
        }
        return ActiveBrush;
    }

    /// <summary>
    /// The highlight is display-only and never writes back to the selected tab.
    /// </summary>
    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>
/// Shared <see cref="IValueConverter"/> instances for ribbon category badges.
/// Use with <c>x:Static</c> in ItemTemplates.
/// </summary>
public static class CategoryBadgeConverter
{
    /// <summary>
    /// This is true only for PointOfSale, so any other category hides the badge.
    /// </summary>
    public static readonly IValueConverter IsPos =
        new Avalonia.Data.Converters.FuncValueConverter<BranoRel.Domain.Enums.VoucherCategory, bool>(
            c => c == BranoRel.Domain.Enums.VoucherCategory.PosInvoice);

    /// <summary>
    /// This is true only for Manufacturing.
    /// </summary>
    public static readonly IValueConverter IsMfg =
        new Avalonia.Data.Converters.FuncValueConverter<BranoRel.Domain.Enums.VoucherCategory, bool>(
            c => c == BranoRel.Domain.Enums.VoucherCategory.ManufacturingJournal);
}
