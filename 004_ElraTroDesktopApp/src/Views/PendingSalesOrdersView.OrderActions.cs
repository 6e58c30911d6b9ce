/*
 * Builds a centered row of two action buttons; each runs a command found by name on the nearest
 * enclosing UserControl's DataContext, passing the button's own DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core;

using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;


namespace ElraTro.Desktop.App.Views;

public partial class PendingSalesOrdersView : UserControl
{
    private static Control BuildOrderActions()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Add order sets the layout: Dispatch sits left of Convert to Invoice.
        panel.Children.Add(CreateOrderActionButton("secondary", "Dispatch", "OpenDispatchCommand"));
        panel.Children.Add(CreateOrderActionButton("primary", "Convert to Invoice", "ProcessOrderCommand"));

        return panel;
    }

    private static Button CreateOrderActionButton(string styleClass, string caption, string commandName)
    {
        var button = new Button
        {
            Content = caption,
            Padding = new Thickness(8, 4, 8, 4)
        };
        button.Classes.Add(styleClass);
        // The command is found by name only when the binding resolves, so commandName must match a
        // command property on the ancestor UserControl's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // "." binds to the button's inherited DataContext, which becomes the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding("."));
        return button;
    }
}
