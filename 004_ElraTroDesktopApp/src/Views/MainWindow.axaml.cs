using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    public partial class MainWindow : Window
    {
        private WindowNotificationManager? _notifications;
        private MainWindowViewModel? _vm;
        private WindowKind _kind = WindowKind.None;   // which window layout is currently applied

        public MainWindow()
        {
            InitializeComponent();

            Closing += OnWindowClosing;
            DataContextChanged += (_, _) => AttachViewModel(DataContext as MainWindowViewModel);
            // This is posted instead of run directly, so that Bounds reflect the new size by the
            // time the bars are fitted.
            SizeChanged += (_, _) => Dispatcher.UIThread.Post(FitBars, DispatcherPriority.Background);
            // Runs during the Tunnel phase (outermost first), so it sees a menu
            // shortcut key before the (already Open/focused) menu consumes it.
            AddHandler(KeyDownEvent, OnShellPreviewKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            // Response 5: leaving the menu bar clears the focus it left in the
            // chrome (otherwise the menu keeps "pulling" it back). The next key
            // lands in the content.
            var menuBar = this.FindControl<Menu>("TopMenuBar");
            if (menuBar is not null)
            {
                menuBar.Closed += (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    // The check runs after input is processed, so a menu that was reopened
                    // straight away, or focus that has already moved to the content, is left
                    // alone.
                    if (FocusManager?.GetFocusedElement() is Visual f && IsInChrome(f)
                        && !menuBar.IsOpen)
                    {
                        FocusManager?.ClearFocus();
                    }
                }, DispatcherPriority.Input);
            }
        }

        /// <summary>Whether a visual lives in the shell chrome (menu bar or
        /// quick toolbar) — i.e. its key presses belong to the shortcuts, not
        /// to the screen content.</summary>
        private bool IsInChrome(Visual v)
        {
            var menu = this.FindControl<Menu>("TopMenuBar");
            var toolbar = this.FindControl<Border>("QuickToolbar");
            for (Visual? n = v; n is not null; n = Avalonia.VisualTree.VisualExtensions.GetVisualParent(n))
            {
                if (ReferenceEquals(n, menu) || ReferenceEquals(n, toolbar)) return true;
            }
            return false;
        }

        /// <summary>
        /// Response 5: Escape pressed while the focus is on the menu bar or the
        /// toolbar (no submenu open) hands focus back to the screen content and
        /// passes the key on to the shortcut handling.
        /// </summary>
        private void OnShellPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;              // only Escape leaves the chrome
            if (_vm is null) return;
            if (FocusManager?.GetFocusedElement() is not Visual focused || !IsInChrome(focused))
                return;                                   // content has focus → normal handling

            var menu = this.FindControl<Menu>("TopMenuBar");
            if (menu is not null && menu.IsOpen) return;  // submenu navigation in progress → leave native

            // Hand focus back to the screen content so the chrome never
            // retains focus, then let the shortcut handling see the key.
            FocusManager?.ClearFocus();
            // typing is false here, because the focus is in the chrome and not in a text field.
            _vm.ForwardKeyEvent(e, false);
        }

        /// <summary>
        /// Size the navigation bars to the ACTUAL window size — Fluent menu
        /// items carry ~16px padding PLUS ~2px separator each (measured), which
        /// a fraction-based fit underestimated by ~1 item.
        /// </summary>
        private void FitBars()
        {
            if (_vm is null) return;

            var menuBar = this.FindControl<Menu>("TopMenuBar");
            if (menuBar is not null && menuBar.Bounds.Width > 0)
            {
                var typeface = new Typeface(menuBar.FontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
                // The same estimate is used for each header and for "More": the text at size 13
                // with underscores removed, plus 16 for padding and 2 for the separator. If the
                // sizes or the font in the menu style change, these numbers have to change with
                // them.
                double Width(string header)
                    => new FormattedText(header.Replace("_", ""), System.Globalization.CultureInfo.CurrentUICulture,
                           FlowDirection.LeftToRight, typeface, 13, Brushes.Black).Width
                       + 16 /*padding*/ + 2 /*CommandBar separator*/;

                // If the usable width is 0 or less, nothing fits and SetMenuFit(0) is called.
                double available = menuBar.Bounds.Width - 4;   // row padding 2+2
                var top = _vm.MainMenu;
                double used = 0;
                int fit = 0;
                for (; fit < top.Count; fit++)
                {
                    double w = Width(top[fit].Header);
                    // The last entry needs no "More" overflow button, so it may use the full
                    // width. Every earlier entry must leave room for "More", in case the entries
                    // after it do not fit.
                    double limit = fit == top.Count - 1 ? available : available - Width("More");
                    // The loop stops at the first entry that does not fit, so a later, shorter
                    // header is never pulled in ahead of it. fit is between 0 and top.Count, and
                    // it is 0 on an empty menu.
                    if (used + w > limit) break;
                    used += w;
                }
                _vm.SetMenuFit(fit);
            }

            // B09: the key buttons follow WINDOW WIDTH too (not just the
            // Preview toggle) — hide them entirely on a narrow window so they
            // never overlap the top menu or wrap the toolbar.
            var tb = this.FindControl<Border>("QuickToolbar");
            if (tb is not null)
            {
                // Below 1360 DIP of client width, the toolbar key buttons are hidden by the
                // "nokeys" style class.
                tb.Classes.Set("nokeys", ClientSize.Width < 1360);
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // WindowNotificationManager must be created once the window is
            // attached in the visual tree. It appears bottom-right.
            _notifications ??= new WindowNotificationManager(this)
            {
                Position = NotificationPosition.BottomRight,
                MaxItems = 2,
                // Ubuntu's taskbar is at the bottom — keep the toast clear of it.
                Margin = new Thickness(0, 0, 12, 36),
            };

            // Apply the window layout for the screen that is shown at startup.
            UpdateLayoutForCurrentScreen();
        }

        private void AttachViewModel(MainWindowViewModel? vm)
        {
            // The same instance is skipped, so Notify and PropertyChanged are not subscribed
            // twice.
            if (ReferenceEquals(vm, _vm)) return;

            if (_vm is not null) _vm.Notify -= ShowNotification;

            _vm = vm;

            if (_vm is not null)
            {
                _vm.Notify += ShowNotification;
                // Apply the window role when the shell (or a wizard page) shows.
                _vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MainWindowViewModel.IsShellVisible) ||
                        e.PropertyName == nameof(MainWindowViewModel.CurrentContent))
                    {
                        UpdateLayoutForCurrentScreen();
                        // The fit is posted at Background priority so it runs after the new layout
                        // and menu bounds are measured. Running it right away would use stale
                        // widths.
                        Dispatcher.UIThread.Post(FitBars, DispatcherPriority.Background);
                    }
                };
            }

            UpdateLayoutForCurrentScreen();
            Dispatcher.UIThread.Post(FitBars, DispatcherPriority.Background);
        }

        // ═══════════════════════════════════════════════════════════════
        // Window layout per state — each state gets a SUITABLE window:
        //   SignIn            → small standalone login window (cannot resize)
        //   ChangeDatabase    → standalone database selector (can resize)
        //   Setup wizard page → mid-size 1366×800 window, RESIZABLE
        //   ElraTro shell → maximized window, resizable
        // ═══════════════════════════════════════════════════════════════
        private void UpdateLayoutForCurrentScreen()
        {
            if (_vm is null) return;

            // Shell shown ⇒ shell window (the content behind it may be any
            // Phase-1 page — Licensing prompts — not just Home).
            var kind = _vm.IsShellVisible
                ? WindowKind.Shell
                : _vm.CurrentContent switch
                {
                    null or LoginViewModel => WindowKind.SignIn,
                    // The setup wizard opened from "Change database" gets its
                    // own smaller window; the regular setup gets the Setup window.
                    SetupWizardViewModel { IsChangingDatabase: true } => WindowKind.ChangeDatabase,
                    _ => WindowKind.Setup,
                };
            // The layout is only reapplied when the kind changes. Otherwise every CurrentContent
            // change inside the same stage would resize and recentre the window, and undo any size
            // the user set.
            if (kind == _kind) return;
            // The window is only recentred when it moves from one layout to another. The layout
            // applied at open keeps the place the window manager gave it.
            bool first = _kind == WindowKind.None;   // no window size applied yet
            _kind = kind;

            switch (kind)
            {
                case WindowKind.SignIn:
                    // The sign-in window is fixed at 800×500 by setting Min and Max to the same
                    // values. This has to come after un-maximising, or the maximised state would
                    // override those limits.
                    if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
                    CanResize = false;
                    MinWidth = 800;  MinHeight = 500;
                    MaxWidth = 800;  MaxHeight = 500;
                    ClientSize = new Size(800, 500);
                    if (!first) CenterOnScreen(ClientSize);
                    // The startup window keeps the place it opened at.
                    break;

                case WindowKind.ChangeDatabase:
                    if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
                    // Max must be reset to infinity, because the sign-in layout leaves it at
                    // 800×500. Without this, the Min values set next would be larger than Max.
                    MaxWidth  = double.PositiveInfinity;
                    MaxHeight = double.PositiveInfinity;
                    MinWidth  = 900;  MinHeight = 600;
                    CanResize = true;
                    ClientSize = new Size(1020, 680);
                    CenterOnScreen(ClientSize);
                    break;

                case WindowKind.Setup:
                    // Coming back from the maximised shell: un-maximise first,
                    // then apply the setup size.
                    if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                    MaxWidth  = double.PositiveInfinity;
                    MaxHeight = double.PositiveInfinity;
                    MinWidth  = 1100;  MinHeight = 680;   // fits the ~1290px quick toolbar (B09)
                    CanResize = true;
                    ClientSize = new Size(1366, 800);
                    CenterOnScreen(ClientSize);
                    break;

                case WindowKind.Shell:
                    MaxWidth  = double.PositiveInfinity;
                    MaxHeight = double.PositiveInfinity;
                    MinWidth  = 1100;  MinHeight = 680;
                    CanResize = true;
                    // Give the window a usable restore size before maximising.
                    if (ClientSize.Width < 1100 || ClientSize.Height < 680)
                        ClientSize = new Size(1366, 800);
                    WindowState = WindowState.Maximized;
                    break;
            }
        }

        /// <summary>
        /// Centre the window on its current monitor (or the primary one) for the
        /// given client size, and once more after layout has settled.
        /// </summary>
        private void CenterOnScreen(Avalonia.Size clientSize)
        {
            PlaceCentred(clientSize);
            // KWin applies the VM-driven size change LAZILY — a single write at
            // this moment can be swallowed by the pending configure. Re-assert
            // once the configure lands.
            Dispatcher.UIThread.Post(() => PlaceCentred(ClientSize), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// One snap at the CURRENT monitor. WM restore animations and the late
        /// title-bar decoration both shrink the client height afterwards, so
        /// this runs once on open and once after the screen settles.
        /// </summary>
        private void PlaceCentred(Avalonia.Size clientSize)
        {
            var setupScreen = Screens.ScreenFromVisual(this) ?? Screens.Primary;
            if (setupScreen is null || clientSize.Width <= 0 || clientSize.Height <= 0) return;

            var work = setupScreen.WorkingArea;
            double scale = setupScreen.Scaling;

            // Decoration size: 16×39 unless FrameSize reports a plausible frame
            // (less than 60 wider and 100 taller than the client area).
            double frameW = 16;
            double titleH = 39;
            if (FrameSize is { } frame)
            {
                double h = frame.Height - ClientSize.Height;
                double w = frame.Width - ClientSize.Width;
                // A frame that is negative or too large is read as not yet settled, and the 16×39
                // defaults are kept in that case.
                if (w >= 0 && w < 60 && h >= 0 && h < 100)
                {
                    frameW = w;
                    titleH = h;
                }
            }

            // Physical pixels for the position write (X11/XWayland takes them);
            // DIP windows would otherwise be shifted by the monitor's scale.
            var cw = (int)((clientSize.Width + frameW) * scale);
            var ch = (int)((clientSize.Height + titleH) * scale);
            // Centring subtracts the frame-inclusive physical size from the working area, and
            // Math.Max(0, ...) pins an oversized window to the area's top-left corner instead of a
            // negative offset. For example, a work width of 1920 and cw of 1382 gives x = work.X +
            // 269.
            int x = work.X + Math.Max(0, (work.Width - cw) / 2);
            int y = work.Y + Math.Max(0, (work.Height - ch) / 2);
            Position = new PixelPoint(x, y);
        }

        private void ShowNotification(string title, string message, bool isWarning, Action? onClick)
        {
            // Toasts raised before OnOpened creates the manager are dropped.
            if (_notifications is null) return;

            // Toasts dismiss themselves after 3.5 seconds.
            Dispatcher.UIThread.Post(() =>
            {
                _notifications.Show(new Notification(
                    title,
                    message,
                    isWarning ? NotificationType.Warning : NotificationType.Information,
                    TimeSpan.FromSeconds(3.5),
                    onClick: onClick));
            });
        }

        private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            // While the shell is shown, closing asks for confirmation first.
            if (_vm is null || _vm.ExitConfirmed || !_vm.IsShellVisible) return;
            // Exit is cancelled here and handed to RequestExit. It is expected to close again once
            // ExitConfirmed is true, and the close then passes through.
            e.Cancel = true;
            _vm.RequestExit();
        }

        /// <summary>
        /// Routes key events into the VM's shortcut handling, telling it whether
        /// a text input has the focus so normal typing survives.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            var focused = FocusManager?.GetFocusedElement();
            // Both the event source and the focused element are checked, because either one can be
            // the text box the user is typing in.
            bool typing = e.Source is TextBox || e.Source is AutoCompleteBox ||
                          focused is TextBox || focused is AutoCompleteBox;
            _vm?.ForwardKeyEvent(e, typing);
            // The base handler only sees keys that the shortcut handling left unhandled.
            if (!e.Handled) base.OnKeyDown(e);
        }

        // Marks which window layout is currently applied, so the window role can
        // change across the lifetime of the (single) shell window.
        private enum WindowKind { None, SignIn, Setup, ChangeDatabase, Shell }
    }
}
