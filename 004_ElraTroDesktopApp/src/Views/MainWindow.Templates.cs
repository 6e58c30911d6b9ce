using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using BranoRel.Application.Features.Notifications;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class MainWindow
{
    /// <summary>The shortcut keys panel's rows, built by <see cref="CreateShortcutRow"/>.</summary>
    public static IDataTemplate ShortcutRowTemplate { get; } =
        new FuncDataTemplate<ShortcutInfo>((_, _) => CreateShortcutRow());

    /// <summary>The staff notifications list's items, built by <see cref="ContentTemplates.NotificationItem"/>.</summary>
    public static IDataTemplate StaffNotificationTemplate { get; } =
        new FuncDataTemplate<StaffNotificationDto>((_, _) => ContentTemplates.NotificationItem(Application.Current!));
}
