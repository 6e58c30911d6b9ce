using System.Reflection;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Asks before a screen's delete command runs: a button whose command the screen
/// (<see cref="IDeleteQuestion"/>) names a question for runs it only once the question is answered
/// with Delete.
/// </summary>
public static class DeleteConfirmGuard
{
    public static void Install()
    {
        Button.ClickEvent.AddClassHandler<Button>(OnClick, RoutingStrategies.Bubble);
    }

    private static async void OnClick(Button button, RoutedEventArgs e)
    {
        if (button.Command is not { } command || button.DataContext is not IDeleteQuestion screen) return;
        var name = CommandName(screen, command);
        if (name is null || screen.DeleteQuestion(name) is not { } question) return;

        // Handled stops the button from running the command itself; it runs below once confirmed.
        e.Handled = true;
        var parameter = button.CommandParameter;
        if (await ConfirmWindow.AskAsync(button, "Delete", question, "Delete") && command.CanExecute(parameter))
            command.Execute(parameter);
    }

    /// <summary>The name of the screen's property that holds the command, e.g. "DeleteSelectedLedgerCommand".</summary>
    private static string? CommandName(object screen, ICommand command) =>
        screen.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(p => typeof(ICommand).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0
                                 && ReferenceEquals(p.GetValue(screen), command))?.Name;
}
