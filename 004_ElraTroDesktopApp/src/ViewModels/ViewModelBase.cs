using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.App.Infrastructure;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The part common to every screen's view model.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// False on a branch, where <see cref="BranchMasters"/> are maintained at
    /// HQ. On an HQ profile this is simply true.
    /// </summary>
    public bool CanChangeMasters => !BranchMasters.FromHq;

    /// <summary>
    /// True on an HQ profile; on a branch, only where customers may be
    /// maintained locally.
    /// </summary>
    public bool CanChangeLedgers => !BranchMasters.FromHq || BranchMasters.AllowCustomers;
}
