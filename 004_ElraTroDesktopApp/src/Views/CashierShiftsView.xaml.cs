using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;

namespace ElraTro.Desktop.App.Views;

public partial class CashierShiftsView : UserControl
{
}
