/*
 * Holds the core of the administration view model: the user list, the fields bound to the user
 * editor, the support-session settings, and the commands that open the editor for a new or an
 * existing user. Opening the editor fills the fields, sets IsUserEditorOpen and registers a back
 * action that cancels the edit; cancelling clears the flag and unregisters that action. Editing an
 * existing user loads its role and company lines from the API in parallel and combines them with
 * the list row into a cached edit result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.App.Dialogs;
using BranoRel.Domain.Catalog;
using BranoRel.Domain.Users;

namespace ElraTro.Desktop.App.ViewModels;

public partial class AdministrationViewModel : ViewModelBase
{
    private readonly ElraTroApiClient _api;
    private readonly SupportAccessService? _support;
    /// <summary>
    /// Caches the card and the assigned roles and companies of the user last opened for editing.
    /// </summary>
    private UserEditResult? _userEdit;

    public AdministrationViewModel(
        ElraTroApiClient api,
        BranoRel.Application.Users.IDuplicateUsersService duplicates,
        SupportAccessService? support = null)
    {
        _api = api;
        _duplicates = duplicates;
        _support = support;
        // The support duration starts at 4, one of the values in SupportHourChoices.
        SupportHours = 4;
        // Starts loading the support state without awaiting it, so the constructor returns while
        // that load may still be running.
        LoadSupportStateAsync().ConfigureAwait(false);
    }

    public ObservableCollection<UserRow> Users { get; } = [];

    [ObservableProperty]
    public partial UserRow? SelectedUser { get; set; }

    [ObservableProperty]
    public partial bool IsUserEditorOpen { get; set; }

    [ObservableProperty]
    public partial bool IsNewUser { get; set; }

    [ObservableProperty]
    public partial string UserFullName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsPartyUser { get; set; }

    [ObservableProperty]
    public partial string UserLogin { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? UserMobile { get; set; }

    [ObservableProperty]
    public partial string? UserManagerNote { get; set; }

    [ObservableProperty]
    public partial bool UserIsActive { get; set; } = true;

    [ObservableProperty]
    public partial string UserPassword { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string UserSecurityQuestion { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string UserSecurityAnswer { get; set; } = string.Empty;

    public ObservableCollection<RoleChoice> UserRoles { get; } = [];

    public ObservableCollection<CompanyChoice> UserCompanies { get; } = [];

    [ObservableProperty]
    public partial string ResetPasswordValue { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SupportStatusText { get; set; } = "Destek oturumu kapalı.";

    [ObservableProperty]
    public partial bool IsSupportOpen { get; set; }

    [ObservableProperty]
    public partial bool IsSupportBusy { get; set; }

    public IReadOnlyList<int> SupportHourChoices { get; } = [1, 4, 8, 24];

    [ObservableProperty]
    public partial int SupportHours { get; set; }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private void NewUser()
    {
        // Every editor field and both choice lists are reset, so values from a user edited earlier
        // do not show in the new form.
        SelectedUser = null;
        IsNewUser = true;
        UserFullName = "";
        IsPartyUser = false;
        UserLogin = "";
        UserMobile = null;
        UserManagerNote = null;
        UserIsActive = true;
        UserPassword = "";
        UserSecurityQuestion = "";
        UserSecurityAnswer = "";
        ResetPasswordValue = "";
        UserRoles.Clear();
        UserCompanies.Clear();
        IsUserEditorOpen = true;
        // The back action closes the editor the same way the cancel command does.
        RegisterBackAction(() =>
        {
            CancelUserEdit();
            return Task.CompletedTask;
        });
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task EditUserAsync(UserRow? u)
    {
        if (u is null)
        {
            return;
        }

        SelectedUser = u;
        IsNewUser = false;
        IsUserBusy = true;

        try
        {
            // Backend child tablonun düz array'ini döndürür, wrapper
            // ({items, total}) değil.
            var token = $"EditUser/{u.Id}";
            // Both requests share one correlation id built from the row's id, so a user with id 42
            // gives "EditUser/42".
            var roleLinesTask   = _api.GetJsonAsync<List<UserRoleLineDto>>("/ApiMobile/Users/EditUserRolesLineList",   correlationId: token);
            var companyLinesTask = _api.GetJsonAsync<List<UserCompanyLineDto>>("/ApiMobile/Users/EditUserCompaniesLineList", correlationId: token);
            // The two list requests run at the same time; awaiting each task again after WhenAll
            // only reads its result.
            await Task.WhenAll(roleLinesTask, companyLinesTask);

            var roleLines = (await roleLinesTask).Select(x => x.Role!).ToArray();
            var companyLines = (await companyLinesTask).Select(x => x.Company!).ToArray();

            // The card is built from the list row, not fetched, so the security question and
            // answer and the party fields start as null or false.
            _userEdit = new UserEditResult(
                new UserEditDto(u.Id, u.FullName, u.Login, u.Mobile, u.Note,
                    u.IsInactive, null, null,
                    false, null, null),
                roleLines, companyLines);

            UserFullName = _userEdit.Card.Name ?? "";
            UserLogin = _userEdit.Card.Login ?? "";
            UserMobile = _userEdit.Card.Mobile;
            UserManagerNote = _userEdit.Card.ManagerSideNote;
            // Active is the inverse of blocked-or-inactive, and a null is read as active.
            UserIsActive = !(_userEdit.Card.IsBlockedOrInActive ?? false);
            UserSecurityQuestion = _userEdit.Card.SecurityQuestion ?? "";
            UserSecurityAnswer = _userEdit.Card.SecurityAnswer ?? "";
            UserPassword = "";
            ResetPasswordValue = "";

            UserRoles.Clear();
            foreach (var r in _userEdit.AssignedRoles)
            {
                // Each loaded role and company is added already checked, because these lists hold
                // only the assigned ones.
                UserRoles.Add(new RoleChoice(r.Id, r.Name ?? "", isChecked: true));
            }

            UserCompanies.Clear();
            foreach (var c in _userEdit.AssignedCompanies)
            {
                UserCompanies.Add(new CompanyChoice(c.Id, c.Name ?? "", isChecked: true));
            }

            IsUserEditorOpen = true;
            RegisterBackAction(() =>
            {
                CancelUserEdit();
                return Task.CompletedTask;
            });
            StatusMessage = $"{u.FullName} düzenleniyor.";
        }
        catch (Exception ex)
        {
            // On failure the editor is not opened, no back action is registered, and the finally
            // block still clears IsUserBusy.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsUserBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private void CancelUserEdit()
    {
        IsUserEditorOpen = false;
        UnregisterBackAction();
    }
}
