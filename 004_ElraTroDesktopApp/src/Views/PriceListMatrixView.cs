/*
 * Rebuilds the price matrix grid whenever the view model's slab list changes: fixed read-only item
 * columns come first, then one editable rate column per slab. The constructor moves the
 * ColumnsChanged subscription to each new view model so that only the current one drives rebuilds.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    public partial class PriceListMatrixView : UserControl
    {
        private PriceListMatrixViewModel? _vm;
        public PriceListMatrixView()
        {
            InitializeComponent();
            // Unhooking the old view model first keeps a replaced one from triggering rebuilds.
            DataContextChanged += (_, _) => { if (_vm != null) _vm.ColumnsChanged -= BuildMatrix; _vm = DataContext as PriceListMatrixViewModel; if (_vm != null) { _vm.ColumnsChanged += BuildMatrix; BuildMatrix(); } };
        }
        private void BuildMatrix()
        {
            var grid = this.FindControl<ErpGrid>("MatrixGrid"); if (grid == null || _vm == null) return;
            // Rows are detached here and set again only after every column exists.
            grid.ItemsSource = null; grid.Columns.Clear();
            // Slabs A and B give PriceSlabMatrix_A|B, so each slab set gets its own grid id.
            grid.GridId = "PriceSlabMatrix_" + string.Join("|", _vm.Slabs);
            grid.Columns.Add(Col("★", nameof(PriceMatrixRow.FavoriteGlyph), 36));
            grid.Columns.Add(Col("Item", nameof(PriceMatrixRow.Name), 270));
            grid.Columns.Add(Col("Code", nameof(PriceMatrixRow.Sku), 100));
            grid.Columns.Add(Col("Group", nameof(PriceMatrixRow.GroupName), 140));
            grid.Columns.Add(Col("Stock", nameof(PriceMatrixRow.StockText), 150));
            grid.Columns.Add(Col("Base Rate", nameof(PriceMatrixRow.BaseRate), 115, format: "{0:N2}"));
            for (int i = 0; i < _vm.Slabs.Count; i++)
            {
                var slab = _vm.Slabs[i];
                // Column i binds two-way to Cells[i].Rate, so each row's Cells must follow the
                // order of Slabs. Width is length×8+30, clamped to 95–170: a 5-character slab
                // gives 70, which is raised to 95.
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = slab, Tag = "Slab " + slab,
                    Binding = new Binding($"Cells[{i}].Rate", BindingMode.Default) { Mode = BindingMode.TwoWay, StringFormat = "{0:0.00}" },
                    Width = new DataGridLength(Math.Max(95, Math.Min(170, slab.Length * 8 + 30)))
                });
            }
            grid.ItemsSource = _vm.Rows;
            grid.InitializeLayout();
        }
        internal static DataGridTextColumn Col(string header, string path, double width, string? format = null)
        {
            return new DataGridTextColumn { Header = header, Tag = header, IsReadOnly = true, Width = new DataGridLength(width), Binding = new Binding(path) { StringFormat = format } };
        }
    }
}
