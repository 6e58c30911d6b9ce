/*
 * Builds, in code, the visual row that shows one user in the administration list, with every text
 * coming from bindings on the row's data context instead of being set directly. A two-column grid
 * puts the name, role badge, contact line, company access and type text on the left, and the
 * status and last sign-in on the right. Control lookups for colours go through one helper, so a
 * missing resource key just leaves that brush null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class AdministrationView : UserControl
{
    /// <summary>
    /// The `as` cast returns null both when the key is not found and when the resource is not a
    /// brush, so callers never see an exception here.
    /// </summary>
    private IBrush? ResourceBrush(string key) => this.FindResource(key) as IBrush;

    /// <summary>
    /// Paths such as "FullName" or "IsInactive" are resolved against whatever DataContext the
    /// returned row receives.
    /// </summary>
    private Control BuildUserRow()
    {
        // "*,Auto" lets the details column take all leftover width while the status column shrinks
        // to its content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 4)
        };

        var details = new StackPanel { Spacing = 2 };
        row.Children.Add(details);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        details.Children.Add(header);

        var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13.5 };
        nameText.Bind(TextBlock.TextProperty, new Binding("FullName"));
        header.Children.Add(nameText);

        var roleText = new TextBlock { FontSize = 10.5, Foreground = ResourceBrush("InkSoft") };
        roleText.Bind(TextBlock.TextProperty, new Binding("RolesText"));
        var roleBadge = new Border
        {
            Background = ResourceBrush("SurfaceSunken"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 0),
            Child = roleText
        };
        header.Children.Add(roleBadge);

        var contactText = new TextBlock { FontSize = 11.5, Foreground = ResourceBrush("InkSoft") };
        var emailRun = new Run();
        emailRun.Bind(Run.TextProperty, new Binding("Login"));
        // The login and mobile are separate runs around a fixed separator, so either bound value
        // can change on its own.
        contactText.Inlines!.Add(emailRun);
        contactText.Inlines.Add(new Run { Text = "   📱 " });
        var phoneRun = new Run();
        phoneRun.Bind(Run.TextProperty, new Binding("Mobile"));
        contactText.Inlines.Add(phoneRun);
        details.Children.Add(contactText);

        var accessText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = ResourceBrush("BrandBlueDeep"),
            TextWrapping = TextWrapping.Wrap
        };
        accessText.Bind(TextBlock.TextProperty, new Binding("CompaniesText"));
        details.Children.Add(accessText);

        var notesText = new TextBlock
        {
            FontSize = 11,
            Foreground = ResourceBrush("InkMuted"),
            TextWrapping = TextWrapping.Wrap
        };
        notesText.Bind(TextBlock.TextProperty, new Binding("TypeText"));
        details.Children.Add(notesText);

        var status = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
        // Column 1 is the Auto column, which keeps the status stack at the right edge.
        Grid.SetColumn(status, 1);
        row.Children.Add(status);

        var activeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = ResourceBrush("MoneyDeep")
        };
        activeText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // This and the next text block bind the same StatusText but opposite visibility, so for a
        // boolean IsInactive exactly one shows, in green-toned or danger colour.
        activeText.Bind(Visual.IsVisibleProperty, new Binding("!IsInactive"));
        status.Children.Add(activeText);

        var disabledText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = ResourceBrush("Danger")
        };
        disabledText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        disabledText.Bind(Visual.IsVisibleProperty, new Binding("IsInactive"));
        status.Children.Add(disabledText);

        var lastSignInText = new TextBlock
        {
            FontSize = 10.5,
            Foreground = ResourceBrush("InkMuted"),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // StringFormat wraps the bound value, so a LastLoginText of "yesterday" shows as "Last
        // sign-in yesterday".
        lastSignInText.Bind(TextBlock.TextProperty, new Binding("LastLoginText") { StringFormat = "Last sign-in {0}" });
        status.Children.Add(lastSignInText);

        return row;
    }
}
