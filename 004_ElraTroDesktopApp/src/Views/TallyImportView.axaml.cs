using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace ElraTro.Desktop.App.Views;

public partial class TallyImportView : UserControl
{
    /// <summary>
    /// Code-behind only loads layout; grid data comes from bindings.
    /// </summary>
    public TallyImportView()
    {
        // Loads the AXAML layout; must run before any named control is used.
        InitializeComponent();
        // The issues grid's tick column is the first-commit selection check box.
        if (this.FindControl<DataGrid>("IssuesGrid")?.Columns[0] is DataGridTemplateColumn tick)
            tick.CellTemplate = new FuncDataTemplate<object>((_, _) => BuildSelectionCheckBox());
    }
}
