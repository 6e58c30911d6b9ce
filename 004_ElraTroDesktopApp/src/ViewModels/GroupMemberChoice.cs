using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>A company offered as a member in the group form; ticked ones join the group, in list order.</summary>
public partial class GroupMemberChoice(Guid id, string name) : ObservableObject
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelected))]
    private bool _isChecked;

    /// <summary>The form's check box binds this name; it is the same tick as <see cref="IsChecked" />.</summary>
    public bool IsSelected
    {
        get => IsChecked;
        set => IsChecked = value;
    }
}
