using Avalonia.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class SetupWizardView : UserControl
{
/// <summary>
/// Layout only; the wizard's behaviour is supplied elsewhere.
/// </summary>
public SetupWizardView()
{
// Must run first so the AXAML-declared controls exist.
InitializeComponent();
// The status line under the steps is the shared status template.
StatusHost.ContentTemplate = StatusMessageTemplate;
}
}
