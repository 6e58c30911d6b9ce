using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElraTro.Desktop.App.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class PaymentApprovalsView : UserControl
{
}
