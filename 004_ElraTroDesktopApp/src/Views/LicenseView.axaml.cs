/*
 * Builds one mobile device row in code: the row's name and detail text sit on the left, and Remove
 * and Allow again buttons sit on the right. Text and visibility bind to the row's own data
 * context. Button commands come from the DataContext of the nearest enclosing UserControl, and
 * each button passes the row item as its parameter. Text brushes are looked up in the application
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class LicenseView : UserControl
{
	// The layout is built in code (LicenseView.g.cs); no markup is loaded.
	public LicenseView() => BuildContent();

	private static Control BuildMobileDeviceRow()
	{
		// The star column takes the leftover width for the text, and the auto column sizes to the
		// buttons.
		var row = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(1.0d, GridUnitType.Star)),
				new ColumnDefinition(new GridLength(0.0d, GridUnitType.Auto))
			},
			Margin = new Thickness(0.0d, 3.0d, 0.0d, 3.0d)
		};

		var info = new StackPanel();
		row.Children.Add(info);

		var title = new TextBlock();
		info.Children.Add(title);
		title.Bind(TextBlock.TextProperty, new Binding("Name"));
		title.FontWeight = FontWeight.SemiBold;
		ApplyForeground(title, "Ink");

		var detail = new TextBlock();
		info.Children.Add(detail);
		detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
		detail.FontSize = 11d;
		ApplyForeground(detail, "InkMuted");

		var actions = new StackPanel();
		row.Children.Add(actions);
		// Without this the buttons would share column 0 with the text and overlap it.
		Grid.SetColumn(actions, 1);
		actions.Orientation = Orientation.Horizontal;
		actions.VerticalAlignment = VerticalAlignment.Center;

		var remove = new Button();
		actions.Children.Add(remove);
		remove.Classes.Add("secondary");
		remove.Content = "Remove";
		// Visibility comes from two separate flags, so when both are true or both false, both or
		// neither button shows.
		remove.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
		remove.Bind(Button.CommandProperty, ViewModelCommand("RemoveMobileDeviceCommand"));
		// An empty binding passes the row's own data item, which tells the command which device to
		// act on.
		remove.Bind(Button.CommandParameterProperty, new Binding());

		var allowAgain = new Button();
		actions.Children.Add(allowAgain);
		allowAgain.Classes.Add("secondary");
		allowAgain.Content = "Allow again";
		allowAgain.Bind(Visual.IsVisibleProperty, new Binding("IsRemoved"));
		allowAgain.Bind(Button.CommandProperty, ViewModelCommand("AllowMobileDeviceCommand"));
		allowAgain.Bind(Button.CommandParameterProperty, new Binding());

		return row;
	}

	private static Binding ViewModelCommand(string commandName)
	{
		// For example, "RemoveMobileDeviceCommand" becomes the path
		// DataContext.RemoveMobileDeviceCommand, resolved on the nearest UserControl ancestor
		// instead of on the row item.
		return new Binding("DataContext." + commandName)
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
			{
				AncestorType = typeof(UserControl)
			}
		};
	}

	private static void ApplyForeground(TextBlock target, string resourceKey)
	{
		// If there is no application, the key is not found or the value is not a brush, the
		// foreground is left as it was.
		if (Application.Current != null
			&& Application.Current.TryGetResource(resourceKey, null, out var value)
			&& value is IBrush brush)
		{
			target.Foreground = brush;
		}
	}
}
