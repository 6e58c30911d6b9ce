/*
 * Supplies one shared template that shows a setup wizard view model as a text block displaying its
 * status message.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    public partial class SetupWizardView
    {
        /// <summary>
        /// The lambda's arguments go unused; the text binds to StatusMessage on the TextBlock's
        /// DataContext, not the passed view model.
        /// </summary>
        private static readonly FuncDataTemplate<SetupWizardViewModel> StatusMessageTemplate =
            new FuncDataTemplate<SetupWizardViewModel>((viewModel, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(SetupWizardViewModel.StatusMessage))
            });
    }
}
