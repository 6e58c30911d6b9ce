using Avalonia.Threading;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Catches errors no screen handled (on the UI thread and in unobserved tasks) and reports their
/// message instead of letting the app close.
/// </summary>
public static class ErrorSafetyNet
{
    public static void Install(Action<string> report)
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            e.Handled = true;
            report(e.Exception.Message);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            e.SetObserved();
            var message = e.Exception.GetBaseException().Message;
            Dispatcher.UIThread.Post(() => report(message));
        };
    }
}
