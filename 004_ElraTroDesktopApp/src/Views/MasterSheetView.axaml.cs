/*
 * Rebuilds an Avalonia data grid's columns from the field list of whatever view model becomes the
 * data context. The view tracks one view model at a time and moves its ColumnsChanged subscription
 * on each context change. Build then lays out a state column, one text column per field and a
 * trailing problem column before rebinding the rows.
 */
#pragma warning disable 1591

namespace ElraTro.Desktop.App.Views
{
    using System;
    using Avalonia.Controls;

    public partial class MasterSheetView : UserControl
    {
        private global::ElraTro.Desktop.App.ViewModels.MasterSheetViewModel _vm;

        public MasterSheetView()
        {
            this.InitializeComponent();
            this.DataContextChanged += (_, _) =>
            {
                // Unhooking the previous view model first stops it from rebuilding this grid after
                // the context has moved on.
                if (_vm != null)
                    _vm.ColumnsChanged -= Build;

                // A context of any other type leaves _vm null, so no build runs.
                _vm = DataContext as ElraTro.Desktop.App.ViewModels.MasterSheetViewModel;
                if (_vm != null)
                {
                    _vm.ColumnsChanged += Build;
                    Build();
                }
            };
        }

        private void Build()
        {
            var grid = this.FindControl<ElraTro.Desktop.App.Controls.ErpGrid>("SheetGrid");
            if (grid == null || _vm is null) return;

            // Rows are detached before columns are cleared and only reattached at the end, once
            // every column exists.
            grid.ItemsSource = null;
            grid.Columns.Clear();
            grid.GridId = "MasterSheet_" + _vm.Kind.Key;

            // non-editable state column
            grid.Columns.Add(new Avalonia.Controls.DataGridTextColumn
            {
                Header = "",
                Tag = "State",
                IsReadOnly = true,
                Width = new Avalonia.Controls.DataGridLength(34),
                Binding = new Avalonia.Data.Binding("Marker")
            });

            for (var i = 0; i < _vm.Fields.Count; i++)
            {
                var f = _vm.Fields[i];
                // A label containing "reference only", in any letter case, gives a read-only
                // column with a one-way binding.
                var readOnly = f.Label.Contains("reference only", StringComparison.OrdinalIgnoreCase);
                // Column i binds to Cells[i], so field order must match each row's cell order. The
                // first column is 240 wide; a 10-character label gives 10*8+30 = 110, clamped to
                // 90–220.
                var column = new Avalonia.Controls.DataGridTextColumn
                {
                    Header = new Avalonia.Controls.TextBlock { Text = f.IsRequired ? f.Label + " *" : f.Label },
                    Tag = f.Label,
                    IsReadOnly = readOnly,
                    Binding = new Avalonia.Data.Binding($"Cells[{i}].Value") { Mode = readOnly ? Avalonia.Data.BindingMode.OneWay : Avalonia.Data.BindingMode.TwoWay },
                    Width = new Avalonia.Controls.DataGridLength(i == 0 ? 240 : Math.Clamp(f.Label.Length * 8 + 30, 90, 220))
                };
                if (!string.IsNullOrWhiteSpace(f.Description))
                    Avalonia.Controls.ToolTip.SetTip(column.Header as Avalonia.Controls.TextBlock, f.Description);
                grid.Columns.Add(column);
            }

            // read-only problem column at the end
            grid.Columns.Add(new Avalonia.Controls.DataGridTextColumn
            {
                Header = "Problem",
                Tag = "Problem",
                IsReadOnly = true,
                Width = new Avalonia.Controls.DataGridLength(260),
                Binding = new Avalonia.Data.Binding("Problem")
            });
            grid.ItemsSource = _vm.Rows;
            grid.InitializeLayout();
        }
    }
}
