/*
 * Backs the administration screen, where roles, users, the signed-in user's own name and password,
 * duplicate logins and support access are managed. LoadDataAsync must run first: it fills the
 * company catalogue, then Roles and Users, and the user form is later built from those lists.
 * Changing a selection drives the editors through the partial On...Changed hooks: a new
 * SelectedRole opens that role in RightsEditor, and a new SelectedUser fills the user form. Code
 * that sets SelectedRole itself raises _reopenSuppressed around the assignment so the hook does
 * not open the editor again. Every outcome is reported through Say on one shared status line, and
 * each new message replaces the last.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Roles.Commands;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Application.Features.SupportAccess;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Application.Features.Users.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Manage roles (role rights) and users, on the Branch or on the Cloud.</summary>
public partial class AdministrationViewModel : ViewModelBase
{
    /// <summary>
    /// Typed calls go through its Companies, Administration and Auth members; duplicate logins and
    /// support access use its raw HttpClient.
    /// </summary>
    private readonly IElraTroClient _client;
    /// <summary>
    /// Used only to navigate away and to update the user name shown in the main window.
    /// </summary>
    private readonly MainWindowViewModel _mainViewModel;
    /// <summary>
    /// Read for the flags CurrentUserCanManageRoles and CurrentUserIsOwner, the open company and
    /// the current user's name; written once, when the user saves their own name.
    /// </summary>
    private readonly ISettingsStore _settings;

    /// <summary>
    /// The hooks read this index: 1 is Users, 2 loads the support-access status, 3 fills MyName,
    /// and leaving 2 clears the shown one-time password.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private RoleRow? _selectedRole;
    [ObservableProperty] private UserRow? _selectedUser;
    /// <summary>
    /// While true, OnSelectedRoleChanged ignores the new selection. It is set only around
    /// code-driven changes and is always reset straight after, or in a finally block.
    /// </summary>
    private bool _reopenSuppressed;
    [ObservableProperty] private bool _isRoleEditorOpen;
    [ObservableProperty] private bool _isNewRole;
    /// <summary>
    /// The role whose rights are open in RightsEditor. ShowRoleAsync puts the selection back on it
    /// when the user refuses to discard edits. It is null while a new role is open and after a
    /// delete.
    /// </summary>
    private RoleRow? _shownRole;
    /// <summary>
    /// Set by the first Delete press and checked by the second. Any change of SelectedRole clears
    /// it, so the second press must come on the same role.
    /// </summary>
    [ObservableProperty] private bool _isDeleteRoleArmed;
    [ObservableProperty] private bool _isUserEditorOpen;
    [ObservableProperty] private bool _isNewUser;
    [ObservableProperty] private bool _isPartyUser;
    [ObservableProperty] private string? _userSecurityQuestion;
    [ObservableProperty] private string? _userManagerNote;
    /// <summary>
    /// Id of the user open in the form, or null for a new one. SaveUserAsync sends it to the update
    /// call.
    /// </summary>
    private Guid? _editingUserId;
    [ObservableProperty] private bool _isDuplicatesOpen;
    [ObservableProperty] private bool _isDuplicatesBusy;
    [ObservableProperty] private string? _duplicatesMessage;
    [ObservableProperty] private bool _isDuplicatesError;
    /// <summary>
    /// True when at least one loaded group reports CanAutoMerge. It gates MergeDuplicatesAsync.
    /// </summary>
    [ObservableProperty] private bool _canMergeDuplicates;
    [ObservableProperty] private bool _isSupportOpen;
    [ObservableProperty] private string? _supportOneTimePassword;
    [ObservableProperty] private string? _supportSignInName;
    [ObservableProperty] private string? _supportMessage;
    [ObservableProperty] private bool _isSupportBusy;

    public AdministrationViewModel(IElraTroClient client, MainWindowViewModel mainViewModel, ISettingsStore settings)
    {
        _client = client;
        _mainViewModel = mainViewModel;
        _settings = settings;

        // The editor gets a delegate, so CanManageRoles is worked out each time it is called. A
        // missing CurrentUserCanManageRoles setting reads as null, which still allows editing;
        // only a stored false refuses it.
        RightsEditor = new RoleRightsEditor(client, () => CanManageRoles);
        // Reloading the list after a save assigns SelectedRole. With _reopenSuppressed raised,
        // that assignment does not go through ShowRoleAsync, so the editor keeps the role it just
        // saved and _shownRole is moved to the reloaded row. If the reload throws, the save has
        // already happened, so the message says so.
        RightsEditor.Saved += async (id, name) =>
        {
            try
            {
                _reopenSuppressed = true;
                IsNewRole = false;
                await ReloadRolesAsync(id);
                _shownRole = SelectedRole;
                Say($"Role \"{name}\" saved. Users with this role get the change at their next sign-in.");
            }
            catch (Exception ex)
            {
                Say($"Saved, but the list could not be refreshed: {ErpApi.Friendly(ex)}", error: true);
            }
            finally
            {
                _reopenSuppressed = false;
            }
        };
        // The editor's Delete button runs the same command, so the two-press arming and the
        // system-role and HQ checks still apply.
        RightsEditor.DeleteRequested += () =>
        {
            if (DeleteRoleCommand.CanExecute(null)) DeleteRoleCommand.Execute(null);
        };
        // Cancelling selects the first role, and the hook opens it in the editor. With no roles
        // there is nothing to show, so the editor closes.
        RightsEditor.Cancelled += () =>
        {
            IsNewRole = false;
            var first = Roles.FirstOrDefault();
            if (first is not null) SelectedRole = first;
            else IsRoleEditorOpen = false;
        };
    }

    /// <summary>The role rights screen (a full page in Administration, with its own title and buttons).</summary>
    public RoleRightsEditor RightsEditor { get; }

    /// <summary>
    /// Each call replaces the message, and IsError marks it as a failure. Omitting error leaves the
    /// message marked as normal.
    /// </summary>
    private void Say(string text, bool error = false)
    {
        StatusMessage = text;
        IsError = error;
    }

    // --- Who manages what --- Users, passwords and roles are managed at HQ; at a Branch this
    // screen only shows them.

    /// <summary>Users/passwords are managed at HQ - at a Branch the Users tab only shows them.</summary>
    public bool UsersFromHq => Infrastructure.BranchMasters.UsersFromHq;

    /// <summary>The user list/editor works only at HQ - at a Branch it is a view.</summary>
    public bool CanManageUsers => !UsersFromHq;

    /// <summary>
    /// The role rights editor works only at HQ, and only for a user who has not been refused the
    /// right to manage roles.
    /// </summary>
    public bool CanManageRoles => !UsersFromHq
        && _settings.Get<bool?>("CurrentUserCanManageRoles") != false;

    /// <summary>
    /// The text RefuseUsersFromHq shows when a Branch login tries to change users or roles.
    /// </summary>
    public string UsersFromHqMessage => Infrastructure.BranchMasters.UsersMessage;

    /// <summary>Shown on the Roles page when the list is open but editing is not allowed.</summary>
    public bool ShowRolesReadOnlyNote => !UsersFromHq && !CanManageRoles;

    /// <summary>The read-only message under the role list - it says who can use this screen.</summary>
    public string RolesReadOnlyNote =>
        "View only: your role cannot add or change roles. Sign in as the Owner or an Administrator (or a user"
        + " whose role has 'User rights / security roles') to add a role, copy one or change its rights.";

    /// <summary>
    /// A guard for the start of each changing command: at a Branch it reports the HQ message and
    /// returns true, and the caller stops. At HQ it does nothing and returns false.
    /// </summary>
    private bool RefuseUsersFromHq()
    {
        if (!UsersFromHq) return false;
        Say(UsersFromHqMessage, error: true);
        return true;
    }

    /// <summary>
    /// Companies load first and roles before users; the user form and the pending new-user form
    /// both need those lists. A 403 from any step ends the load with a plain, non-error note. The
    /// pending role is handled only after a full success, because NewUserWithRole looks the role up
    /// among the choices built from Roles.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        IsLoading = true;
        Say("Loading roles and users...");
        try
        {
            await LoadCatalogsAsync();
            await ReloadRolesAsync();
            await ReloadUsersAsync();
            Say($"{Roles.Count} roles, {Users.Count} users.");
            if (PendingNewUserRole is { } roleName)
            {
                PendingNewUserRole = null;
                NewUserWithRole(roleName); // came from a new role - add that role's first user
            }
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            Say("Roles and users are managed by the owner or an administrator. Your own name and password"
                + " are under My Profile.");
        }
        catch (Exception ex)
        {
            Say($"Could not load: {ErpApi.Friendly(ex)}", error: true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A failed company load is swallowed: the list becomes empty and _companiesFailed is set, so
    /// SaveUserAsync later refuses to update an existing user with an empty company list.
    /// </summary>
    private async Task LoadCatalogsAsync()
    {
        try { _companies = await _client.Companies.GetAllAsync(); _companiesFailed = false; }
        catch { _companies = Array.Empty<CompanyDto>(); _companiesFailed = true; }
    }

    // ------------------------------------------------------------------ Roles

    public ObservableCollection<RoleRow> Roles { get; } = new();

    public ObservableCollection<UserRow> Users { get; } = new();

    /// <summary>
    /// The companies a login can be given. LoadCatalogsAsync fills it and OpenUser reads it.
    /// </summary>
    private IReadOnlyCollection<CompanyDto> _companies = Array.Empty<CompanyDto>();

    /// <summary>
    /// True after the last company load failed; a successful load resets it.
    /// </summary>
    private bool _companiesFailed;

    /// <summary>
    /// The selection is kept by id: an explicit select wins, otherwise the current role's id. For
    /// example, with Sales selected and select null, Sales stays selected if it still exists,
    /// otherwise the first row is chosen. System roles sort first, then by name. The final
    /// assignment fires OnSelectedRoleChanged, which opens that role unless _reopenSuppressed is
    /// set.
    /// </summary>
    private async Task ReloadRolesAsync(Guid? select = null)
    {
        var keep = select ?? SelectedRole?.Role.Id;
        var data = await _client.Administration.GetRolesAsync();
        Roles.Clear();
        foreach (var r in data.OrderByDescending(r => r.IsSystemDefined).ThenBy(r => r.Name))
        {
            Roles.Add(new RoleRow(r));
        }

        SelectedRole = Roles.FirstOrDefault(r => r.Role.Id == keep) ?? Roles.FirstOrDefault();
    }

    /// <summary>
    /// The ordering key is PartyLedgerId.HasValue, and false sorts before true, so users without a
    /// party ledger come first.
    /// </summary>
    private async Task ReloadUsersAsync(Guid? select = null)
    {
        var keep = select ?? SelectedUser?.User.Id;
        var data = await _client.Administration.GetUsersAsync();
        Users.Clear();
        // Office users first, then customer / dealer logins (grouped apart), each A-Z.
        foreach (var u in data.OrderBy(u => u.PartyLedgerId.HasValue).ThenBy(u => u.FullName))
        {
            Users.Add(new UserRow(u));
        }

        // Assigning SelectedUser fills the user form through OnSelectedUserChanged; an empty list
        // leaves the selection null and the form as it was.
        SelectedUser = Users.FirstOrDefault(u => u.User.Id == keep) ?? Users.FirstOrDefault();
    }

    /// <summary>
    /// The editor is asked first whether unsaved edits may be dropped. On a refusal the selection
    /// goes back to _shownRole under suppression, so the hook does not start this method again for
    /// the old role.
    /// </summary>
    private async Task ShowRoleAsync(RoleRow row)
    {
        if (!await RightsEditor.ConfirmDiscardAsync())
        {
            _reopenSuppressed = true;
            SelectedRole = _shownRole; // back to the role whose rights are still open
            _reopenSuppressed = false;
            return;
        }

        _shownRole = row;
        IsNewRole = false;
        IsRoleEditorOpen = true;
        await RightsEditor.OpenAsync(row.Role.Id);
    }

    /// <summary>
    /// The selection is cleared under suppression; the hook also returns on null, and the role list
    /// no longer highlights the role the new one replaces.
    /// </summary>
    private void StartNew()
    {
        _reopenSuppressed = true;
        SelectedRole = null;
        _reopenSuppressed = false;
        _shownRole = null;
        IsNewRole = true;
        IsRoleEditorOpen = true;
    }

    /// <summary>
    /// Order matters: the HQ check, then the discard question, and only then are the old role's
    /// state and selection cleared before the editor starts a blank role.
    /// </summary>
    [RelayCommand]
    public async Task NewRole()
    {
        if (RefuseUsersFromHq()) return; // roles live at HQ - a Branch login stops here
        if (!await RightsEditor.ConfirmDiscardAsync()) return;
        StartNew();
        await RightsEditor.NewAsync("blank", null);
    }

    /// <summary>
    /// The copy name is computed from the current list before StartNew clears the selection, and
    /// the "role:" prefix with the source id tells the editor which role to seed the rights from.
    /// </summary>
    [RelayCommand]
    public async Task CopyRole()
    {
        if (RefuseUsersFromHq()) return;
        var source = SelectedRole?.Role;
        if (source is null)
        {
            Say("Select the role to copy first.", error: true);
            return;
        }
        if (!await RightsEditor.ConfirmDiscardAsync()) return;

        // A COPY, not a blank role: the new role opens with every right the source role has ticked.
        var copyName = CopyName(source.Name, Roles.Select(r => r.Role.Name));
        StartNew();
        await RightsEditor.NewAsync("role:" + source.Id, copyName);
        Say($"New role from \"{source.Name}\": everything it can do is ticked - change what this role"
            + " should do differently, then Save.");
    }

    /// <summary>"Sales (copy)", "Sales (copy 2)" ... — the first name nobody has used.</summary>
    public static string CopyName(string source, IEnumerable<string> taken)
    {
        // Names are compared trimmed and without regard to case, so an existing "SALES (COPY)"
        // also blocks "Sales (copy)".
        var names = taken.Select(t => t.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tries numbers 1 to 99. For example, with "Sales (copy)" already taken, n=1 fails and n=2
        // returns "Sales (copy 2)".
        for (var n = 1; n < 100; n++)
        {
            var candidate = source + " (copy" + (n == 1 ? "" : " " + n) + ")";
            if (!names.Contains(candidate))
            {
                // Names are cut to 100 characters; the uniqueness check above compared the uncut
                // candidate.
                return candidate.Length > 100 ? candidate[..100] : candidate;
            }
        }

        // Reached only when all 99 forms are taken; it returns the first form without the length
        // cut.
        return source + " (copy)";
    }

    /// <summary>
    /// Nothing happens without a selection or while a new, unsaved role is open, since no server
    /// role exists yet.
    /// </summary>
    [RelayCommand]
    public async Task DeleteRoleAsync()
    {
        var row = SelectedRole;
        if (row is null || IsNewRole) return;
        if (RefuseUsersFromHq()) return; // roles are HQ's - a Branch login never deletes one

        if (row.Role.IsSystemDefined)
        {
            Say("System roles cannot be deleted.", error: true);
            return;
        }

        // Two presses, like deleting a voucher.
        if (!IsDeleteRoleArmed)
        {
            // The message is given twice: on the screen's status line and on the editor page,
            // which fills the screen.
            IsDeleteRoleArmed = true;
            Say("Press Delete role again to delete \"" + row.Name + "\" (users keep their other roles).", error: true);
            RightsEditor.Say("Press Delete role again to delete \"" + row.Name + "\".", bad: true);
            return;
        }

        // The arm is cleared before the call, so after a failure the user must press twice again.
        IsDeleteRoleArmed = false;
        IsLoading = true;
        try
        {
            await _client.Administration.DeleteRoleAsync(row.Role.Id);
            // The reload below selects a role, and that selection runs ShowRoleAsync, which asks
            // the editor to confirm discarding; the deleted role's pending changes are cleared
            // first.
            RightsEditor.ForgetChanges();
            _shownRole = null;
            // With the selection null, ReloadRolesAsync has no id to keep and falls back to the
            // first row.
            SelectedRole = null;
            await ReloadRolesAsync();
            Say($"Role \"{row.Name}\" deleted.");
        }
        catch (Exception ex)
        {
            Say($"Role not deleted: {ErpApi.Friendly(ex)}", error: true);
            RightsEditor.Say($"Role not deleted: {ErpApi.Friendly(ex)}", bad: true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ------------------------------------------------------------------ Users

    [ObservableProperty] private string _userFullName = string.Empty;
    [ObservableProperty] private string _userLogin = string.Empty;
    [ObservableProperty] private string _userMobile = string.Empty;
    [ObservableProperty] private string _userPassword = string.Empty;
    [ObservableProperty] private string _userSecurityAnswer = string.Empty;
    [ObservableProperty] private bool _userIsActive = true;

    /// <summary>
    /// Rebuilt by OpenUser from Roles each time a user is opened; one tickable entry per role.
    /// </summary>
    public ObservableCollection<RoleChoice> UserRoles { get; } = new();

    /// <summary>
    /// Rebuilt by OpenUser from the non-group companies; one tickable entry per company.
    /// </summary>
    public ObservableCollection<CompanyChoice> UserCompanies { get; } = new();

    [ObservableProperty] private string _resetPasswordValue = string.Empty;

    /// <summary>A role whose first user is to be added - LoadDataAsync opens that form.</summary>
    public string? PendingNewUserRole { get; set; }

    /// <summary>Opens a new-user form with the given role already ticked.</summary>
    public void NewUserWithRole(string roleName)
    {
        SelectedTab = 1; // Users
        NewUser();
        if (!IsUserEditorOpen) return; // NewUser refused (not at HQ)

        // The role is matched by name, without regard to case; RoleChoice.Name comes from the role
        // row.
        var role = UserRoles.FirstOrDefault(r => string.Equals(r.Name, roleName, StringComparison.OrdinalIgnoreCase));
        if (role is not null) role.IsChecked = true; // OpenUser re-checks everything: set this once opened
        else Say($"There is no \"{roleName}\" role yet - create it under User Profiles, or pick another role.",
                 error: true);
    }

    /// <summary>
    /// Clearing SelectedUser does not open the form, because the hook ignores null, so
    /// OpenUser(null) is called directly to get an empty form.
    /// </summary>
    [RelayCommand]
    public void NewUser()
    {
        if (RefuseUsersFromHq()) return; // users/passwords are HQ's - the Branch stays a view
        IsNewUser = true;
        SelectedUser = null;
        OpenUser(null);
    }

    /// <summary>Opens the user form for a user of the list; the user already selected is opened again with its saved values.</summary>
    [RelayCommand]
    public void EditUser(UserRow? row)
    {
        // A null row means the command ran with nothing selected in the list.
        if (row is null)
        {
            Say("Select a user first.", error: true);
            return;
        }

        // Assigning the row that is already selected raises no change, so OpenUser is called
        // directly to throw away unsaved edits. A different row opens through the hook.
        if (ReferenceEquals(SelectedUser, row)) OpenUser(row.User);
        else SelectedUser = row;
    }

    /// <summary>
    /// Every field is reset from the given user or to new-user defaults. Password, security answer
    /// and reset password always start empty and are never filled from the user.
    /// </summary>
    private void OpenUser(UserDto? user)
    {
        _editingUserId = user?.Id;
        IsNewUser = user is null;
        IsPartyUser = user?.PartyLedgerId.HasValue == true;
        UserFullName = user?.FullName ?? string.Empty;
        UserLogin = user?.Email ?? string.Empty;
        UserMobile = user?.PhoneNumber ?? string.Empty;
        UserPassword = string.Empty;
        UserSecurityQuestion = user?.SecurityQuestion;
        UserSecurityAnswer = string.Empty;
        UserIsActive = user?.IsActive ?? true;
        ResetPasswordValue = string.Empty;

        // The ids of the user's current roles; for a new user the set is empty, so no role starts
        // ticked.
        var userRoleIds = new HashSet<Guid>(user?.Roles.Select(r => r.RoleId) ?? Enumerable.Empty<Guid>());
        UserRoles.Clear();
        foreach (var role in Roles)
        {
            // Each choice notifies DescribeUserRoles of any property change, so ticking a role
            // updates the manager note. The choices from the last call are dropped by Clear above.
            var choice = new RoleChoice(role.Role.Id, role.Role.Name) { IsChecked = userRoleIds.Contains(role.Role.Id) };
            // The manager note follows the ticks.
            choice.PropertyChanged += (_, _) => DescribeUserRoles();
            UserRoles.Add(choice);
        }

        DescribeUserRoles();

        // The companies the existing user can already open; for a new user the set is empty.
        var userCompanyIds = new HashSet<Guid>(user?.CompanyAccess.Select(c => c.CompanyId) ?? Enumerable.Empty<Guid>());

        // A new login starts with the company that is currently open.
        var remembered = _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

        UserCompanies.Clear();
        // Only companies in the loaded list get a row, so a company in the user's access that is a
        // group, or missing from the list, is not among the ids SaveUserAsync sends.
        foreach (var c in _companies.Where(c => !c.IsGroup).OrderBy(c => c.Name)) // a group is never a login's company
        {
            UserCompanies.Add(new CompanyChoice(c.Id, c.Name) { IsChecked = user is null ? c.Id == remembered : userCompanyIds.Contains(c.Id) });
        }

        // The form opens only after both choice lists are filled.
        IsUserEditorOpen = true;
    }

    /// <summary>
    /// Only a manager approves changes to saved invoices, and approval codes go to the mobile - so when
    /// a manager role is ticked the user form says so.
    /// </summary>
    private void DescribeUserRoles()
    {
        // A ticked choice counts when its role row in Roles has IsManager set; choices whose id is
        // no longer in Roles are skipped.
        var picked = UserRoles.Where(c => c.IsChecked
            && Roles.FirstOrDefault(r => r.Role.Id == c.Id)?.IsManager == true).ToList();

        // No manager role ticked means no note. Otherwise the wording depends on whether a mobile
        // is typed, and OnUserMobileChanged re-runs this method as the number is typed.
        UserManagerNote = picked.Count == 0
            ? null
            : string.IsNullOrWhiteSpace(UserMobile)
                ? "Manager: approves changes to saved invoices. Add the mobile number so approval codes can reach this user."
                : "Manager: approves changes to saved invoices - approval codes go to this mobile.";
    }

    /// <summary>Security questions offered on the "New user" page.</summary>
    public static readonly string[] SecurityQuestions =
    [
        "What is the name of your first school?",
        "What is your pet's name?",
        "What city were you born in?",
        "What is your mother's maiden name?",
        "What was your first vehicle model?",
        "What is your favourite food or restaurant?",
    ];

    /// <summary>
    /// Edits are dropped by reopening the selected user's saved values; with nothing selected the
    /// form closes.
    /// </summary>
    [RelayCommand]
    public void CancelUserEdit()
    {
        IsNewUser = false;
        if (SelectedUser is not null) OpenUser(SelectedUser.User);
        else IsUserEditorOpen = false;
    }

    /// <summary>
    /// Turns a blank entry into null and trims anything else, so optional fields reach the API as
    /// null rather than as spaces.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>An Indian mobile: 10 digits starting 6-9, with an optional 91/0 in front.</summary>
    public static bool IsValidMobile(string? text)
    {
        // Spaces, signs and dashes are dropped first. For example, "+91 98450 12345" becomes
        // "919845012345": 12 digits starting "91", cut to "9845012345", ten digits starting '9',
        // so the number is valid. "012345 67890" becomes "01234567890", cut to "1234567890", which
        // fails on its leading '1'.
        var digits = new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 12 && digits.StartsWith("91")) digits = digits[2..];
        else if (digits.Length == 11 && digits.StartsWith('0')) digits = digits[1..];
        return digits.Length == 10 && digits[0] is >= '6' and <= '9';
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: HQ, name, mobile, loaded roles, loaded
    /// companies. For a new user, login or mobile, password length and the question and answer pair
    /// are checked after that.
    /// </summary>
    [RelayCommand]
    public async Task SaveUserAsync()
    {
        if (RefuseUsersFromHq()) return; // users/passwords are HQ's - stop before the API's 403
        if (string.IsNullOrWhiteSpace(UserFullName) || UserFullName.Trim().Length < 2)
        {
            Say("Enter the user's name.", error: true);
            return;
        }

        if (!string.IsNullOrWhiteSpace(UserMobile) && !IsValidMobile(UserMobile))
        {
            Say("The mobile number must be 10 digits (e.g. 98450 12345).", error: true);
            return;
        }

        // With no roles list loaded the user would be saved with NO roles and lose every right -
        // refuse the save instead and let the Refresh button put the list back.
        if (Roles.Count == 0)
        {
            Say("The roles could not be loaded, so this user is not saved (it would lose its roles)."
                + " Press Refresh and try again.", error: true);
            return;
        }

        // Without the company list an existing user would be saved with NO companies - refuse the
        // save instead and let the Refresh button put the list back.
        if (_companiesFailed && !IsNewUser)
        {
            Say("The companies could not be loaded, so this user is not saved (it would lose its companies)."
                + " Press Refresh and try again.", error: true);
            return;
        }

        // Only checked choices with an id are sent. This is the user's full role list, so any role
        // left unticked is removed from the user.
        var roleIds = UserRoles.Where(r => r.IsChecked && r.Id.HasValue).Select(r => r.Id!.Value).ToList();
        // The full company list for the user, sent as it stands; the companies guard above stops
        // an existing user's list from being emptied by a failed load.
        var companyIds = UserCompanies.Where(c => c.IsChecked).Select(c => c.Id).ToList();

        IsLoading = true;
        try
        {
            UserDto saved;
            if (IsNewUser)
            {
                // Either a sign-in name or a mobile is enough for a new login.
                if (string.IsNullOrWhiteSpace(UserLogin) && string.IsNullOrWhiteSpace(UserMobile))
                {
                    Say("Enter a sign-in name (or e-mail), or a mobile number to sign in with.", error: true);
                    return;
                }

                // Length is counted after trimming, but the password is sent as typed.
                if (UserPassword.Trim().Length < 6)
                {
                    Say("The password must be at least 6 characters.", error: true);
                    return;
                }

                // The != between two bools is an exclusive or: it fails when exactly one of
                // question and answer is filled.
                if (!string.IsNullOrWhiteSpace(UserSecurityQuestion) != !string.IsNullOrWhiteSpace(UserSecurityAnswer))
                {
                    Say("Choose a security question and type its answer (or leave both empty).", error: true);
                    return;
                }

                // Security question / answer travel with the create.
                saved = await _client.Administration.CreateUserAsync(
                    new CreateUserCommand(UserFullName.Trim(), Clean(UserLogin)!, UserPassword, roleIds, companyIds,
                        Clean(UserMobile), Clean(UserSecurityQuestion), Clean(UserSecurityAnswer)));
            }
            else
            {
                // The update carries no password, login or security fields, and the mobile is sent
                // trimmed even when empty.
                saved = await _client.Administration.UpdateUserAsync(
                    _editingUserId!.Value,
                    new UpdateUserCommand(_editingUserId.Value, UserFullName.Trim(), roleIds, companyIds, UserIsActive, UserMobile.Trim()));
            }

            // Secrets are cleared only on success; after a failure they stay so the user can
            // correct and retry.
            UserPassword = UserSecurityAnswer = string.Empty;
            IsNewUser = false;
            // Reloading with the saved id selects that user, and the hook refills the form with
            // the values the server returned.
            await ReloadUsersAsync(saved.Id);
            Say($"User \"{saved.FullName}\" saved. Changed roles apply from the user's next sign-in.");
        }
        catch (Exception ex)
        {
            Say($"User not saved: {ErpApi.Friendly(ex)}", error: true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The selection check comes before the HQ guard, so with nothing selected even a Branch login
    /// sees "Select a user first".
    /// </summary>
    [RelayCommand]
    public async Task ResetPasswordAsync()
    {
        if (SelectedUser is null || IsNewUser)
        {
            Say("Select a user first.", error: true);
            return;
        }

        if (RefuseUsersFromHq()) return;

        // Same six-character, trimmed minimum as a new user's password; the value is sent
        // untrimmed.
        if (ResetPasswordValue.Trim().Length < 6)
        {
            Say("The new password must be at least 6 characters.", error: true);
            return;
        }

        IsLoading = true;
        try
        {
            await _client.Administration.ResetPasswordAsync(SelectedUser.User.Id, ResetPasswordValue);
            // Cleared only on success; a failed reset leaves the typed password so it can be
            // retried.
            ResetPasswordValue = string.Empty;
            Say($"Password reset for \"{SelectedUser.FullName}\". Give them the new password.");
        }
        catch (Exception ex)
        {
            Say($"Password not reset: {ErpApi.Friendly(ex)}", error: true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ------------------------------------------------------- my own name / password

    [ObservableProperty] private string _myName = string.Empty;
    [ObservableProperty] private string _myCurrentPassword = string.Empty;
    [ObservableProperty] private string _myNewPassword = string.Empty;
    [ObservableProperty] private string _myConfirmPassword = string.Empty;

    /// <summary>
    /// Saves the signed-in user's own name through the Auth API, which any user may call.
    /// </summary>
    [RelayCommand]
    public async Task SaveMyNameAsync()
    {
        // A trimmed name of at least two characters is required, the same rule as the user form.
        if (string.IsNullOrWhiteSpace(MyName) || MyName.Trim().Length < 2)
        {
            Say("Enter your name.", error: true);
            return;
        }

        IsLoading = true;
        try
        {
            var name = await _client.Auth.UpdateMyNameAsync(MyName.Trim());
            // The stored and displayed name is the one the server returns, not the typed text.
            _settings.Set("CurrentUserFullName", name); // greeting + recent screens
            _mainViewModel.CurrentUserName = name;
            Say("Your name is saved.");
        }
        catch (Exception ex)
        {
            Say($"Name not saved: {ErpApi.Friendly(ex)}", error: true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// These rules are stricter than the six-character rule for passwords set by an administrator:
    /// at least 8 characters, with a letter and a digit, matching the confirmation and differing
    /// from the current password.
    /// </summary>
    [RelayCommand]
    public async Task ChangeMyPasswordAsync()
    {
        if (string.IsNullOrEmpty(MyCurrentPassword))
        {
            Say("Enter your current password.", error: true);
            return;
        }

        if (MyNewPassword.Length < 8)
        {
            Say("The new password must be at least 8 characters.", error: true);
            return;
        }

        if (!MyNewPassword.Any(char.IsLetter) || !MyNewPassword.Any(char.IsDigit))
        {
            Say("The new password must contain at least one letter and one number.", error: true);
            return;
        }

        if (MyNewPassword != MyConfirmPassword)
        {
            Say("The new password and its confirmation do not match.", error: true);
            return;
        }

        if (MyNewPassword == MyCurrentPassword)
        {
            Say("The new password must be different from the current one.", error: true);
            return;
        }

        IsLoading = true;
        try
        {
            await _client.Auth.ChangePasswordAsync(MyCurrentPassword, MyNewPassword);
            Say("Password changed. Use the new password from your next sign-in.");
        }
        catch (Exception ex)
        {
            // On a 401 the server's message is shown when one can be read from the details,
            // otherwise the current password is reported as wrong; any other failure goes through
            // Friendly.
            Say("Password not changed: " + (ex is ApiException { StatusCode: HttpStatusCode.Unauthorized }
                ? ErpApi.ExtractMessage((ex as ApiException)!.Details) ?? "the current password is wrong."
                : ErpApi.Friendly(ex)), error: true);
        }
        finally
        {
            // All three password fields are cleared in finally, on success and on failure alike.
            MyNewPassword = MyConfirmPassword = MyCurrentPassword = string.Empty;
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void Back() => _mainViewModel.NavigateToDashboard();

    [RelayCommand]
    public void OpenAppUpdater() => _mainViewModel.NavigateToAppUpdate();

    // ------------------------------------------------------- duplicate logins

    public ObservableCollection<DuplicateUserGroupRow> DuplicateGroups { get; } = new();

    /// <summary>
    /// Only a stored true counts; a missing setting means not the owner.
    /// </summary>
    public bool IsOwner => _settings.Get<bool?>("CurrentUserIsOwner") == true;

    /// <summary>True when the list has been looked at and there is nothing to merge - says it.</summary>
    public bool NoDuplicates => !IsDuplicatesBusy && !IsDuplicatesError && DuplicateGroups.Count == 0;

    /// <summary>
    /// The HQ guard runs first; then earlier messages and the error flag are cleared before the
    /// list is fetched.
    /// </summary>
    [RelayCommand]
    public async Task OpenDuplicatesAsync()
    {
        if (RefuseUsersFromHq()) return;
        IsDuplicatesOpen = true;
        DuplicatesMessage = null;
        IsDuplicatesError = false;
        await LoadDuplicatesAsync();
    }

    [RelayCommand]
    public void CloseDuplicates() => IsDuplicatesOpen = false;

    /// <summary>
    /// A null reply becomes an empty list, which shows the no-duplicates state.
    /// </summary>
    private async Task LoadDuplicatesAsync()
    {
        IsDuplicatesBusy = true;
        try
        {
            var data = await ErpApi.GetAsync<List<DuplicateUserGroupDto>>(_client.HttpClient, "api/v1/users/duplicates") ?? [];
            DuplicateGroups.Clear();
            foreach (var g in data)
            {
                // A group with a null user list gets no rows. A missing phone number is left out
                // of the row text rather than shown as an empty segment.
                var rows = (g.Users ?? []).Select(u => new DuplicateUserRow(
                    $"{u.FullName} — {u.Email}{(string.IsNullOrWhiteSpace(u.PhoneNumber) ? string.Empty : " — " + u.PhoneNumber)}",
                    u.LastLoginAtUtc is { } seen ? $"Last login {seen.ToLocalTime():dd-MM-yyyy}" : "Never logged in",
                    u.IsActive, g.CanAutoMerge, u.IsKept)).ToList();
                // Kind "PartyLogin" groups logins of the same customer or dealer; any other kind
                // is titled by the shared mobile in Key.
                var title = string.Equals(g.Kind, "PartyLogin", StringComparison.OrdinalIgnoreCase)
                    ? "Same customer / dealer" : "Same mobile " + g.Key;
                DuplicateGroups.Add(new DuplicateUserGroupRow(title, g.Note, g.CanAutoMerge, rows));
            }
            // Merging is offered when any group can be merged automatically.
            CanMergeDuplicates = DuplicateGroups.Any(g => g.CanAutoMerge);
            IsDuplicatesError = false;
        }
        catch (Exception ex)
        {
            // On failure the list and the merge option are both cleared, so stale groups cannot be
            // merged.
            DuplicateGroups.Clear();
            CanMergeDuplicates = false;
            DuplicatesMessage = ErpApi.Friendly(ex);
            IsDuplicatesError = true;
        }
        finally
        {
            IsDuplicatesBusy = false;
            // NoDuplicates reads DuplicateGroups.Count, and changes to the collection do not
            // notify it, so it is raised here after every load.
            OnPropertyChanged(nameof(NoDuplicates));
        }
    }

    [RelayCommand]
    public async Task MergeDuplicatesAsync()
    {
        // Guards against a second press while a load or merge is running.
        if (!CanMergeDuplicates || IsDuplicatesBusy) return;
        IsDuplicatesBusy = true;
        // Assigned only in the try; the catch returns, so the code below always has a result.
        MergeDuplicateUsersResultDto result;
        try
        {
            result = await ErpApi.PostAsync<MergeDuplicateUsersResultDto>(_client.HttpClient, "api/v1/users/duplicates/merge", null);
        }
        catch (Exception ex)
        {
            IsDuplicatesBusy = false;
            DuplicatesMessage = ErpApi.Friendly(ex);
            IsDuplicatesError = true;
            return;
        }
        IsDuplicatesBusy = false;
        // The groups are reloaded before the summary is shown. If that reload fails, its error
        // message stays and the merge summary is not shown.
        await LoadDuplicatesAsync();
        if (IsDuplicatesError) return;
        // Singular or plural wording follows each count; for example 1 and 3 give "1 duplicate
        // login; 3 extra accounts were deactivated."
        DuplicatesMessage = $"Merged {result.GroupsMerged} duplicate {(result.GroupsMerged == 1 ? "login" : "logins")}; {result.UsersDeactivated} extra {(result.UsersDeactivated == 1 ? "account was" : "accounts were")} deactivated.";
        // Refreshes the user list so deactivated accounts show; a failure here is ignored and the
        // merge message stays.
        try { await ReloadUsersAsync(); } catch { }
    }

    // ------------------------------------------------------- support access

    public IReadOnlyList<int> SupportHourChoices { get; } = new[] { 1, 2, 4, 8, 24 };

    /// <summary>
    /// Starts at 2 hours, one of the offered choices, and is sent as Hours when access is opened.
    /// </summary>
    [ObservableProperty] private int _supportHours = 2;
    [ObservableProperty] private string _supportStatusText = "Loading...";

    /// <summary>
    /// Raised by OnSupportOneTimePasswordChanged, because it is computed from that property.
    /// </summary>
    public bool HasSupportPassword => !string.IsNullOrEmpty(SupportOneTimePassword);

    /// <summary>
    /// When the status reports access open, OpenUntilUtc is read without a null check. The last
    /// sign-in time, and its address when known, are appended to either text.
    /// </summary>
    private void ShowSupportStatus(SupportAccessStatusDto s)
    {
        IsSupportOpen = s.IsOpen;
        SupportSignInName = s.SignInName;
        SupportStatusText = !s.IsOpen
            ? "CLOSED. ElraTro support cannot sign in to your books."
            : $"OPEN until {s.OpenUntilUtc!.Value.ToLocalTime():dd-MMM-yyyy hh:mm tt}. Support can sign in as '{s.SignInName}' with the one-time password.";
        if (s.LastSignInUtc is { } last)
        {
            SupportStatusText = SupportStatusText + $"  Last support sign-in: {last.ToLocalTime():dd-MMM-yyyy hh:mm tt}"
                + (string.IsNullOrWhiteSpace(s.LastSignInIp) ? "." : " from " + s.LastSignInIp + ".");
        }
    }

    /// <summary>
    /// A failed load puts its error into the status text itself; SupportMessage is cleared first.
    /// </summary>
    [RelayCommand]
    public async Task LoadSupportAccessAsync()
    {
        SupportMessage = null;
        try
        {
            var status = await ErpApi.GetAsync<SupportAccessStatusDto>(_client.HttpClient, "api/v1/support-access");
            // The reply is taken as non-null.
            ShowSupportStatus(status!);
        }
        catch (Exception ex)
        {
            SupportStatusText = ErpApi.Friendly(ex);
        }
    }

    /// <summary>
    /// IsSupportBusy stops a second open or close while one is running.
    /// </summary>
    [RelayCommand]
    public async Task OpenSupportAccessAsync()
    {
        if (IsSupportBusy) return;
        IsSupportBusy = true;
        SupportMessage = null;
        try
        {
            var grant = await ErpApi.PostAsync<SupportAccessGrantDto>(_client.HttpClient, "api/v1/support-access",
                new { Hours = SupportHours });
            // The one-time password is kept only in this property; switching to another tab clears
            // it.
            SupportOneTimePassword = grant.OneTimePassword;
            SupportSignInName = grant.SignInName;
            SupportMessage = $"Read this password to ElraTro support only - it is shown once and works until {grant.OpenUntilUtc.ToLocalTime():hh:mm tt}. "
                + "Opening access again makes a new password and signs out the old one.";
            await LoadSupportAccessAsync();
        }
        catch (Exception ex)
        {
            SupportMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsSupportBusy = false;
        }
    }

    [RelayCommand]
    public async Task CloseSupportAccessAsync()
    {
        // Same busy guard as opening.
        if (IsSupportBusy) return;
        IsSupportBusy = true;
        try
        {
            await ErpApi.DeleteAsync(_client.HttpClient, "api/v1/support-access");
            // The old password stays on screen until the server confirms the close.
            SupportOneTimePassword = null;
            SupportMessage = "Support access closed. Support has been signed out.";
            await LoadSupportAccessAsync();
        }
        catch (Exception ex)
        {
            SupportMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsSupportBusy = false;
        }
    }

    // ------------------------------------------------------- property change hooks

    partial void OnSelectedTabChanging(int value)
    {
        // Filled from the stored name only while empty, so a name the user has already typed is
        // kept on return to the tab.
        if (value == 3 && string.IsNullOrEmpty(MyName))
        {
            MyName = _settings.Get<string>("CurrentUserFullName") ?? string.Empty;
        }
    }

    /// <summary>
    /// Entering tab 2 starts a status load without waiting for it; leaving for any other tab clears
    /// the one-time password.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        if (value == 2)
        {
            _ = LoadSupportAccessAsync();
            return;
        }

        SupportOneTimePassword = null;
    }

    /// <summary>
    /// Any change disarms Delete. A null or code-driven selection opens nothing; otherwise the role
    /// opens without waiting for the task.
    /// </summary>
    partial void OnSelectedRoleChanged(RoleRow? value)
    {
        IsDeleteRoleArmed = false;
        if (value is null || _reopenSuppressed) return;
        _ = ShowRoleAsync(value);
    }

    /// <summary>
    /// A null selection, as set by NewUser, leaves the form as it is.
    /// </summary>
    partial void OnSelectedUserChanged(UserRow? value)
    {
        if (value is not null) OpenUser(value.User);
    }

    /// <summary>
    /// The manager note's wording depends on whether a mobile is filled in.
    /// </summary>
    partial void OnUserMobileChanged(string value) => DescribeUserRoles();

    /// <summary>
    /// NoDuplicates depends on the busy flag, so a change to the flag is passed on.
    /// </summary>
    partial void OnIsDuplicatesBusyChanged(bool value) => OnPropertyChanged(nameof(NoDuplicates));

    /// <summary>
    /// NoDuplicates also depends on the error flag.
    /// </summary>
    partial void OnIsDuplicatesErrorChanged(bool value) => OnPropertyChanged(nameof(NoDuplicates));

    partial void OnSupportOneTimePasswordChanged(string? value) => OnPropertyChanged(nameof(HasSupportPassword));

    // ------------------------------------------------------- server replies

    private sealed record DuplicateUserDto(Guid Id, string FullName, string Email, string? PhoneNumber,
        bool IsActive, DateTimeOffset? LastLoginAtUtc, Guid? PartyLedgerId, bool IsKept);

    /// <summary>
    /// Kind chooses the group title and Key is shown as the shared mobile. Users may be null in a
    /// reply, which LoadDuplicatesAsync treats as empty.
    /// </summary>
    private sealed record DuplicateUserGroupDto(
        string Kind, string Key, string Note, bool CanAutoMerge, List<DuplicateUserDto> Users);

    /// <summary>
    /// The merge reply; only the two counts are shown, and Details is not displayed.
    /// </summary>
    private sealed record MergeDuplicateUsersResultDto(int GroupsMerged, int UsersDeactivated, List<string> Details);
}
