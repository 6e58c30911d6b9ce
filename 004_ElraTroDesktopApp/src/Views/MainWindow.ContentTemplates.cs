/*
 * Builds the main window's item templates and content pages in code rather than markup. The
 * notification and toolbar factories each build a fresh control tree per call. Their fields bind
 * to the item held in the DataContext. The notification command is instead found on the enclosing
 * window's DataContext. The page factories each return a new view instance, so no view is shared
 * between hosts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core;
using ElraTro.Licensing;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace ElraTro.Desktop.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A template needs one control tree per item, which is why every factory allocates new
    /// controls instead of caching them.
    /// </summary>
    private static class ContentTemplates
    {
        public static Control NotificationItem(IResourceHost resources)
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 2),
            };
            button.Classes.Add("ghost");
            // The notification item carries only data, so the command is looked up on the ancestor
            // Window's DataContext; the binding on the next statement passes the item itself as
            // the parameter.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenStaffNotificationCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            }, null);
            button.Bind(Button.CommandParameterProperty, new Binding("."), null);

            var content = new StackPanel { Spacing = 2 };
            button.Content = content;

            var title = new TextBlock();
            content.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"), null);
            title.FontWeight = FontWeight.SemiBold;
            title.TextWrapping = TextWrapping.Wrap;

            var message = new TextBlock();
            content.Children.Add(message);
            message.Bind(TextBlock.TextProperty, new Binding("Message"), null);
            message.FontSize = 12;
            message.TextWrapping = TextWrapping.Wrap;
            // The `as` cast yields null when the resource key resolves to something other than a
            // brush.
            message.Foreground = resources.FindResource("InkSoft") as IBrush;

            var created = new TextBlock();
            content.Children.Add(created);
            // The format shows day, abbreviated month and 24-hour time; the month abbreviation
            // follows the formatting culture.
            created.Bind(TextBlock.TextProperty, new Binding("CreatedAtUtc") { StringFormat = "{0:dd-MMM HH:mm}" }, null);
            created.FontSize = 11;
            created.Foreground = resources.FindResource("InkMuted") as IBrush;

            return button;
        }

        /// <summary>
        /// Lays out the toolbar items in one horizontal row with a 2-pixel gap.
        /// </summary>
        public static Panel ToolbarItemsPanel()
        {
            return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        }

        public static Control ToolbarButton()
        {
            var button = new Button();
            button.Classes.Add("tool");
            // While IsPrimary is true the button gains the "go" class, letting styles mark primary
            // actions.
            button.BindClass("go", new Binding("IsPrimary"), null);
            button.Bind(Button.CommandProperty, new Binding("Command"), null);
            button.Bind(ToolTip.TipProperty, new Binding("ToolTip"), null);
            // Clicking the button leaves keyboard focus where it was.
            button.Focusable = false;

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            button.Content = content;

            var iconBox = new Viewbox
            {
                Width = 15,
                Height = 15,
                VerticalAlignment = VerticalAlignment.Center,
            };
            content.Children.Add(iconBox);

            var icon = new ShapePath();
            iconBox.Child = icon;
            icon.Classes.Add("tbicon");
            // Tying the stroke to the button's Foreground makes the icon recolor with whatever the
            // button's styles apply, including the "go" class.
            icon.Bind(ShapePath.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
            }, null);
            // The converter turns the Icon value into path geometry, and the Viewbox scales that
            // to 15 by 15.
            icon.Bind(ShapePath.DataProperty, new Binding("Icon") { Converter = IconConverters.PathData }, null);

            var label = new TextBlock();
            content.Children.Add(label);
            label.Classes.Add("tbText");
            label.Bind(TextBlock.TextProperty, new Binding("Label"), null);
            label.VerticalAlignment = VerticalAlignment.Center;

            var keycap = new Border();
            content.Children.Add(keycap);
            keycap.Classes.Add("keycap");
            keycap.Classes.Add("tbText");
            // The keycap is hidden when Shortcut is null or empty. It shares the "tbText" class
            // with the label, so one style can target both.
            keycap.Bind(Visual.IsVisibleProperty, new Binding("Shortcut") { Converter = StringConverters.IsNotNullOrEmpty }, null);

            var shortcut = new TextBlock();
            keycap.Child = shortcut;
            shortcut.Bind(TextBlock.TextProperty, new Binding("Shortcut"), null);

            return button;
        }

        public static Control SetupWizard() => new SetupWizardView();

        public static Control OnboardingWizard() => new OnboardingWizardView();

        public static Control AccessRecovery() => new AccessRecoveryView();

        public static Control HelpSupport() => new HelpSupportView();

        public static Control Login() => new LoginView();

        public static Control CompanySwitcher() => new CompanySwitcherView();

        public static Control DashboardHome() => new DashboardHomeView();

        public static Control HomeWelcome() => new HomeWelcomeView();
    }
}
