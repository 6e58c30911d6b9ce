using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace ElraTro.Desktop.App.Views;

public partial class FinancialStatementView : UserControl
{
    /// <summary>
    /// قوالب أزرار الأدوات (rChip) ولوحتها الأفقية. كل زر يرتبط بعنصره:
    /// التحديد يضيف الصنف sel، والأمر يُؤخذ من DataContext الخاص بالـUserControl
    /// ويُمرَّر العنصر نفسه معاملاً له.
    /// </summary>
    private static class ToolChipTemplates
    {
        public static Button BuildToolChip() => BuildChip("rChip");

        public static StackPanel BuildChipPanel() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4d,
        };

        /// <summary>
        /// Keeps the shared rChip styling and adds the alt class on top.
        /// </summary>
        public static Button BuildAltToolChip() => BuildChip("rChip", "alt");

        private static Button BuildChip(params string[] classes)
        {
            var chip = new Button();
            foreach (var cls in classes)
                chip.Classes.Add(cls);

            // The "sel" class is present only while the item's IsSelected is true, which is how the
            // selected chip gets highlighted.
            chip.BindClass("sel", new Binding("IsSelected"), null);
            chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
            chip.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            chip.Bind(ToolTip.TipProperty, new Binding("Tip"));
            // The chip's own DataContext is its item, so the command is looked up on the nearest
            // ancestor UserControl's DataContext instead.
            chip.Bind(Button.CommandProperty, new Binding("DataContext.PickPeriodCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            });
            // A path-less binding passes the chip's item itself as the command parameter.
            chip.Bind(Button.CommandParameterProperty, new Binding());
            return chip;
        }
    }
}
