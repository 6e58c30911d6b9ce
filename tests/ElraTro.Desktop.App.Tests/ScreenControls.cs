using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.Tests;

/// <summary>What the screen tests share: a view drawn in a headless window, and a button pressed.</summary>
public partial class ScreenJobTests
{
    private static Window Draw(Control view)
    {
        var window = new Window { Width = 1500, Height = 1000, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>Waits (running the window's jobs) until the screen shows what the job waits for.</summary>
    private static async Task Shown(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(done());
    }

    /// <summary>Clicks the button: runs its command and waits for it, or raises its click for the code-behind.</summary>
    private static async Task Click(Button button)
    {
        Assert.True(button.IsEffectivelyEnabled);
        if (button.Command is IAsyncRelayCommand run) await run.ExecuteAsync(button.CommandParameter);
        else if (button.Command is { } command) command.Execute(button.CommandParameter);
        else button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A mouse click at the middle of the control where the window draws it: whatever lies on top there takes it.</summary>
    private static void ClickAt(Window window, Control control)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
