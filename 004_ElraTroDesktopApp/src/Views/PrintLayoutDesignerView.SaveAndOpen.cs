using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core.Printing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraTro.Desktop.App.Views;

public sealed partial class PrintLayoutDesignerView : UserControl
{
    /// <summary>
    /// Save never overwrites anything you did not save yourself.
    /// Unchanged → nothing. A brand-new name → saved as new. An update → asked first.
    /// </summary>
    private async System.Threading.Tasks.Task SaveAsync()
    {
        if (_vm is null || _vm.IsBusy) return;
        // The text box is copied into the view model first, because every check below reads
        // LayoutName and the name may have been typed without being bound yet.
        _vm.LayoutName = _name.Text ?? "";

        // A saved layout with no edits stops here, so pressing Save twice never writes the same
        // content again.
        if (_vm.IsSaved && !_vm.IsDirty)
        {
            _vm.StatusMessage = "No changes to save.";
            return;
        }
        // The straight save without a question needs all three: never saved, a non-blank name, and
        // a name no other layout uses. A blank or taken name on an unsaved layout falls through to
        // the Save As prompt.
        if (!_vm.IsSaved && !string.IsNullOrWhiteSpace(_vm.LayoutName)
            && _vm.IsNameFree(_vm.LayoutName))
        {
            await _vm.SaveAsNewAsync(_vm.LayoutName);        // brand-new name → new, no question
            return;
        }
        // Without an owner window the replace question cannot be shown, so a saved layout goes
        // straight to Save As rather than being replaced unasked.
        if (_vm.IsSaved && Owner is { } w)
        {
            var choice = await AskReplaceOrCopyAsync(w, "layout", _vm.SavedName, _vm.LayoutName.Trim());
            if (choice == SaveChoice.Cancel) return;
            if (choice == SaveChoice.Replace) { await _vm.SaveReplaceAsync(); return; }
        }
        // Reached when the user picks Copy, when a never-saved layout has a blank or taken name,
        // or when there is no owner window.
        await SaveCopyAsAsync();
    }

    private async System.Threading.Tasks.Task SaveCopyAsAsync()
    {
        if (_vm is null || _vm.IsBusy) return;
        _vm.LayoutName = _name.Text ?? "";
        // The original's name is passed only when the layout was saved before; null switches the
        // prompt text to the "samples and saved layouts are never overwritten" wording.
        var asked = await AskNewNameAsync("layout", _vm.SuggestedName(), _vm.UsedNames,
            _vm.IsSaved ? _vm.SavedName : null);
        // A null answer means the dialog was cancelled or no owner window exists, so nothing is
        // saved.
        if (asked is not null) await _vm.SaveAsNewAsync(asked);
    }

    internal enum SaveChoice { Cancel, Replace, Copy }

