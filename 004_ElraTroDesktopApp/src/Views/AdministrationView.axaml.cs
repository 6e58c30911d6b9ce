/*
 * Builds in code the visual for one entry of the users list: a vertical stack with a header line
 * (name, role chip, manager badge), then the email, an optional note and a wrapped detail line.
 * Every text and visibility is bound by property name, so values come from whichever item becomes
 * the control's data context. Colours are looked up by resource key through FindBrush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class AdministrationView : UserControl
{
    public AdministrationView()
    {
        // InitializeComponent must run first so that UsersList, declared in markup, exists before
        // its ItemTemplate is assigned.
        InitializeComponent();
        // Each user of the list is drawn by the row builder (name, roles, contact, companies, status).
        UsersList.ItemTemplate = new FuncDataTemplate<UserRow>((_, _) => BuildUserRow());
    }

    /// <summary>
    /// Each call builds a new tree, and the bindings have no explicit source, so they resolve
    /// against the data context that the list gives each item container.
    /// </summary>
    private Control BuildUserItem()
    {
        var root = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(2, 4, 2, 4)
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        root.Children.Add(header);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13.5
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("UserName"));
        header.Children.Add(nameText);

        var roleText = new TextBlock
        {
            FontSize = 10.5,
            Foreground = FindBrush("InkSoft")
        };
        roleText.Bind(TextBlock.TextProperty, new Binding("RoleName"));
        header.Children.Add(new Border
        {
            Background = FindBrush("SurfaceSunken"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 0, 5, 0),
            Child = roleText
        });

        // The badge is always added and only hidden through IsManager, so one tree shape serves
        // every item.
        var managerBadge = new Border
        {
            Background = FindBrush("MoneySoft"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 0, 5, 0),
            Child = new TextBlock
            {
                Text = "Manager",
                FontSize = 10.5,
                Foreground = FindBrush("MoneyDeep")
            }
        };
        managerBadge.Bind(Visual.IsVisibleProperty, new Binding("IsManager"));
        header.Children.Add(managerBadge);

        var emailText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = FindBrush("InkSoft")
        };
        emailText.Bind(TextBlock.TextProperty, new Binding("Email"));
        root.Children.Add(emailText);

        var noteText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = FindBrush("BrandBlueDeep")
        };
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
        // While HasNote is false, the note is invisible and takes no space in the stack.
        noteText.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        root.Children.Add(noteText);

        // The two values are separate bound runs around a fixed separator, so Department "Sales"
        // and LastActive "today" render as "Sales  ·  today".
        var departmentRun = new Run();
        departmentRun.Bind(Run.TextProperty, new Binding("Department"));
        var lastActiveRun = new Run();
        lastActiveRun.Bind(Run.TextProperty, new Binding("LastActive"));

        var detailText = new TextBlock
        {
            FontSize = 11,
            Foreground = FindBrush("InkMuted"),
            TextWrapping = TextWrapping.Wrap,
            Inlines = new InlineCollection
            {
                departmentRun,
                new Run("  ·  "),
                lastActiveRun
            }
        };
        root.Children.Add(detailText);

        return root;
    }

    /// <summary>
    /// Resources are read once from this view at build time and are not bound as dynamic resources.
    /// The cast yields null when a key is missing or its value is not a brush.
    /// </summary>
    private IBrush? FindBrush(string key)
    {
        return this.FindResource(key) as IBrush;
    }
}
