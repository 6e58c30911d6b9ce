/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class OnboardingWizardView : UserControl
{
    public OnboardingWizardView()
    {
        InitializeComponent(true);
    }
}
