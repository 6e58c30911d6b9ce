/*
 * The wizard moves from step 1 to step 2 through Next, then ProvisionAsync shows step 3 while the
 * database is migrated and seeded and ends on step 4 on success, or back on step 2 on failure or
 * cancel. Settings are written only after the migration returns, so a failed or cancelled run
 * leaves this PC as it was. ProvisionAsync and Cancel share _provisioning: Cancel signals the
 * token of the latest run. BeginChangeDatabase reuses the same flow, starting again from step 1
 * with the saved values reloaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Setup;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The database setup wizard: where the ERP database is (step 1), who the administrator is
/// (step 2), getting the database ready (step 3) and done (step 4). The same wizard changes the
/// database this PC uses from inside the app.
/// </summary>
public partial class SetupWizardViewModel : ViewModelBase
{
    /// <summary>
    /// Back and Next compare and decrement these numbers, so their order matters and ConnectionStep
    /// must stay the lowest.
    /// </summary>
    public const int ConnectionStep = 1;
    public const int AdminStep = 2;
    public const int ProvisioningStep = 3;
    public const int DoneStep = 4;

    private readonly ISettingsStore _settings;
    /// <summary>
    /// A new source is made for each run; Cancel signals whichever one was made last.
    /// </summary>
    private CancellationTokenSource? _provisioning;

    [ObservableProperty] private int _currentStep = ConnectionStep;
    [ObservableProperty] private bool _isChangingDatabase;
    [ObservableProperty] private bool _isProvisioning;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _changeDatabaseNote;
    [ObservableProperty] private string? _createdAdminEmail;

    [ObservableProperty] private string _connectionString = string.Empty;
    [ObservableProperty] private string _databaseName = "ElraTro";
    [ObservableProperty] private bool _createAdministrator = true;
    [ObservableProperty] private string? _adminFullName;
    [ObservableProperty] private string? _adminEmail;
    [ObservableProperty] private string? _adminPhone;
    [ObservableProperty] private string? _adminPassword;
    [ObservableProperty] private string? _adminConfirmPassword;

    public SetupWizardViewModel(ISettingsStore settings)
    {
        _settings = settings;
        // The fields start with the connection string and database name this PC already has saved.
        LoadSaved();
    }

    /// <summary>Opens the wizard in change-database mode; <paramref name="note"/> says what changes.</summary>
    public void BeginChangeDatabase(string note)
    {
        // Cancel comes first so a run still going is told to stop before the fields are reset; it
        // clears IsChangingDatabase, which is set again just below.
        Cancel();
        LoadSaved();
        IsChangingDatabase = true;
        ChangeDatabaseNote = note;
        CreatedAdminEmail = null;
        StatusMessage = null;
        CurrentStep = ConnectionStep;
    }

    /// <summary>Stops a change that is under way (Cancel) or leaves the wizard once it is done (Done); the saved settings stay as they are.</summary>
    [RelayCommand]
    public void Cancel()
    {
        // This only signals the token; if the migration stops with OperationCanceledException,
        // ProvisionAsync reports the cancel and returns to step 2.
        _provisioning?.Cancel();
        IsChangingDatabase = false;
        StatusMessage = null;
    }

    [RelayCommand]
    public void Back()
    {
        // Ignored while a run is going and never goes below step 1; from step 4 it goes to 3.
        if (!IsProvisioning && CurrentStep > ConnectionStep)
        {
            CurrentStep--;
        }
    }

    /// <summary>Step 1 → 2: the connection must be filled in.</summary>
    [RelayCommand]
    public void Next()
    {
        // Only step 1 advances here; step 2 moves on only through ProvisionAsync.
        if (CurrentStep == ConnectionStep)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                StatusMessage = "Enter the connection to the database server.";
                return;
            }

            StatusMessage = null;
            CurrentStep = AdminStep;
        }
    }

    /// <summary>Step 2 → 3 → 4: the database is migrated and seeded, then this PC uses it.</summary>
    [RelayCommand]
    public async Task ProvisionAsync()
    {
        // A second press while a run is in flight does nothing.
        if (IsProvisioning)
        {
            return;
        }

        AdminAccount? admin = null;
        // With CreateAdministrator off, admin stays null and the database is migrated and seeded
        // without an account.
        if (CreateAdministrator)
        {
            var problem = AdminAccount.Validate(AdminFullName, AdminEmail, AdminPhone, AdminPassword, AdminConfirmPassword);
            if (problem is not null)
            {
                StatusMessage = problem;
                return;
            }

            // Phone is optional and becomes an empty string; the password is passed as typed,
            // untrimmed.
            admin = new AdminAccount(AdminFullName!.Trim(), AdminEmail!.Trim(), AdminPhone?.Trim() ?? string.Empty, AdminPassword!);
        }

        // The source exists before the await, so Cancel during the run reaches this run's token.
        _provisioning = new CancellationTokenSource();
        IsProvisioning = true;
        CurrentStep = ProvisioningStep;
        StatusMessage = "Getting the database ready...";
        try
        {
            await DatabaseProvisioner.MigrateAndSeedAsync(ConnectionString, admin, _provisioning.Token);

            _settings.Set("ConnectionString", ConnectionString);
            _settings.Set("DatabaseName", DatabaseName);
            // An existing RunMode is kept; "Standalone" is used only when none is saved.
            _settings.Set("RunMode", _settings.Get<string>("RunMode") ?? "Standalone");
            _settings.Set("IsConfigured", true);
            CreatedAdminEmail = admin?.Email;
            StatusMessage = admin is null
                ? $"The database '{DatabaseName}' is ready."
                : $"The database '{DatabaseName}' is ready. Sign in as {admin.Email}.";
            CurrentStep = DoneStep;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Cancelled - nothing was changed on this PC.";
            // Both failure paths return to step 2 with the typed values kept, so the user can
            // correct and try again.
            CurrentStep = AdminStep;
        }
        catch (Exception ex)
        {
            StatusMessage = "The database could not be set up: " + ex.Message;
            CurrentStep = AdminStep;
        }
        finally
        {
            // Cleared on every path so Back and a new run work again.
            IsProvisioning = false;
        }
    }

    private void LoadSaved()
    {
        ConnectionString = _settings.Get<string>("ConnectionString") ?? string.Empty;
        DatabaseName = _settings.Get<string>("DatabaseName") ?? "ElraTro";
    }
}
