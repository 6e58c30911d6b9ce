/*
 * Builds the item templates for the support view's ticket list and message thread entirely in
 * code. Each template ignores the item it is given and returns fresh controls whose text,
 * visibility, colours and alignment come from bindings against the item's properties by name.
 * Fixed colours are looked up once from the view's resources when each control is built.
 */
namespace ElraTro.Desktop.App.Views
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Templates;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;

    public partial class HelpSupportView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// A new template instance is created on each read of this property; the true argument lets
        /// containers reuse built controls, which works because every data-dependent value is a
        /// binding rather than being copied from the item.
        /// </summary>
        private IDataTemplate TicketItemTemplate => new FuncDataTemplate<object>((_, _) => BuildTicketItem(), true);

        private IDataTemplate MessageItemTemplate => new FuncDataTemplate<object>((_, _) => BuildMessageItem(), true);

        /// <summary>
        /// Returns null when the key is not found or the resource is not a brush, so the affected
        /// text falls back to its default foreground.
        /// </summary>
        private IBrush Brush(string key) => this.FindResource(key) as IBrush;

        private Control BuildTicketItem()
        {
            var panel = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(2, 4, 2, 4)
            };

            var subject = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
            panel.Children.Add(subject);

            var details = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            panel.Children.Add(details);

            var status = new TextBlock
            {
                Foreground = Brush("BrandBlueDeep"),
                FontSize = 12
            };
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            details.Children.Add(status);

            var newReply = new TextBlock
            {
                Text = "New reply",
                Foreground = Brush("WarningDeep"),
                FontSize = 12,
                FontWeight = FontWeight.Bold
            };
            // Shown only while the item's HasNewReply is true, so the label takes no space in the
            // row otherwise.
            newReply.Bind(Visual.IsVisibleProperty, new Binding("HasNewReply"));
            details.Children.Add(newReply);

            var updated = new TextBlock
            {
                Foreground = Brush("InkMuted"),
                FontSize = 12
            };
            updated.Bind(TextBlock.TextProperty, new Binding("LastUpdated"));
            details.Children.Add(updated);

            return panel;
        }

        /// <summary>
        /// The item itself supplies the bubble's background, border brush and horizontal alignment,
        /// so which side a message sits on and how it is coloured is decided by the message object,
        /// not here.
        /// </summary>
        private Control BuildMessageItem()
        {
            var bubble = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 4, 0, 4),
                MaxWidth = 560
            };
            bubble.Bind(Border.BackgroundProperty, new Binding("BubbleBackground"));
            bubble.Bind(Border.BorderBrushProperty, new Binding("BubbleBorderBrush"));
            bubble.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("BubbleAlignment"));

            var content = new StackPanel
            {
                Spacing = 2
            };
            bubble.Child = content;

            var header = new TextBlock
            {
                Foreground = Brush("InkMuted"),
                FontSize = 11
            };
            header.Bind(TextBlock.TextProperty, new Binding("Header"));
            content.Children.Add(header);

            // SelectableTextBlock derives from TextBlock, so binding TextBlock.TextProperty sets
            // its text while letting the user select and copy the message body.
            var body = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("Ink")
            };
            body.Bind(TextBlock.TextProperty, new Binding("Body"));
            content.Children.Add(body);

            return bubble;
        }
    }
}
