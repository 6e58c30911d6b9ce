/*
 * Edits the active company's barcode generation settings, which are fetched from and written to a
 * per-company REST endpoint. LoadAsync fills the editable properties, and Apply records the loaded
 * values in _loaded as a baseline. The partial change hooks keep the item width and the sample
 * barcode in step with each edit. SaveAsync validates the settings and compares them with _loaded;
 * when the rule would change and items already have barcodes, it opens a two-step prompt through
 * ChoiceStep. SaveCoreAsync sends a PUT request, and can also reopen that prompt when the server's
 * error asks what to do with existing items.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Barcodes;


namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The barcode generation settings: how this company's BARCODES are made -
/// EAN-13 or Code-128, the rule (sequential / group-item wise / combination)
/// and the per-level code widths. Saving asks first when the change would
/// change barcodes that items already have.
/// </summary>
public partial class BarcodeGenerationViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    public BarcodeGenerationViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>
    /// Built anew on each access, so it always targets the company id currently held in the
    /// settings store.
    /// </summary>
    private string Base =>
        $"api/v1/companies/{_settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty}"
        + "/barcode-generation";

    [ObservableProperty] private bool _isEan13 = true;
    [ObservableProperty] private string _strategy = "Sequential";
    [ObservableProperty] private int _groupCodeWidth = 3;
    [ObservableProperty] private int _categoryCodeWidth = 3;
    [ObservableProperty] private int _itemCodeWidth = 3;
    [ObservableProperty] private string _prefix = "890";
    [ObservableProperty] private string _code128Prefix = "ERP";
    [ObservableProperty] private bool _autoGenerateOnCreate = true;

    [ObservableProperty] private bool _isSaved;
    [ObservableProperty] private int _itemsWithBarcode;
    [ObservableProperty] private int _itemsWithoutBarcode;
    [ObservableProperty] private bool _isBranch;
    [ObservableProperty] private string? _countsText;

    /// <summary>Ask step: 0 = idle, 1 = "what about existing barcodes?", 2 = "are you sure?" (second confirmation).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChoiceStep1), nameof(IsChoiceStep2), nameof(IsChoiceIdle))]
    private int _choiceStep;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(KeepExisting), nameof(ConfirmTitle), nameof(ConfirmText),
        nameof(ConfirmButtonText))]
    private bool _regenerateExisting;

    /// <summary>
    /// The settings as they stood after the last load or save, taken from Current in Apply; it
    /// stays null until the first Apply.
    /// </summary>
    private (bool Ean13, string Strategy, string Prefix, string Code128Prefix, int Group, int Category, int Item)?
        _loaded;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Example barcode when the Combination rule is chosen.</summary>
    [ObservableProperty] private string? _sampleCode;

    /// <summary>
    /// Inverse view of IsEan13 for a second radio button; OnIsEan13Changed raises its change
    /// notification.
    /// </summary>
    public bool IsCode128 { get => !IsEan13; set => IsEan13 = !value; }

    // --- rule pickers ------------------------------------------------------------

    public bool IsCombination { get => Strategy == "Combination"; set { if (value) Strategy = "Combination"; } }
    /// <summary>
    /// Setting one of these to false is ignored, so a radio button that unchecks itself cannot
    /// clear Strategy; only the newly checked option writes.
    /// </summary>
    public bool IsGroupWise { get => Strategy == "GroupWise"; set { if (value) Strategy = "GroupWise"; } }
    public bool IsSequential { get => Strategy == "Sequential"; set { if (value) Strategy = "Sequential"; } }

    /// <summary>
    /// In EAN-13 the item part takes the rest: 12 - prefix - group - category digits. Keeping it in
    /// step while the user types spares "Item width must be 1 to 9"-style errors mid-way through.
    /// Only when it still fits - otherwise Save reports the real problem.
    /// </summary>
    private void FitItemWidth()
    {
        // Code-128 has no fixed length, so there is nothing to fit.
        if (!IsEan13) return;
        // Example: prefix "890" (3) with group width 3 and category width 3 leaves 12 - 3 - 3 - 3
        // = 3 for the item.
        var rest = 12 - (Prefix?.Trim().Length ?? 0) - GroupCodeWidth - CategoryCodeWidth;
        if (rest is >= 1 and <= 9 && rest != ItemCodeWidth)
            ItemCodeWidth = rest;
    }

    /// <summary>Does saving now change how new barcodes will be made?</summary>
    public bool MakesDifferentCodes()
    {
        // With no baseline yet, nothing counts as a change, so SaveAsync skips the prompt.
        if (_loaded is not { } loaded)
        {
            return false;
        }
        var now = Current;
        // Only the prefix of the chosen symbology is compared, because the other prefix does not
        // affect the codes being made.
        if (loaded.Ean13 != now.Ean13 || loaded.Strategy != now.Strategy ||
            (now.Ean13 ? loaded.Prefix != now.Prefix : loaded.Code128Prefix != now.Code128Prefix))
            return true;
        // Code widths only shape barcodes under the Combination rule, so width changes under the
        // other rules do not count.
        return now.Strategy == "Combination" && (loaded.Group != now.Group ||
            loaded.Category != now.Category || loaded.Item != now.Item);
    }

    private void RefreshSample()
    {
        // Pads to at least one digit, so a zero or negative width still shows the number.
        string Pad(int n, int w) => n.ToString().PadLeft(Math.Max(1, w), '0');

        // Only the Combination rule has a fixed layout to preview.
        if (!IsCombination)
        {
            SampleCode = null;
            return;
        }
        if (!IsEan13)
        {
            // Group 1, category 4 and item 1 are fixed sample numbers; with prefix "ERP" and
            // widths of 3 the sample is "ERP001004001".
            SampleCode = (Code128Prefix ?? "").Trim().ToUpperInvariant() +
                Pad(1, GroupCodeWidth) + Pad(4, CategoryCodeWidth) + Pad(1, ItemCodeWidth);
            return;
        }
        var body = (Prefix ?? "").Trim() + Pad(1, GroupCodeWidth) + Pad(4, CategoryCodeWidth) +
            Pad(1, ItemCodeWidth);
        // A prefix containing non-digits or widths that don't add up to 12 leave no valid EAN-13
        // body, so a hint is shown in place of a code.
        if (body.Length != 12 || !body.All(char.IsAsciiDigit))
        {
            SampleCode = "(prefix + group + category + item must be 12 digits)";
            return;
        }
        var sum = 0;
        // EAN-13 check digit: digits at even indexes weigh 1 and those at odd indexes weigh 3. For
        // "890001004001" the sum is 8+27+3+4+3 = 45, so the check digit is (10 - 5) % 10 = 5,
        // giving "8900010040015".
        for (var i = 0; i < 12; i++)
            sum += (body[i] - '0') * (i % 2 == 0 ? 1 : 3);
        SampleCode = body + ((10 - sum % 10) % 10);
    }

    /// <summary>
    /// Normalised snapshot used both for the baseline and for comparison: prefixes are trimmed and
    /// the Code-128 prefix is upper-cased, so changes in case or spacing alone don't count as a new
    /// rule.
    /// </summary>
    private (bool Ean13, string Strategy, string Prefix, string Code128Prefix, int Group, int Category, int Item) Current =>
        (IsEan13, Strategy, (Prefix ?? "").Trim(), (Code128Prefix ?? "").Trim().ToUpperInvariant(),
            GroupCodeWidth, CategoryCodeWidth, ItemCodeWidth);

    // --- change hooks ------------------------------------------------------------

    partial void OnIsEan13Changed(bool value)
    {
        OnPropertyChanged(nameof(IsCode128));
        FitItemWidth();
        RefreshSample();
    }

    partial void OnStrategyChanged(string value)
    {
        OnPropertyChanged(nameof(IsCombination));
        OnPropertyChanged(nameof(IsGroupWise));
        OnPropertyChanged(nameof(IsSequential));
        RefreshSample();
    }

    partial void OnGroupCodeWidthChanged(int value)
    {
        FitItemWidth();
        RefreshSample();
    }

    partial void OnCategoryCodeWidthChanged(int value)
    {
        FitItemWidth();
        RefreshSample();
    }

    partial void OnItemCodeWidthChanged(int value) => RefreshSample();

    partial void OnPrefixChanged(string value)
    {
        FitItemWidth();
        RefreshSample();
    }

    partial void OnCode128PrefixChanged(string value) => RefreshSample();

    /// <summary>
    /// ChoiceText and ConfirmText are computed from the counts, so their bindings must be refreshed
    /// by hand.
    /// </summary>
    partial void OnItemsWithBarcodeChanged(int value)
    {
        OnPropertyChanged(nameof(ChoiceText));
        OnPropertyChanged(nameof(ConfirmText));
    }

    partial void OnItemsWithoutBarcodeChanged(int value) => OnPropertyChanged(nameof(ConfirmText));

    // --- load / save -------------------------------------------------------------

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            var settings = await ErpApi.GetAsync<BarcodeGenerationSettingsDto>(
                _client.HttpClient, $"{Base}/settings");
            // Any symbology other than "Code-128" (ignoring case) loads as EAN-13.
            IsEan13 = !string.Equals(settings.Symbology, "Code-128",
                StringComparison.OrdinalIgnoreCase);
            // Any strategy other than the two named ones is shown as Combination.
            Strategy = settings.Strategy is "GroupWise" or "Sequential"
                ? settings.Strategy : "Combination";
            // Each assignment fires its change hook, so FitItemWidth may still adjust
            // ItemCodeWidth after it is set. Apply runs last, so the baseline holds the values as
            // they stand after those hooks.
            GroupCodeWidth = settings.GroupCodeWidth;
            CategoryCodeWidth = settings.CategoryCodeWidth;
            ItemCodeWidth = settings.ItemCodeWidth;
            Prefix = settings.Prefix;
            Code128Prefix = settings.Code128Prefix;
            AutoGenerateOnCreate = settings.AutoGenerateOnCreate;
            Apply(settings);
            StatusMessage = settings.IsSaved
                ? null
                : "Not saved yet - the defaults are shown (EAN-13, Sequential, generated automatically).";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
    }

    /// <summary>
    /// Shared by load and save: it refreshes the counts and the branch note, then resets the
    /// baseline so MakesDifferentCodes compares against what the server now holds.
    /// </summary>
    private void Apply(BarcodeGenerationSettingsDto s)
    {
        IsSaved = s.IsSaved;
        ItemsWithBarcode = s.ItemsWithBarcode;
        ItemsWithoutBarcode = s.ItemsWithoutBarcode;
        IsBranch = s.IsBranch;
        CountsText = $"{s.ItemsWithBarcode} item(s) have a barcode, {s.ItemsWithoutBarcode} have none." +
            (s.IsBranch ? " This company is a branch: barcodes are generated at HQ, so they are typed here or arrive with the items from HQ." : "");
        _loaded = Current;
    }

    /// <summary>
    /// Returns the first problem found as a message, or null when the settings may be sent.
    /// </summary>
    private string? Validate()
    {
        if (IsEan13 && !Regex.IsMatch(Prefix ?? "", "^[0-9]{2,7}$"))
        {
            return "The GS1 / country prefix must be 2 to 7 digits (India: 890).";
        }
        // Unlike the digit-only EAN-13 prefix, the Code-128 prefix allows letters and digits, from
        // 1 to 10 characters.
        if (!IsEan13 && !Regex.IsMatch(Code128Prefix ?? "", "^[A-Za-z0-9]{1,10}$"))
        {
            return "The Code-128 prefix may use letters and digits only.";
        }
        if (IsCombination)
        {
            if (GroupCodeWidth is < 1 or > 3) return "The item group code width must be 1 to 3 digits.";
            if (CategoryCodeWidth is < 1 or > 3) return "The stock category code width must be 1 to 3 digits.";
            if (ItemCodeWidth is < 1 or > 9) return "The item code width must be 1 to 9 digits.";
            // EAN-13: prefix + group + category + item must total 12 digits (then the check digit).
            var total = (Prefix?.Trim().Length ?? 0) + GroupCodeWidth + CategoryCodeWidth + ItemCodeWidth;
            // Code-128 has no fixed length, so the 12-digit total is only enforced for EAN-13.
            if (IsEan13 && total != 12)
                return $"EAN-13 needs exactly 12 digits before the check digit: prefix + group + category + item = {total}. Make them add up to 12.";
        }
        return null;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // A non-null message stops the save before any request is sent.
        ErrorMessage = Validate();
        if (ErrorMessage != null)
        {
            return;
        }

        // If nothing that shapes barcodes changed, or no item has one yet, the save goes straight
        // through with no choice attached.
        if (MakesDifferentCodes() && ItemsWithBarcode > 0)
        {
            // Existing barcodes are only replaced on explicit request,
            // after a second confirmation.
            RegenerateExisting = false;
            ChoiceStep = 1;
            return;
        }
        // A null choice tells SaveCoreAsync that the user was not asked; the server may still ask
        // for a choice through its error.
        await SaveCoreAsync(null);
    }

    /// <summary>Step 1's answer moves on to the second (are you sure?) prompt.</summary>
    [RelayCommand]
    public void ContinueChoice() => ChoiceStep = 2;

    /// <summary>The confirm prompt goes back to the keep/regenerate choice.</summary>
    [RelayCommand]
    public void BackChoice() => ChoiceStep = 1;

    [RelayCommand]
    public void CancelChoice() => ChoiceStep = 0;

    /// <summary>
    /// Sends the radio choice as "Regenerate" or "Skip"; only this path passes a non-null choice.
    /// </summary>
    [RelayCommand]
    public Task ConfirmChoiceAsync() => SaveCoreAsync(RegenerateExisting ? "Regenerate" : "Skip");

    private async Task SaveCoreAsync(string? existingItems)
    {
        ErrorMessage = null;
        try
        {
            var saved = await ErpApi.PutAsync<BarcodeGenerationSettingsDto>(
                _client.HttpClient, $"{Base}/settings",
                new
                {
                    ExistingItems = existingItems,
                    Symbology = IsEan13 ? "EAN-13" : "Code-128",
                    Strategy, GroupCodeWidth, CategoryCodeWidth, ItemCodeWidth,
                    Prefix = Prefix.Trim(),
                    Code128Prefix = Code128Prefix.Trim().ToUpperInvariant(),
                    AutoGenerateOnCreate
                });
            // Closes the prompt only after the server accepted the change.
            ChoiceStep = 0;
            Apply(saved);
            StatusMessage = saved.RegeneratedCount > 0
                ? $"Barcode generation settings saved - {saved.RegeneratedCount} item(s) were given a new barcode."
                : "Barcode generation settings saved.";
        }
        catch (Exception ex)
        {
            var friendly = ErpApi.Friendly(ex);
            // When no choice was sent and the server's message asks for one, the counts are
            // reloaded and the prompt opens in place of an error. A save that already carried a
            // choice never loops back into the prompt.
            if (existingItems == null &&
                friendly.Contains("Choose what happens to existing items:", StringComparison.Ordinal))
            {
                await RefreshCountsAsync();
                // Each opening of the prompt starts on "keep existing", the option that does not
                // overwrite anything.
                RegenerateExisting = false;
                ChoiceStep = 1;
                return;
            }
            // Any other failure closes the prompt and shows the message, leaving the form values
            // as edited.
            ChoiceStep = 0;
            ErrorMessage = friendly;
        }
    }

    /// <summary>
    /// Reloads only the two counts, leaving the user's unsaved edits and the baseline untouched.
    /// </summary>
    private async Task RefreshCountsAsync()
    {
        try
        {
            var fresh = await ErpApi.GetAsync<BarcodeGenerationSettingsDto>(
                _client.HttpClient, $"{Base}/settings");
            // Setting the counts fires their hooks, which refresh ChoiceText and ConfirmText for
            // the prompt about to open.
            ItemsWithBarcode = fresh.ItemsWithBarcode;
            ItemsWithoutBarcode = fresh.ItemsWithoutBarcode;
        }
        catch { }
    }

    /// <summary>True while the prompt is closed - the save button is shown instead.</summary>
    public bool IsChoiceIdle => ChoiceStep == 0;

    /// <summary>Step 1: what about the existing barcodes?</summary>
    public bool IsChoiceStep1 => ChoiceStep == 1;

    /// <summary>Step 2: are you sure?</summary>
    public bool IsChoiceStep2 => ChoiceStep == 2;

    /// <summary>The radio model for "keep existing" - true keeps them.</summary>
    public bool KeepExisting { get => !RegenerateExisting; set => RegenerateExisting = !value; }

    /// <summary>
    /// Shown in step 1; it reads ItemsWithBarcode, which is refreshed by Apply or
    /// RefreshCountsAsync.
    /// </summary>
    public string ChoiceText => $"{ItemsWithBarcode} item(s) already have barcodes made by the current rule. " +
        "Choose what happens to them.";

    public string ConfirmTitle => RegenerateExisting ? "Overwrite all barcodes?" : "Keep existing barcodes?";

    /// <summary>
    /// In the regenerate case the count is every item, with or without a barcode, since all of them
    /// get a new one.
    /// </summary>
    public string ConfirmText => RegenerateExisting
        ? $"All {ItemsWithBarcode + ItemsWithoutBarcode} item(s) will get a NEW barcode by the new rule - also barcodes " +
          "typed by hand (a product's own printed barcode). Labels already printed or stuck on products will no longer " +
          "scan: print new labels. The old barcodes stay recorded against their items and are never given to another item. " +
          "This can not be undone."
        : $"The {ItemsWithBarcode} item(s) that have a barcode keep it. Only items created from now on get barcodes by " +
          "the new rule, so the company will have barcodes of both rules. Items without a barcode stay without one.";

    /// <summary>
    /// The button label follows the radio choice, so the final click states what it will do.
    /// </summary>
    public string ConfirmButtonText => RegenerateExisting ? "Yes, overwrite all barcodes" : "Yes, keep existing barcodes";
}
