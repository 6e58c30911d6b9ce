using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    public partial class ReportConfigurationView : UserControl
    {
        private partial class XamlClosure_57
        {
            public static object Build_2(IServiceProvider serviceProvider)
            {
                var panel = new Border
                {
                    Background = FindBrush(serviceProvider, "Surface"),
                    BorderBrush = FindBrush(serviceProvider, "Line"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16, 14, 16, 14),
                    Margin = new Thickness(0, 0, 0, 12)
                };
                panel.Classes.Add("panel");

                var layout = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                panel.Child = layout;

                // Header: name, section badge, key, description and default note
                var header = new StackPanel { Spacing = 3 };
                Grid.SetRow(header, 0);
                Grid.SetColumn(header, 0);
                layout.Children.Add(header);

                var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                header.Children.Add(titleRow);

                var title = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    FontSize = 14,
                    Foreground = FindBrush(serviceProvider, "Ink")
                };
                title.Bind(TextBlock.TextProperty, new Binding("HeadName"));
                titleRow.Children.Add(title);

                var badge = new Border
                {
                    Background = FindBrush(serviceProvider, "BrandTealSoft"),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1)
                };
                var badgeText = new TextBlock
                {
                    FontSize = 10.5,
                    Foreground = FindBrush(serviceProvider, "BrandBlueDeep"),
                    FontWeight = FontWeight.SemiBold
                };
                badgeText.Bind(TextBlock.TextProperty, new Binding("SectionName"));
                badge.Child = badgeText;
                titleRow.Children.Add(badge);

                var headKey = new TextBlock();
                headKey.Bind(TextBlock.TextProperty, new Binding("HeadKey") { StringFormat = "Head Key: {0}" });
                headKey.Classes.Add("caption");
                header.Children.Add(headKey);

                var description = new TextBlock
                {
                    FontStyle = FontStyle.Italic,
                    TextWrapping = TextWrapping.Wrap
                };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                description.Classes.Add("caption");
                description.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = StringConverters.IsNotNullOrEmpty });
                header.Children.Add(description);

                var defaultNote = new TextBlock
                {
                    Foreground = FindBrush(serviceProvider, "BrandBlueDeep"),
                    TextWrapping = TextWrapping.Wrap
                };
                defaultNote.Bind(TextBlock.TextProperty, new Binding("DefaultMappingNote"));
                defaultNote.Classes.Add("caption");
                defaultNote.Bind(Visual.IsVisibleProperty, new Binding("IsUsingDefaultMapping"));
                ToolTip.SetTip(defaultNote, "Nothing is mapped for this head yet, so the report uses this default.");
                header.Children.Add(defaultNote);

                // Actions
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetRow(actions, 0);
                Grid.SetColumn(actions, 1);
                actions.Bind(Visual.IsVisibleProperty, new Binding("IsMappable"));
                layout.Children.Add(actions);

                var saveButton = new Button { Content = "Save", MinWidth = 75 };
                saveButton.Classes.Add("primary");
                saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
                saveButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
                actions.Children.Add(saveButton);

                var resetButton = new Button { Content = "Reset" };
                resetButton.Classes.Add("ghost");
                resetButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
                resetButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
                actions.Children.Add(resetButton);

                // Calculated heads need no mapping
                var calculatedNotice = new Border
                {
                    Background = FindBrush(serviceProvider, "SurfaceSunken"),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 10, 0, 0)
                };
                Grid.SetRow(calculatedNotice, 1);
                Grid.SetColumnSpan(calculatedNotice, 2);
                calculatedNotice.Bind(Visual.IsVisibleProperty, new Binding("!IsMappable"));
                calculatedNotice.Child = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Calculative Result — Automatically computed by financial formula. No account group or ledger mapping required.",
                    FontSize = 11.5,
                    Foreground = FindBrush(serviceProvider, "InkMuted")
                };
                layout.Children.Add(calculatedNotice);

                // Mapping editor
                var mapping = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    Margin = new Thickness(0, 12, 0, 0)
                };
                Grid.SetRow(mapping, 1);
                Grid.SetColumnSpan(mapping, 2);
                mapping.Bind(Visual.IsVisibleProperty, new Binding("IsMappable"));
                layout.Children.Add(mapping);

                var groups = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 10, 8) };
                Grid.SetRow(groups, 0);
                Grid.SetColumn(groups, 0);
                mapping.Children.Add(groups);

                var groupsLabel = new TextBlock { Text = "Mapped Account Groups:" };
                groupsLabel.Classes.Add("label");
                groups.Children.Add(groupsLabel);

                var groupPicker = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                groups.Children.Add(groupPicker);

                var groupSearch = new SearchComboBox { Width = 220 };
                groupSearch.Bind(SearchComboBox.ItemsSourceProperty, new Binding("AvailableGroups"));
                groupSearch.Bind(SearchComboBox.SelectedItemProperty, new Binding("SelectedGroup"));
                groupPicker.Children.Add(groupSearch);

                var addGroupButton = new Button { Content = "Add Group" };
                addGroupButton.Classes.Add("secondary");
                addGroupButton.Bind(Button.CommandProperty, new Binding("AddGroupCommand"));
                groupPicker.Children.Add(addGroupButton);

                var mappedGroups = new ItemsControl
                {
                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_3(serviceProvider)),
                    ItemTemplate = new FuncDataTemplate<PickerItem>((item, scope) => (Control)Build_4(serviceProvider))
                };
                mappedGroups.Bind(ItemsControl.ItemsSourceProperty, new Binding("MappedGroups"));
                groups.Children.Add(mappedGroups);

                var ledgers = new StackPanel { Spacing = 6, Margin = new Thickness(10, 0, 0, 8) };
                Grid.SetRow(ledgers, 0);
                Grid.SetColumn(ledgers, 1);
                mapping.Children.Add(ledgers);

                var ledgersLabel = new TextBlock { Text = "Mapped Individual Ledgers:" };
                ledgersLabel.Classes.Add("label");
                ledgers.Children.Add(ledgersLabel);

                var ledgerPicker = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                ledgers.Children.Add(ledgerPicker);

                var ledgerSearch = new SearchComboBox { Width = 220 };
                ledgerSearch.Bind(SearchComboBox.ItemsSourceProperty, new Binding("AvailableLedgers"));
                ledgerSearch.Bind(SearchComboBox.SelectedItemProperty, new Binding("SelectedLedger"));
                ledgerPicker.Children.Add(ledgerSearch);

                var addLedgerButton = new Button { Content = "Add Ledger" };
                addLedgerButton.Classes.Add("secondary");
                addLedgerButton.Bind(Button.CommandProperty, new Binding("AddLedgerCommand"));
                ledgerPicker.Children.Add(addLedgerButton);

                var mappedLedgers = new ItemsControl
                {
                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_5(serviceProvider)),
                    ItemTemplate = new FuncDataTemplate<PickerItem>((item, scope) => (Control)Build_6(serviceProvider))
                };
                mappedLedgers.Bind(ItemsControl.ItemsSourceProperty, new Binding("MappedLedgers"));
                ledgers.Children.Add(mappedLedgers);

                var notePanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8, 0, 0) };
                Grid.SetRow(notePanel, 1);
                Grid.SetColumnSpan(notePanel, 2);
                mapping.Children.Add(notePanel);

                var noteLabel = new TextBlock { Text = "Calculation Logic Note:" };
                noteLabel.Classes.Add("label");
                notePanel.Children.Add(noteLabel);

                var noteBox = new TextBox { Watermark = "Optional explanation of calculation logic..." };
                noteBox.Bind(TextBox.TextProperty, new Binding("CalculationNote"));
                notePanel.Children.Add(noteBox);

                // Save status
                var status = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                Grid.SetRow(status, 2);
                Grid.SetColumnSpan(status, 2);
                layout.Children.Add(status);

                var savedText = new TextBlock
                {
                    Text = "✓ Saved to database",
                    Foreground = FindBrush(serviceProvider, "Money"),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 11
                };
                savedText.Bind(Visual.IsVisibleProperty, new Binding("IsSaved"));
                status.Children.Add(savedText);

                var errorText = new TextBlock
                {
                    Foreground = FindBrush(serviceProvider, "Danger"),
                    FontSize = 11
                };
                errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
                errorText.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
                status.Children.Add(errorText);

                return panel;
            }

            private static IBrush FindBrush(IServiceProvider serviceProvider, string key)
            {
                var value = new StaticResourceExtension(key).ProvideValue(serviceProvider);
                if (value is IBrush brush)
                    return brush;
                return value is Color color ? new SolidColorBrush(color) : null;
            }
        }
    }
}
