/*
 * Builds the compliance hub screen: after loading its markup, it adds an action-button column to
 * the GSTR-1 exceptions grid and a JSON column to the e-invoice grid, then starts the view model's
 * initialization once the control is loaded.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;

namespace ElraTro.Desktop.App.Views;

public partial class ComplianceHubView : UserControl
{
    public ComplianceHubView()
    {
        // This must run first, because it assigns the named grid fields used below.
        InitializeComponent();
        // An exception row's Fix / Open buttons and an e-invoice row's JSON button, as their builders make them.
        Gstr1ExceptionsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            CellTemplate = new FuncDataTemplate<ElraTro.Desktop.App.ViewModels.Gstr1ExceptionRow>((_, _) => BuildGstr1ExceptionActions()),
        });
        EInvoiceGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "JSON",
            CellTemplate = new FuncDataTemplate<BranoRel.Application.Features.Compliance.Dtos.EInvoiceRecordDto>((_, _) => BuildEInvoiceJsonButton()),
        });
        // Waiting for Loaded lets DataContext be set; any other context type skips initialization.
        Loaded += async (s, e) =>
        {
            if (DataContext is ElraTro.Desktop.App.ViewModels.ComplianceHubViewModel vm)
                await vm.InitializeAsync();
        };
    }
}
