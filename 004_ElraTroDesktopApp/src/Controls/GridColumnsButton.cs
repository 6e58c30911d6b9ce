using Avalonia;
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Controls;

/// <summary>A "Columns" button that opens the column chooser of its target grid.</summary>
public class GridColumnsButton : Button
{
    public static readonly StyledProperty<ErpGrid?> TargetProperty =
        AvaloniaProperty.Register<GridColumnsButton, ErpGrid?>(nameof(Target));

    public ErpGrid? Target
    {
        get => GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <summary>
    /// Styles as a plain Button, so the theme's button template and the "secondary" class apply to
    /// this subclass too.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public GridColumnsButton()
    {
        Content = "Columns";
        Classes.Add("secondary");
    }

    protected override void OnClick()
    {
        base.OnClick();
        // Nothing happens while no grid is bound to Target.
        Target?.OpenColumnChooser(this);
    }
}
