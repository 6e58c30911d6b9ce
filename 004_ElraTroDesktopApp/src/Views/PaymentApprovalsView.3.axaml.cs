using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class PaymentApprovalsView : UserControl
{
}
