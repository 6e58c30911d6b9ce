using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform;
using Avalonia.Threading;
using ElraTro.Desktop.SyncCenter.ViewModels;
using System;
using System.ComponentModel;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.SyncCenter.Views;

public partial class MainWindow : Window
{
    private MainViewModel? _vm;

    private const double FullWidth = 1180;
    private const double FullHeight = 760;
    private const double FullMinWidth = 900;
    private const double FullMinHeight = 560;
    private const double SignInWidth = 460;
    private WindowState _fullState;
    private bool _compact;

    public MainWindow()
    {
        InitializeComponent();
        // Any input at all resets the idle clock. Handled on tunnel, and also
        // when already handled, so controls that eat input still count as activity.
        AddHandler(InputElement.KeyDownEvent, (_, _) => _lastActivityUtc = DateTime.UtcNow, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.PointerMovedEvent, (_, _) => _lastActivityUtc = DateTime.UtcNow, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.PointerPressedEvent, (_, _) => _lastActivityUtc = DateTime.UtcNow, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        _idleTimer.Tick += (_, _) =>
        {
            // The timer only checks every 30 seconds, so the lock can land up to that much later
            // than IdleLockAfter.
            if (_vm is { IsLocked: false }
                && DateTime.UtcNow - _lastActivityUtc >= MainViewModel.IdleLockAfter)
            {
                _vm.Lock();
            }
        };
        _idleTimer.Start();
        Opened += (_, _) => ApplyLockedLayout();
    }

    /// <summary>
    /// Unlocked, the window is a normal resizable window restored to its last
    /// full size and state; locked, it is a fixed-width, non-resizable sign-in
    /// card whose height follows its content. Either way it is then centred.
    /// </summary>
    private void ApplyLockedLayout()
    {
        var locked = _vm?.IsLocked ?? true;
        // The early return skips work only once the window is shown; before it is visible the
        // layout is applied even when the mode already matches, so the first Opened call always
        // sizes the sign-in card.
        if (locked == _compact && IsVisible) return;
        if (locked)
        {
            if (!_compact)
            {
                // A minimized window restores to Normal rather than coming back minimized after
                // unlock.
                _fullState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
                // Only a normal, wider-than-card window records its size, so a maximized window or
                // the card itself never overwrites the remembered full size.
                if (WindowState == WindowState.Normal && Width > SignInWidth) _fullSize = new Avalonia.Size(Width, Height);
            }
            _compact = true;
            // The card must be Normal; a maximized window would ignore the fixed width and content
            // height.
            WindowState = WindowState.Normal;
            MinWidth = 0;
            MinHeight = 0;
            CanResize = false;
            Width = SignInWidth;
            SizeToContent = SizeToContent.Height;
        }
        else
        {
            _compact = false;
            SizeToContent = SizeToContent.Manual;
            CanResize = true;
            MinWidth = FullMinWidth;
            MinHeight = FullMinHeight;
            // The full size is only taken from a normal window's own Width and
            // Height; seeded from padded Bounds it would grow on every round trip.
            Width = Math.Max(_fullSize.Width, FullMinWidth);
            Height = Math.Max(_fullSize.Height, FullMinHeight);
            WindowState = _fullState;
        }
        // Centring waits until layout has run so Bounds already reflects the new size.
        Dispatcher.UIThread.Post(CenterOnScreen, DispatcherPriority.Loaded);
    }

    private void CenterOnScreen()
    {
        // A Normal window opened on a secondary display is placed in primary-
        // desktop pixels, and reports Scaling 1 until it actually resolves -
        // so sized at 100% and placed on a 150% monitor it opens in the wrong
        // corner and spills off its own screen. Work in the screen's pixels.
        if (WindowState != WindowState.Normal
            || Screens.ScreenFromWindow(this) is not { } screen) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // Bounds is in device-independent units; for example 460 wide at scaling 1.5 is 690 screen
        // pixels.
        var width = (int)(Bounds.Width * scale);
        var height = (int)(Bounds.Height * scale);
        // Math.Max keeps the top-left corner on the working area when the window is larger than
        // the screen.
        Position = new PixelPoint(
            area.X + Math.Max(0, (area.Width - width) / 2),
            area.Y + Math.Max(0, (area.Height - height) / 2));
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsLocked))
        {
            // View switches and window resizes must not happen on a property's
            // caller-owned stack.
            Dispatcher.UIThread.Post(ApplyLockedLayout);
        }
    }

    /// <summary>
    /// Closes the window on the UI thread; unless AllowClose is set, closing
    /// only hides and locks it.
    /// </summary>
    private void OnCloseRequested()
    {
        Dispatcher.UIThread.Post(() => Close());
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhooking the previous view model keeps a replaced one from still driving this window.
        if (_vm != null)
        {
            _vm.CopyRequested -= CopyToClipboard;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.CloseRequested -= OnCloseRequested;
        }
        _vm = DataContext as MainViewModel;
        if (_vm != null)
        {
            _vm.CopyRequested += CopyToClipboard;
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.CloseRequested += OnCloseRequested;
            ApplyLockedLayout();
        }
    }

    /// <summary>
    /// async void is needed to match the event signature; the catch keeps a failure from escaping
    /// onto the UI thread.
    /// </summary>
    private async void CopyToClipboard(string text)
    {
        try
        {
            IClipboard? clipboard = Clipboard;
            if (clipboard != null) await clipboard.SetTextAsync(text);
        }
        catch { /* clipboard access can fail in remote / locked-down sessions */ }
    }

    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    private Avalonia.Size _fullSize = new(FullWidth, FullHeight);
    public bool AllowClose { get; set; }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // X hides, never destroys, unless AllowClose is set.
        if (!AllowClose)
        {
            // Cancelling keeps the window and its timer alive so it can be shown again.
            e.Cancel = true;
            Hide();
            _vm?.Lock();  // back to sign-in if it was left unlocked
        }
        else
        {
            // The timer is stopped so its Tick no longer fires against a closed window.
            _idleTimer.Stop();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// One margin shared by the list-line templates keeps their spacing equal.
    /// </summary>
    private static readonly Thickness LineMargin = new(0, 2, 0, 2);

    /// <summary>
    /// These templates are static properties so markup can reference them without an instance.
    /// </summary>
    public static FuncDataTemplate<object> SelectableLineTemplate { get; } = new((_, _) => new SelectableTextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        TextWrapping = TextWrapping.Wrap,
        FontSize = 13,
        Margin = LineMargin
    });

    public static FuncDataTemplate<object> LineTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        TextWrapping = TextWrapping.Wrap,
        Margin = LineMargin
    });

    public static FuncDataTemplate<object> WarningBulletTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
        TextWrapping = TextWrapping.Wrap,
        Margin = LineMargin,
        Foreground = new SolidColorBrush(Color.Parse("#92400E"))
    });

    /// <summary>
    /// Items must expose Message; BadgeTemplate likewise needs Label and a brush-typed Foreground.
    /// </summary>
    public static FuncDataTemplate<object> MessageTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Message"),
        TextWrapping = TextWrapping.Wrap
    });

    public static FuncDataTemplate<object> CodeLineTemplate { get; } = new((_, _) => new SelectableTextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        TextWrapping = TextWrapping.Wrap,
        Margin = LineMargin,
        FontFamily = new FontFamily("Consolas,Menlo,monospace"),
        FontSize = 12
    });

    public static FuncDataTemplate<object> BadgeTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Label"),
        [!TextBlock.ForegroundProperty] = new Binding("Foreground"),
        FontWeight = FontWeight.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 6, 0)
    });

    public static FuncDataTemplate<object> ErrorBulletTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.Parse("#991B1B"))
    });
}
