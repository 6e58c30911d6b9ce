using System;
using Avalonia.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    /// <summary>
    /// The Daily Production screen – a quick-entry grid of per-finished-item
    /// quantities for a chosen day, and a monthly matrix overview that can be
    /// opened to correct any existing day. All the data work happens in the
    /// view-model; this code-behind is limited to the UI plumbing the XAML
    /// cannot express directly: binding the matrix's generated item columns to
    /// the view-model's live collections once it has been rebuilt.
    /// </summary>
    public partial class DailyProductionView : UserControl
    {
        private DailyProductionViewModel? _vm;

        public DailyProductionView()
        {
            InitializeComponent();

            DataContextChanged += (_, _) =>
            {
                // Unhook from the previous view-model first; otherwise an old one would keep
                // rebuilding this grid whenever its matrix changes.
                if (_vm != null) _vm.MatrixRebuilt -= BuildMatrix;

                _vm = DataContext as DailyProductionViewModel;
                if (_vm != null)
                {
                    _vm.MatrixRebuilt += BuildMatrix;
                    BuildMatrix();
                }
            };
        }

        /// <summary>
        /// (Re)build the monthly matrix: a read-only date column followed by
        /// one editable column per finished item and a read-only day-total
        /// column, cell content bound positionally to each row's Cells.
        /// </summary>
        private void BuildMatrix()
        {
            var grid = this.FindControl<ElraTro.Desktop.App.Controls.ErpGrid>("MatrixGrid");
            if (grid == null || _vm == null) return;

            // Reset the source first so rebuilding the column list on an
            // already-bound grid doesn't leave it in a half-rebuilt state.
            grid.ItemsSource = null;
            grid.Columns.Clear();
            // The grid id includes the item-column count, so a month with a different number of
            // items gets its own saved layout instead of reusing one whose column list no longer
            // matches.
            grid.GridId = $"ProductionMatrix_{_vm.MatrixColumns.Count}";

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Date", Tag = "Date",
                Binding = new Avalonia.Data.Binding("DateLabel"),
                IsReadOnly = true, Width = new DataGridLength(120)
            });

            // Column index i must match each row's Cells order, since the binding path addresses
            // Cells[i] by position rather than by item.
            for (int i = 0; i < _vm.MatrixColumns.Count; i++)
            {
                var col = _vm.MatrixColumns[i];
                // Header falls back to the item name when no short code is set. Width is 8 per
                // character plus 30, held between 90 and 180: a 5-character code gives 70, raised
                // to 90.
                var name = string.IsNullOrWhiteSpace(col.ShortCode) ? col.ItemName : col.ShortCode;
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = name, Tag = name,
                    Binding = new Avalonia.Data.Binding($"Cells[{i}].Quantity") { Mode = Avalonia.Data.BindingMode.TwoWay },
                    Width = new DataGridLength(Math.Max(90, Math.Min(180, name.Length * 8 + 30)))
                });
            }

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Day Total", Tag = "Day Total",
                Binding = new Avalonia.Data.Binding("Total") { StringFormat = "{0:#,##0.##}" },
                IsReadOnly = true, Width = new DataGridLength(110)
            });

            // Rows are attached only after every column exists, so the grid never renders a row
            // against a partial column set.
            grid.ItemsSource = _vm.MatrixRows;
            grid.InitializeLayout();
        }
    }
}