    /// <summary>
    /// Replace it, save a copy, or cancel - and the text says plainly that ONLY the saved
    /// print layout's own content is replaced (its version history keeps the old version):
    /// the name, which vouchers it is linked to and which one prints by default are all
    /// left exactly as they are.
    /// Shared by the layout and the label designer so they say the same thing.
    /// </summary>
    internal static async System.Threading.Tasks.Task<SaveChoice> AskReplaceOrCopyAsync(
        Window owner, string what, string savedName, string typedName)
    {
        // Starting at Cancel means closing the window with Escape or the title bar counts as
        // Cancel.
        var result = SaveChoice.Cancel;
        var win = DialogWindows.Standard(new Window { Title = $"Save {what}", Width = 470, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false });
        var replace = new Button { Content = $"Save - replace \"{savedName}\"", Padding = new Avalonia.Thickness(10, 5) }; replace.Classes.Add("primary");
        var copy = new Button { Content = "Save copy as...", Padding = new Avalonia.Thickness(10, 5) };
        var cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(10, 5) };
        replace.Click += (_, _) => { result = SaveChoice.Replace; win.Close(); };
        copy.Click += (_, _) => { result = SaveChoice.Copy; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; win.Close(); } };
        // Renaming is only mentioned when the typed name is non-empty and differs from the saved
        // one by exact ordinal comparison, so a case-only change such as "Invoice" to "invoice"
        // still counts as a rename.
        var renaming = !string.Equals(savedName.Trim(), typedName, System.StringComparison.Ordinal)
            && typedName.Length > 0;
        win.Content = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 12, Children =
        {
            new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text =
                $"Save - replace: \"{savedName}\" takes your changes" +
                (renaming ? $" and is renamed \"{typedName}\"" : "") +
                "; it keeps printing for the same vouchers " +
                "(the version before is kept in the print profiles folder › Previous versions).\n\n" +
                $"Save copy as: your changes become a new {what}; \"{savedName}\" stays as it is." },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancel, copy, replace } },
        }};
        // Focus goes to Replace, so Enter on a freshly opened dialog chooses the primary action.
        win.Opened += (_, _) => replace.Focus();
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Ask for a name no one took. The field starts with a free suggestion, so
    /// pressing Save As is already answered.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string> AskNewNameAsync(Window owner,
        string what, string suggested, IReadOnlyList<string> used, string from)
    {
        // Stays null unless Save as new is confirmed; the callers read null as cancelled.
        string result = null;
        var win = DialogWindows.Standard(new Window { Title = $"Save as new {what}", Width = 440,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false });
        var box = new TextBox { Text = suggested, MaxLength = 120 };
        var problem = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#B42318")), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var ok = new Button { Content = "Save as new", Padding = new Avalonia.Thickness(10, 5) }; ok.Classes.Add("primary");
        var cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(10, 5) };
        // Save as new stays disabled while the trimmed name is empty or already used, so whatever
        // this dialog returns is always non-blank and free.
        void Check()
        {
            var t = box.Text?.Trim() ?? "";
            if (t.Length == 0) { problem.Text = $"Type a {what} name."; ok.IsEnabled = false; return; }
            // Taken names are matched case-insensitively under the current culture, so "Invoice
            // A4" blocks "invoice a4" even though the replace dialog treats those as different
            // names.
            var taken = used.Any(n => string.Equals(n, t, System.StringComparison.CurrentCultureIgnoreCase));
            problem.Text = taken ? $"\"{t}\" is already used - pick another name." : "";
            ok.IsEnabled = !taken;
        }
        // Check runs once before any typing, so a taken or empty suggestion shows its warning and
        // disables the button immediately.
        Check();
        box.TextChanged += (_, _) => Check();
        ok.Click += (_, _) => { result = box.Text?.Trim(); win.Close(); };
        cancel.Click += (_, _) => win.Close();
        // Enter goes through the same enabled check as the button, so it cannot submit a blank or
        // taken name.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter && ok.IsEnabled) { e.Handled = true; result = box.Text?.Trim(); win.Close(); } };
        win.Content = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 10, Children =
        {
            new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text = from is null
                ? $"Samples and saved {what}s are never overwritten - this is saved as a new {what}."
                : $"\"{from}\" stays exactly as it is. Your changes are saved as a new {what}." },
            new TextBlock { Text = $"New {what} name", FontSize = 11, Foreground = Muted },
            box, problem,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancel, ok } },
        }};
        win.Opened += (_, _) => box.Focus();
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// With no owner window there is nothing to parent the dialog to, so this answers null, the
    /// same as a cancel.
    /// </summary>
    private System.Threading.Tasks.Task<string> AskNewNameAsync(string what, string suggested,
        IReadOnlyList<string> used, string from)
        => Owner is { } w ? AskNewNameAsync(w, what, suggested, used, from) : System.Threading.Tasks.Task.FromResult<string>(null);

    /// <summary>One confirmation for "throw away what I had" - used by New and Open.</summary>
    private async System.Threading.Tasks.Task<bool> ConfirmDiscardAsync()
        => _vm is not { IsDirty: true }
           || await ConfirmAsync("Unsaved changes", "You have unsaved changes to this layout. Discard them?");

    private static Window SmallWindow(string title, double width) =>
        DialogWindows.Standard(new Window { Title = title, Width = width, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false });

    private async void TryClose()
    {
        if (_vm is null) return;
        // The view model is closed only after the user agrees to lose unsaved changes or when
        // there are none.
        if (await ConfirmDiscardAsync()) _vm.Close();
    }

    /// <summary>
    /// New starts FROM something - a blank page or a ready-made one - never from whatever
    /// happens to be open. Pick, see the page, then Save. Until then nothing is stored.
    /// </summary>
    private async System.Threading.Tasks.Task NewAsync()
    {
        if (_vm is null || Owner is not { } owner) return;
        // The discard question comes before the picker, so cancelling it leaves the open layout
        // untouched.
        if (!await ConfirmDiscardAsync()) return;
        // The current view model is captured here so the template callbacks act on the one that
        // was open when the picker appeared.
        var vm = _vm;
        var what = vm.IsLabel ? "label" : "layout";
        var blank = new StartChoice(vm.IsLabel ? "Blank label" : "Blank layout",
            vm.IsLabel ? "An empty 50 x 25 mm label - set its size and the sheet / roll in Page set-up" : "An empty A4 page with a header, item rows and a footer",
            null, () => vm.NewFromTemplate(null));
        var picks = vm.Templates.Select(t => new StartChoice(t.Name, t.Description, null, () => vm.NewFromTemplate(t))).ToList();
        var chosen = await StartPickerWindow.AskAsync(owner, vm.IsLabel ? "New label" : "New print layout",
            $"Start from a blank {what}, or from a ready-made one and change it. Nothing is saved until you press Save.",
            new[] { blank }, $"READY-MADE {what.ToUpperInvariant()}S ({picks.Count})", picks, null);
        // A closed picker returns null, and then nothing is replaced.
        chosen?.Pick();
    }

    /// <summary>
    /// Open is TWO places, and the picker says which: layouts saved in THIS company, and
    /// the profiles folder - the only way to reach the sample layouts.
    /// Loading a file edits it and saves it to this company as a new layout: the source is
    /// never written, and "print this voucher type with this layout" stays an explicit
    /// choice.
    /// </summary>
    private async System.Threading.Tasks.Task OpenPickerAsync()
    {
        if (_vm is null || Owner is not { } owner) return;
        if (!await ConfirmDiscardAsync()) return;
        var vm = _vm;
        // If the saved list fails to load, the picker is not shown at all rather than offering
        // only folder entries.
        try { await vm.RefreshListAsync(); }
        catch (System.Exception ex)
        { vm.StatusMessage = "The saved layouts could not be loaded: " + ErpApi.Friendly(ex); return; }
        // Reading the profiles folder runs on a worker thread so disk access does not freeze the
        // UI.
        var folder = await System.Threading.Tasks.Task.Run<IReadOnlyList<PrintProfileFolder.FolderEntry>>(vm.FolderDesigns);
        var what = vm.IsLabel ? "label" : "layout";
        var savedGroup = $"Saved {what}s ({vm.Layouts.Count})";
        var folderGroup = $"In the profiles folder - not added yet ({folder.Count})";
        // Saved layouts come first, then folder entries. The description shows which vouchers a
        // layout prints by default, or otherwise whether it is active.
        var picks = vm.Layouts.Select(l => new StartChoice(l.Name,
                l.DefaultFor.Count > 0 ? "Prints: " + string.Join(", ", l.DefaultFor) : (l.IsActive ? "Saved in this company" : "Inactive - not offered for printing"),
                savedGroup, () => vm.OpenAsync(l)))
            .Concat(folder.Select(f => new StartChoice(f.Name,
                f.RelativePath(PrintProfileLibrary.Root)
                    + $" - opening adds it to this company as a new {what}" + (string.IsNullOrWhiteSpace(f.Description) ? "" : " · " + f.Description),
                folderGroup, () => vm.OpenFromFolderAsync(f))))
            .ToList();
        var chosen = await StartPickerWindow.AskAsync(owner, vm.IsLabel ? "Open a label" : "Open a print layout",
            $"Your saved {what}s, and the {what}s in {PrintProfileLibrary.Root} that this company does not have yet. " +
            $"Nothing changes until you save.", Array.Empty<StartChoice>(),
            $"SAVED AND IN THE PROFILES FOLDER ({picks.Count})", picks, "Search by name or file (e.g. a5, gst, 50x25)");
        chosen?.Pick();
    }
}
