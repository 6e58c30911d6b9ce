using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Threading;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A view model that can hold unsaved form data and say so. Navigation checks this before
/// leaving the page so typed-but-not-saved work isn't silently thrown away.
/// </summary>
public interface IUnsavedChanges
{
    /// <summary>True when the form has data the user hasn't saved.</summary>
    bool HasUnsavedChanges { get; }

    /// <summary>Drops the pending edits (clears the form) when the user chooses to leave.</summary>
    void DiscardChanges();

    /// <summary>
    /// The prompt shown before leaving. Null by default; override only if a form needs
    /// its own copy.
    /// </summary>
    string? UnsavedChangesText => null;

    /// <summary>
    /// After choosing to discard, return to the listing (true, the classic case) or stay on
    /// this view (false).
    /// </summary>
    bool ReturnAfterDiscard => true;
}

/// <summary>
/// Snapshot-diff tracker for the usual "Nový/Upravit + Uložit/Zrušit" form shape. It watches
/// every public property carrying one of the given prefixes (plus any explicitly named),
/// captures their values when editing opens, and <see cref="IsChanged"/> compares them again
/// later — so forms without a field list (most of them) get dirty tracking for free as soon
/// as every field they edit shares a prefix.
///
/// Collections are deliberately excluded: a grid-loaded list becoming non-empty would otherwise
/// count as "form data" the instant editing opened.
/// </summary>
public sealed class FormChangeTracker
{
    private readonly object _owner;
    private readonly PropertyInfo[] _props;
    private string? _baseline;

    /// <summary>
    /// Only properties named with a listed prefix followed by an uppercase letter are watched, so
    /// with prefix "Edit" a property "EditName" counts but "Edit" or "Editor" does not; names in
    /// extra are taken whatever they start with.
    /// </summary>
    public FormChangeTracker(object owner, string[] prefixes, params string[] extra)
    {
        _owner = owner;
        // The property set is fixed at construction, so properties added on a subclass are only
        // seen if the runtime type already has them.
        _props = owner.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 &&
                        (prefixes.Any(x => p.Name.StartsWith(x, StringComparison.Ordinal) && p.Name.Length > x.Length && char.IsUpper(p.Name[x.Length])) ||
                         extra.Contains(p.Name)))
            // Collections are left out; strings still count as plain values.
            .Where(p => p.PropertyType == typeof(string) || p.PropertyType.IsValueType ||
                        !typeof(IEnumerable).IsAssignableFrom(p.PropertyType))
            .ToArray();
    }

    /// <summary>
    /// Convention wiring for the recurring "Nový/Upravit + Uložit/Zrušit" shape: a bool
    /// <paramref name="openFlag"/> property opens/closes editing. Whenever that flag (or a
    /// property starting with "Editing") changes, tracking stops; if the flag is true, a new
    /// baseline is taken on the next UI tick, so the form's fields are filled first.
    /// </summary>
    public static FormChangeTracker Watch(INotifyPropertyChanged vm, string openFlag, string[] prefixes, params string[] extra)
    {
        var tracker = new FormChangeTracker(vm, prefixes, extra);
        var flag = vm.GetType().GetProperty(openFlag);
        vm.PropertyChanged += (_, e) =>
        {
            // A null property name, meaning all properties changed, is ignored here.
            if (e.PropertyName != openFlag && e.PropertyName?.StartsWith("Editing", StringComparison.Ordinal) != true)
                return;
            if (flag?.GetValue(vm) is bool b && b)
            {
                // Tracking stops at once so the fields being filled in for the new record never
                // read as user edits.
                tracker.Stop();
                try
                {
                    // Background priority runs after the pending binding and fill-in work, and the
                    // flag is checked again in case editing closed in the meantime.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (flag.GetValue(vm) is bool open && open) tracker.Start();
                    }, DispatcherPriority.Background);
                }
                catch { tracker.Start(); }
            }
            else tracker.Stop();
        };
        return tracker;
    }

    public void Start() => _baseline = Snapshot();
    public void Stop() => _baseline = null;

    public bool IsTracking => _baseline != null;

    /// <summary>
    /// While not tracking this is always false, so a closed form never blocks navigation.
    /// </summary>
    public bool IsChanged => _baseline != null && !string.Equals(_baseline, Snapshot(), StringComparison.Ordinal);

    /// <summary>
    /// The unit-separator character keeps one field's text from running into the next; each part is
    /// "Name=value".
    /// </summary>
    private string Snapshot() => string.Join("\u001F", _props.Select(p =>
    {
        object? v;
        // A getter that throws is recorded as empty rather than failing the whole comparison.
        try { v = p.GetValue(_owner); } catch { v = null; }
        // Decimals are formatted culture-invariantly without trailing zeros; other value
        // types go through the invariant converter, reference objects compare by identity.
        var str = v switch
        {
            null => "",
            string s => s.Trim(),
            decimal d => d.ToString("0.########", CultureInfo.InvariantCulture),
            _ => v.GetType().IsValueType ? Convert.ToString(v, CultureInfo.InvariantCulture)!
                                         : RuntimeHelpers.GetHashCode(v).ToString(CultureInfo.InvariantCulture),
        };
        return p.Name + "=" + str;
    }));
}
