using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using BranoRel.Application.Users;

namespace ElraTro.Desktop.App.ViewModels;

public partial class AdministrationViewModel
{
    private readonly IDuplicateUsersService _duplicates;
}
