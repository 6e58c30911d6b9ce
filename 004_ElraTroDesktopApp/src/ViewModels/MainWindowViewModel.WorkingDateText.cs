using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.Core;
using ElraTro.Desktop.Sync.Services;
using ElraTro.Desktop.App.Views.Masters;
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    // ── Working Date ─────────────────────────────────────────────

    [ObservableProperty] private string _workingDateText = string.Empty;
}
