using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Http;
using ElraTro.Desktop.Client.Resources;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.Client.Services.TerminalSecurity;
using ElraTro.Desktop.Client.ViewModels;
using ElraTro.Desktop.Core;
using ElraTro.Desktop.Setup.Services;
using ElraTro.Desktop.Setup.ViewModels;
using ElraTro.Desktop.Sync.Db;
using ElraTro.Desktop.Sync.Reporting;
using ElraTro.Desktop.Sync.Services;
using ElraTro.Desktop.Sync.ViewModels.Dialogs;
using ElraTro.Desktop.Sync.Views;
using ElraTro.Desktop.App.Views.Masters;
using ElraTro.Desktop.App.Views.Activation;
using ElraTro.Desktop.App.Views.Help;
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    // ── Working Date ─────────────────────────────────────────────

    [ObservableProperty] private string _workingDateText = WorkingDateState.WorkingDate.ToString("dd-MMM-yyyy");
    [ObservableProperty] private string _workingDateSuggestion = "Enter the date to use as working date.";
    [ObservableProperty] private string _workingDateButtonText = "Apply";
    [ObservableProperty] private bool _isWorkingDateButtonEnabled;
    [ObservableProperty] private bool _isUntilExitVisible;
}
