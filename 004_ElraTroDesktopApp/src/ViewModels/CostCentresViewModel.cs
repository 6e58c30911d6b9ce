/*
 * Manages the cost-centre screen for the active company: it lists cost categories and cost
 * centres, creates categories, and creates, edits and deletes centres through the client's
 * CostCentres API. LoadDataAsync fills both collections. After that, each command updates the
 * local collections in place with the object the server returns instead of reloading.
 * EditSelectedCentre sets the shared form state (IsEditMode, EditingCentreId, NewCentreName,
 * CentreFormTitle) and CancelEdit resets it. SaveCentreAsync reads that state to decide between
 * update and create. Each command that changes data first checks
 * Infrastructure.BranchMasters.FromHq and, when it is set, only shows its message. IsLoading stays
 * true for the span of each server call.
 */
using System.Collections.ObjectModel;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.CostCentres.Commands;
using BranoRel.Application.Features.CostCentres.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class CostCentresViewModel : ViewModelBase, IKeyboardScreen
{
   private readonly IElraTroClient _client;
   private readonly ISettingsStore _settings;
   private readonly MainWindowViewModel _mainViewModel;

   [ObservableProperty] private ObservableCollection<CostCategoryDto> _categories = new();
   [ObservableProperty] private ObservableCollection<CostCentreDto> _centres = new();
   [ObservableProperty] private CostCategoryDto? _selectedCategory;
   [ObservableProperty] private CostCentreDto? _selectedCentre;
   [ObservableProperty] private bool _isLoading;
   [ObservableProperty] private string? _statusMessage;
   [ObservableProperty] private bool _isCreateMode;
   [ObservableProperty] private bool _isEditMode;
   [ObservableProperty] private Guid? _editingCentreId;
   [ObservableProperty] private string _centreFormTitle = "Add Cost Centre";
   [ObservableProperty] private string _newCentreName = string.Empty;
   [ObservableProperty] private string _newCategoryName = string.Empty;

   public CostCentresViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
   {
      _client = client;
      _settings = settings;
      _mainViewModel = mainViewModel;
   }

   private Guid GetCompanyId()
   {
      // A missing setting becomes Guid.Empty, which every command treats as "no active company"
      // and returns quietly without a status message.
      var id = _settings.Get<Guid?>("ActiveCompanyId", null);
      return id ?? Guid.Empty;
   }

   public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
   {
      // Escape is consumed only with no modifiers and only while editing, regardless of
      // inTextInput; returning false lets other handlers see every other key.
      if (key == Key.Escape && modifiers == KeyModifiers.None && IsEditMode)
      {
         CancelEdit();
         return true;
      }
      return false;
   }

   [RelayCommand]
   public async Task LoadDataAsync()
   {
      var companyId = GetCompanyId();
      if (companyId == Guid.Empty) return;

      IsLoading = true;
      StatusMessage = "Loading cost centres & categories...";
      try
      {
         var cats = await _client.CostCentres.GetCategoriesAsync(companyId);
         // A new collection instance is assigned rather than cleared, so bound views are told
         // through the property change.
         Categories = new ObservableCollection<CostCategoryDto>(cats);
         // The first category becomes the default target for new centres; with no categories this
         // is null and SaveCentreAsync will not save.
         SelectedCategory = Categories.FirstOrDefault();

         // Centres are fetched only after categories succeed; if the category call throws, the
         // previous Centres list stays as it was.
         var centresResult = await _client.CostCentres.GetCentresAsync(companyId);
         Centres = new ObservableCollection<CostCentreDto>(centresResult);
         StatusMessage = $"Loaded {Categories.Count} categories, {Centres.Count} centres.";
      }
      catch (Exception ex)
      {
         StatusMessage = $"Error: {ex.Message}";
      }
      finally
      {
         IsLoading = false;
      }
   }

   [RelayCommand]
   public async Task CreateCategoryAsync()
   {
      if (Infrastructure.BranchMasters.FromHq) { StatusMessage = Infrastructure.BranchMasters.Message; return; }

      var companyId = GetCompanyId();
      if (companyId == Guid.Empty || string.IsNullOrWhiteSpace(NewCategoryName)) return;

      IsLoading = true;
      try
      {
         var cmd = new CreateCostCategoryCommand(companyId, NewCategoryName.Trim(), true, false);
         var created = await _client.CostCentres.CreateCategoryAsync(companyId, cmd);
         // The server's returned category is added and selected, so a new centre saved next goes
         // into it.
         Categories.Add(created);
         SelectedCategory = created;
         NewCategoryName = string.Empty;
         StatusMessage = $"Created category '{created.Name}'.";
      }
      catch (Exception ex)
      {
         StatusMessage = $"Create failed: {ex.Message}";
      }
      finally
      {
         IsLoading = false;
      }
   }

   [RelayCommand]
   public void EditSelectedCentre()
   {
      if (SelectedCentre == null) return;
      EditingCentreId = SelectedCentre.Id;
      NewCentreName = SelectedCentre.Name;
      // If the centre's category is not in the loaded list, SelectedCategory becomes null and
      // saving is blocked until a category is chosen.
      SelectedCategory = Categories.FirstOrDefault(c => c.Id == SelectedCentre.CostCategoryId);
      IsEditMode = true;
      CentreFormTitle = $"Edit {SelectedCentre.Name}";
   }

   [RelayCommand]
   public void CancelEdit()
   {
      IsEditMode = false;
      EditingCentreId = null;
      NewCentreName = string.Empty;
      CentreFormTitle = "Add Cost Centre";
   }

   [RelayCommand]
   public async Task SaveCentreAsync()
   {
      if (Infrastructure.BranchMasters.FromHq) { StatusMessage = Infrastructure.BranchMasters.Message; return; }

      var companyId = GetCompanyId();
      if (companyId == Guid.Empty || SelectedCategory == null || string.IsNullOrWhiteSpace(NewCentreName)) return;

      IsLoading = true;
      try
      {
         // Both flags must hold to update; otherwise the form creates a new centre even when an id
         // is set.
         if (IsEditMode && EditingCentreId.HasValue)
         {
            var updateCmd = new UpdateCostCentreCommand(
                    companyId,
                    EditingCentreId.Value,
                  NewCentreName.Trim(),
                    SelectedCategory.Id,
                    null);

            var updated = await _client.CostCentres.UpdateCentreAsync(companyId, EditingCentreId.Value, updateCmd);
            // If no local centre has the returned id, IndexOf gets null and yields -1, so the list
            // is left unchanged while the updated centre is still selected.
            var idx = Centres.IndexOf(Centres.FirstOrDefault(c => c.Id == updated.Id));
            if (idx >= 0) Centres[idx] = updated;
            SelectedCentre = updated;
            // This runs after selecting the updated centre, so the form returns to add mode but
            // the selection stays on that centre.
            CancelEdit();
            StatusMessage = $"Updated cost centre '{updated.Name}'.";
         }
         else
         {
            var createCmd = new CreateCostCentreCommand(companyId, NewCentreName.Trim(), SelectedCategory.Id, null);
            var created = await _client.CostCentres.CreateCentreAsync(companyId, createCmd);
            Centres.Add(created);
            SelectedCentre = created;
            // Only the name is cleared, so the category stays selected for adding further centres
            // to it.
            NewCentreName = string.Empty;
            StatusMessage = $"Created cost centre '{created.Name}'.";
         }
      }
      catch (Exception ex)
      {
         StatusMessage = $"Save failed: {ex.Message}";
      }
      finally
      {
         IsLoading = false;
      }
   }

   [RelayCommand]
   public async Task DeleteCentreAsync()
   {
      if (Infrastructure.BranchMasters.FromHq) { StatusMessage = Infrastructure.BranchMasters.Message; return; }

      if (SelectedCentre == null) return;
      var companyId = GetCompanyId();
      if (companyId == Guid.Empty) return;

      IsLoading = true;
      try
      {
         await _client.CostCentres.DeleteCentreAsync(companyId, SelectedCentre.Id);
         // Removal is by reference, which relies on SelectedCentre being the same instance held in
         // Centres.
         Centres.Remove(SelectedCentre);
         SelectedCentre = null;
         // Any edit in progress is cancelled, even one for a different centre, because
         // EditingCentreId may point at nothing now.
         CancelEdit();
         StatusMessage = "Cost centre deleted.";
      }
      catch (Exception ex)
      {
         StatusMessage = $"Delete failed: {ex.Message}";
      }
      finally
      {
         IsLoading = false;
      }
   }

   [RelayCommand]
   public void Back()
   {
      // Navigation is delegated to the main window view model passed into the constructor.
      _mainViewModel.NavigateToAccountMaster();
   }
}
