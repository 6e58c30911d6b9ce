/*
 * ErpGrid is a DataGrid that saves and restores each grid's layout: column widths, visibility,
 * display order, alignment and row height. The layout is stored in a settings store under
 * "elratro.grid." plus an effective grid id. Restore runs when the grid is attached to the visual
 * tree, and again for columns added after initialization. User edits such as resizing, hiding and
 * reordering go through TriggerDebouncedSave, which restarts a 400ms timer. The timer tick,
 * FlushPendingSave or detaching then writes the layout, while the _isRestoring flag keeps the
 * grid's own changes from being saved. A trailing spacer column carries a glyph that opens a
 * column chooser. Right-clicking a header opens a menu, Shift+wheel scrolls sideways, and Enter
 * moves the selection down.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.Core.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Controls
{
    public class ErpGrid : DataGrid
    {
        /// <summary>
        /// When true (the default), OnKeyDown makes a plain Enter advance the selected row instead
        /// of leaving it to the base grid.
        /// </summary>
        public static readonly StyledProperty<bool> EnableTallyNavigationProperty =
            AvaloniaProperty.Register<ErpGrid, bool>(nameof(EnableTallyNavigation), defaultValue: true);

        public bool EnableTallyNavigation
        {
            get => GetValue(EnableTallyNavigationProperty);
            set => SetValue(EnableTallyNavigationProperty, value);
        }

        /// <summary>
        /// Explicit id for the settings key; GetEffectiveGridId prefers it over Name and over a
        /// derived column signature.
        /// </summary>
        public static readonly StyledProperty<string?> GridIdProperty =
            AvaloniaProperty.Register<ErpGrid, string?>(nameof(GridId));

        public string? GridId
        {
            get => GetValue(GridIdProperty);
            set => SetValue(GridIdProperty, value);
        }

        /// <summary>
        /// Gates RestoreGridLayout, SaveGridLayout, TriggerDebouncedSave and the column property
        /// handler; ResetGridLayout does not check it and still removes the stored entry.
        /// </summary>
        public static readonly StyledProperty<bool> EnablePersistenceProperty =
            AvaloniaProperty.Register<ErpGrid, bool>(nameof(EnablePersistence), defaultValue: true);

        public bool EnablePersistence
        {
            get => GetValue(EnablePersistenceProperty);
            set => SetValue(EnablePersistenceProperty, value);
        }

        /// <summary>
        /// Prefix joined to the effective grid id to form the store key, so a grid with GridId
        /// "Orders" is stored under "elratro.grid.Orders".
        /// </summary>
        private const string GridStoreKey = "elratro.grid.";

        /// <summary>
        /// Restarted by every TriggerDebouncedSave, so a burst of resize events 100ms apart
        /// produces a single save 400ms after the last one.
        /// </summary>
        private readonly DispatcherTimer _saveDebounceTimer;
        /// <summary>
        /// Set while code itself applies widths, visibility, order or row height, so the resulting
        /// property-change events are not saved as user edits.
        /// </summary>
        private bool _isRestoring;
        /// <summary>
        /// Stays false until InitializeLayout has done its first restore; after that, column
        /// additions schedule another restore.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Snapshot of the layout as first built for the current column set; ResetGridLayout
        /// returns the grid to it. It stays null until columns exist.
        /// </summary>
        private ErpGridLayoutState? _defaultState;
        /// <summary>
        /// Cached store, resolved lazily by GetSettingsStore on first use.
        /// </summary>
        private ISettingsStore? _settings;

        /// <summary>
        /// The constructor only sets grid options and wires the timer and column events; reading
        /// and applying saved layout waits for OnAttachedToVisualTree.
        /// </summary>
        public ErpGrid()
        {
            CanUserResizeColumns = true;
            CanUserSortColumns = true;
            CanUserReorderColumns = true;
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            HeadersVisibility = DataGridHeadersVisibility.Column;

            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;

            _saveDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            _saveDebounceTimer.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire once per burst instead of repeating every
                // 400ms.
                _saveDebounceTimer.Stop();
                SaveGridLayout();
                // Cleared after the save so that FlushPendingSave and detaching do not write the
                // same layout again.
                _dirty = false;
            };

            // Every column added later passes through OnColumnsCollectionChanged, which hooks its
            // property changes and queues spacer placement.
            Columns.CollectionChanged += OnColumnsCollectionChanged;

            // A reorder changes DisplayIndex, which OnColumnPropertyChanged does not watch, so it
            // is saved here; the spacer is re-queued in case the move displaced it from the end.
            ColumnReordered += (_, _) =>
            {
                TriggerDebouncedSave();
                QueueEnsureSpacer();
            };
        }


        /// <summary>
        /// Tag that marks the filler column; every loop that reads or writes layout skips columns
        /// carrying it.
        /// </summary>
        public const string SpacerTag = "__erp_spacer";
        /// <summary>
        /// Created once and reused; EnsureSpacerAndMinWidths adds it to Columns or removes it.
        /// </summary>
        private DataGridTextColumn? _spacer;
        /// <summary>
        /// Folds repeated QueueEnsureSpacer calls into one dispatcher post.
        /// </summary>
        private bool _spacerQueued;
        /// <summary>
        /// Counts the retries FreezeStarColumns has posted while the grid is not yet measured;
        /// capped at 20.
        /// </summary>
        private int _freezeAttempts;
        /// <summary>
        /// True while a change is waiting for the debounced save.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Column signature at the last CaptureDefaultState, so defaults are recaptured only when
        /// the set of column titles changes.
        /// </summary>
        private string? _defaultSignature;

        /// <summary>
        /// Makes the control pick up the styles and template defined for DataGrid rather than for
        /// its own type.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(DataGrid);

        /// <summary>True for the filler glyph column (not a real data column).</summary>
        public static bool IsSpacer(DataGridColumn c) => c.Tag is string t && t == SpacerTag;

        /// <summary>
        /// Columns without the spacer, evaluated afresh on each access.
        /// </summary>
        private IEnumerable<DataGridColumn> RealColumns => Columns.Where(c => !IsSpacer(c));

        /// <summary>
        /// Used to keep the user from hiding the last visible data column.
        /// </summary>
        private int VisibleRealCount => Columns.Count(c => c.IsVisible && !IsSpacer(c));

        // Converts visible star columns to fixed pixel widths once they have been measured,
        // leaving room for the trailing spacer column.
        private void FreezeStarColumns()
        {
            var stars = RealColumns.Where(c => c.IsVisible && c.Width.IsStar).ToList();
            if (stars.Count == 0)
            {
                _freezeAttempts = 0;
                return;
            }

            // If the grid or any star column has no measured width yet, the method retries at
            // Background priority. After 20 posted retries, unmeasured calls return without
            // posting; the counter resets only when there are no star columns or a freeze
            // succeeds.
            if (Bounds.Width <= 0 || stars.Any(c => c.ActualWidth <= 0))
            {
                if (_freezeAttempts++ < 20)
                    Dispatcher.UIThread.Post(FreezeStarColumns, DispatcherPriority.Background);
                return;
            }

            _freezeAttempts = 0;
            // The previous flag value is restored afterwards, so an outer restore that is already
            // running keeps _isRestoring set.
            bool wasRestoring = _isRestoring;
            _isRestoring = true;
            try
            {
                // In total 18 pixels are taken from the star columns, split evenly. With 3 star
                // columns each gives up 6px, so a column measured at 206px becomes 200px, but none
                // goes below its MinWidth.
                double share = 18.0 / stars.Count;
                foreach (var col in stars)
                {
                    col.Width = new DataGridLength(
                        Math.Round(Math.Max(col.ActualWidth - share, col.MinWidth), MidpointRounding.AwayFromZero),
                        DataGridLengthUnitType.Pixel);
                }
            }
            finally
            {
                _isRestoring = wasRestoring;
            }
        }

        /// <summary>
        /// Posts EnsureSpacerAndMinWidths at Loaded priority so it runs after the current change
        /// has been laid out; calls made before it runs share that one post.
        /// </summary>
        private void QueueEnsureSpacer()
        {
            if (_spacerQueued) return;
            _spacerQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                // Cleared before the work runs, so a column change made during
                // EnsureSpacerAndMinWidths can queue another pass.
                _spacerQueued = false;
                EnsureSpacerAndMinWidths();
            }, DispatcherPriority.Loaded);
        }

        private void EnsureSpacerAndMinWidths()
        {
            var real = RealColumns.ToList();
            // With no data columns the spacer is removed, so an empty grid shows no lone glyph
            // column.
            if (real.Count == 0)
            {
                if (_spacer != null && Columns.Contains(_spacer))
                    Columns.Remove(_spacer);
                return;
            }

            foreach (var col in real)
            {
                if (!col.Width.IsStar) continue;
                // The floor is 7.2px per title character plus 34px, clamped to 80–260. "Amount" (6
                // characters) gives 77.2, raised to 80; a 40-character title gives 322, capped at
                // 260. Only star columns get the floor, and a larger existing MinWidth is kept.
                double minWidth = Math.Clamp(GetColumnTitle(col).Length * 7.2 + 34, 80, 260);
                if (col.MinWidth < minWidth)
                    col.MinWidth = minWidth;
            }

            _spacer ??= new DataGridTextColumn
            {
                Tag = SpacerTag,
                Header = ColumnsGlyph(),
                IsReadOnly = true,
                CanUserResize = false,
                CanUserReorder = false,
                CanUserSort = false,
                Width = new DataGridLength(24),
                MinWidth = 24
            };

            // Freezing runs after the minimum widths are raised, so the pixel widths it sets
            // respect them, and before the spacer is moved to the end.
            FreezeStarColumns();

            // The spacer must be last in the Columns collection; a column added after it pushes it
            // back, so it is removed and appended again.
            int index = Columns.IndexOf(_spacer);
            if (index < 0)
            {
                Columns.Add(_spacer);
            }
            else if (index != Columns.Count - 1)
            {
                Columns.RemoveAt(index);
                Columns.Add(_spacer);
            }

            _spacer.IsVisible = true;
            // Display order can differ from collection order after a user reorder, so DisplayIndex
            // is forced to the end separately.
            if (_spacer.DisplayIndex != Columns.Count - 1)
            {
                try
                {
                    _spacer.DisplayIndex = Columns.Count - 1;
                }
                catch
                {
                    // The grid may refuse the index while it is still laying out.
                }
            }
        }

        /// <summary>
        /// Builds the spacer header: a transparent border stretched over the whole header cell, so
        /// a press anywhere on it counts, with a centred glyph inside.
        /// </summary>
        private Control ColumnsGlyph()
        {
            var glyph = new Border
            {
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = new TextBlock
                {
                    Text = "▥",
                    FontSize = 13,
                    Foreground = Brush.Parse("#64748B"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            ToolTip.SetTip(glyph, "Show / hide columns, row density, reset layout");
            glyph.PointerPressed += (_, e) =>
            {
                // Only a left-button press opens the chooser; marking the event handled stops it
                // from going on to the header's own press handling.
                if (!e.GetCurrentPoint(glyph).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                OpenColumnChooser(glyph);
            };
            return glyph;
        }

        /// <summary>
        /// Resolves ISettingsStore from App.Services once. If there is no container or no
        /// registration, or resolving throws, a LocalSettingsStore is created instead, and either
        /// one is cached in _settings.
        /// </summary>
        private ISettingsStore GetSettingsStore()
        {
            if (_settings != null) return _settings;

            try
            {
                if (App.Services != null)
                    _settings = App.Services.GetService<ISettingsStore>();
            }
            catch
            {
                // Fall back to the local store below.
            }

            _settings ??= new LocalSettingsStore();
            return _settings;
        }

        public string GetEffectiveGridId()
        {
            // Key resolution order is GridId, then Name, then the type name of the nearest
            // UserControl or Window plus the column signature. Without an ancestor the result is
            // "ErpGrid_" plus the signature. The derived forms change when column titles change,
            // and the layout stored under the old key is then not found.
            if (!string.IsNullOrWhiteSpace(GridId)) return GridId!;
            if (!string.IsNullOrWhiteSpace(Name)) return Name!;

            string signature = ColumnSignature();
            Visual? host = (Visual?)this.FindAncestorOfType<UserControl>() ?? this.FindAncestorOfType<Window>();
            if (host != null) return host.GetType().Name + "_ErpGrid_" + signature;
            return "ErpGrid_" + signature;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // InitializeLayout runs on every attach, so a grid that is detached and attached again
            // re-reads its saved layout.
            base.OnAttachedToVisualTree(e);
            InitializeLayout();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Flush a debounced layout change before the visual tree goes away, so the last
            // move/resize change isn't lost if the window/tab closes within the 400ms
            // debounce window.
            if (_dirty) SaveGridLayout();
            base.OnDetachedFromVisualTree(e);
        }

        private void OnColumnsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                // Only newly added data columns are hooked here; the spacer has no layout to
                // persist.
                foreach (DataGridColumn col in e.NewItems)
                {
                    if (IsSpacer(col)) continue;
                    AttachColumn(col);
                }
            }

            // Adding only the spacer does not queue another spacer pass, since that pass is what
            // added it; any other change, including removals, queues one.
            if (!(e.NewItems?.Count == 1 && e.NewItems[0] is DataGridColumn spacer && IsSpacer(spacer)))
                QueueEnsureSpacer();

            if (_isInitialized)
            {
                // Before initialization, InitializeLayout does the first restore; after it,
                // columns added at runtime get their saved state once the grid has loaded them.
                Dispatcher.UIThread.Post(RestoreGridLayout, DispatcherPriority.Loaded);
            }
        }

        private void AttachColumn(DataGridColumn col)
        {
            // Removing the handler before adding it keeps a column attached twice, at init and on
            // a collection change, from firing the handler twice per change.
            col.PropertyChanged -= OnColumnPropertyChanged;
            col.PropertyChanged += OnColumnPropertyChanged;
            AlignNumericHeader(col);
        }

        // ---- Cell/header text alignment (display-only) ------------------------------
        // Alignment is carried by an "al-l" / "al-c" / "al-r" class in CellStyleClasses.
        // Columns marked "num" get a right-aligned plain-string header.
        private static readonly string[] AlignClasses = { "al-l", "al-c", "al-r" };

        /// <summary>
        /// Reads the override back from the column's classes, checking left, centre and then right;
        /// null means no override. Used when saving and for the checkmark in the header menu.
        /// </summary>
        public static string? AlignmentOf(DataGridColumn col) =>
            col.CellStyleClasses.Contains("al-l") ? "Left"
            : col.CellStyleClasses.Contains("al-c") ? "Center"
            : col.CellStyleClasses.Contains("al-r") ? "Right"
            : null;

        public void ApplyAlignment(DataGridColumn col, string? align)
        {
            // A null or unknown name maps to no class, so every alignment class is removed and the
            // column returns to its default look.
            var wanted = align switch
            {
                "Left" => "al-l",
                "Center" => "al-c",
                "Right" => "al-r",
                _ => null
            };
            foreach (var existing in AlignClasses)
                if (existing != wanted) col.CellStyleClasses.Remove(existing);
            if (wanted != null && !col.CellStyleClasses.Contains(wanted))
                col.CellStyleClasses.Add(wanted);

            // Header: string-content columns get a real TextBlock so the header text can
            // be aligned. Custom headers are left untouched.
            string? title = col.Header switch
            {
                string s when !string.IsNullOrWhiteSpace(s) => s,
                TextBlock tb when col.Tag is string => tb.Text,
                _ => null
            };
            if (title != null)
            {
                bool num = col.CellStyleClasses.Contains("num");
                // Without an explicit alignment, "num" columns default to right and others to
                // left. A plain string header is replaced with a TextBlock only when the result is
                // not Left, so default-left headers stay plain strings.
                var ta = align switch
                {
                    "Left" => TextAlignment.Left,
                    "Center" => TextAlignment.Center,
                    "Right" => TextAlignment.Right,
                    _ => (num ? TextAlignment.Right : TextAlignment.Left)
                };
                if (col.Header is TextBlock hb) { hb.TextAlignment = ta; }
                else if (ta != TextAlignment.Left)
                {
                    // Tag keeps the original title, so GetColumnTitle and the column key stay the
                    // same after the header becomes a TextBlock.
                    col.Tag ??= title;
                    col.Header = new TextBlock
                    {
                        Text = title,
                        TextAlignment = ta,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        TextWrapping = TextWrapping.Wrap,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxLines = 2
                    };
                }
            }

            // Cells are built lazily, so already-materialised cells need the class too.
            var prop = OwningColumnProperty;
            if (prop == null) return; // reflection unavailable: newly-built cells still align.
            foreach (var cell in this.GetVisualDescendants().OfType<DataGridCell>())
            {
                // Cells are matched to the column by reference through the reflected OwningColumn,
                // so only this column's cells change.
                if (prop.GetValue(cell) != col) continue;
                foreach (var existing in AlignClasses)
                    if (existing != wanted) cell.Classes.Remove(existing);
                if (wanted != null && !cell.Classes.Contains(wanted))
                    cell.Classes.Add(wanted);
            }
        }

        /// <summary>
        /// Looked up once for the type, including non-public members; it is null if DataGridCell
        /// has no such property.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo? OwningColumnProperty =
            typeof(DataGridCell).GetProperty(
                "OwningColumn",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// For a "num" column with a non-blank string header, stores the title in Tag unless Tag is
        /// already set and swaps in a right-aligned TextBlock that wraps to at most two lines. An
        /// already wrapped header is no longer a string, so a second call does nothing.
        /// </summary>
        public static void AlignNumericHeader(DataGridColumn col)
        {
            if (!col.CellStyleClasses.Contains("num") || col.Header is not string s
                || string.IsNullOrWhiteSpace(s)) return;
            col.Tag ??= s;
            col.Header = new TextBlock
            {
                Text = s,
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 2
            };
        }

        /// <summary>
        /// Only Width and IsVisible changes are saved from here; reorders arrive through
        /// ColumnReordered instead.
        /// </summary>
        private void OnColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isRestoring || !EnablePersistence) return;

            // A pixel width moving from 120.2 to 120.6 is ignored, while 120 to 121, or any change
            // between pixel and star units, is saved.
            if (e.Property == DataGridColumn.WidthProperty)
            {
                // Width changes of less than half a pixel in the same unit are measuring
                // noise, not a user resize, and are not saved.
                if (e.OldValue is DataGridLength oldLen && e.NewValue is DataGridLength newLen
                    && oldLen.UnitType == newLen.UnitType
                    && Math.Abs(oldLen.Value - newLen.Value) < 0.5)
                {
                    return;
                }
                TriggerDebouncedSave();
            }
            else if (e.Property == DataGridColumn.IsVisibleProperty)
            {
                // A visibility change also re-queues the spacer pass so the spacer stays last and
                // star widths are frozen again.
                TriggerDebouncedSave();
                QueueEnsureSpacer();
            }
        }

        /// <summary>
        /// Writes a pending change at once instead of waiting for the timer; does nothing when no
        /// change is pending.
        /// </summary>
        public void FlushPendingSave()
        {
            if (!_dirty) return;
            _saveDebounceTimer.Stop();
            SaveGridLayout();
            _dirty = false;
        }

        /// <summary>
        /// Ignored during restores and when persistence is off; otherwise marks the grid dirty and
        /// restarts the 400ms countdown.
        /// </summary>
        public void TriggerDebouncedSave()
        {
            if (_isRestoring || !EnablePersistence) return;
            _dirty = true;
            _saveDebounceTimer.Stop();
            _saveDebounceTimer.Start();
        }

        private void CaptureDefaultState()
        {
            // Records the layout for the current column set as the reset target. Star columns keep
            // their star value, and width is the declared pixel width, else the measured width,
            // else null. Alignment is not recorded, so a reset clears alignment overrides.
            if (Columns.Count == 0) return;
            var signature = ColumnSignature();
            // The same signature means the same titles in the same collection order, so the first
            // snapshot for that set is kept.
            if (_defaultState != null && _defaultSignature == signature) return;
            _defaultSignature = signature;

            _defaultState = new ErpGridLayoutState
            {
                RowHeight = RowHeight,
                Columns = new()
            };

            for (int i = 0; i < Columns.Count; i++)
            {
                var col = Columns[i];
                if (IsSpacer(col)) continue;

                string key = GetColumnKey(col, i);

                _defaultState.Columns[key] = new ErpGridColumnState
                {
                    Header = GetColumnTitle(col),
                    Width = col.Width.IsAbsolute ? col.Width.Value : (col.ActualWidth > 0 ? col.ActualWidth : null),
                    IsStar = col.Width.IsStar,
                    StarValue = col.Width.IsStar ? col.Width.Value : 1,
                    IsVisible = col.IsVisible,
                    DisplayIndex = col.DisplayIndex
                };
            }
        }

        private static string GetColumnKey(DataGridColumn col, int index)
        {
            // Columns without a readable title fall back to a positional key.
            string title = GetColumnTitle(col);
            if (!string.IsNullOrWhiteSpace(title)) return title;
            return $"Col_{index}";
        }

        public static string GetColumnTitle(DataGridColumn col)
        {
            // Tag takes precedence over the header, so a column keeps a stable key even when its
            // visible header is replaced or reworded.
            if (col.Tag is string explicitKey && !string.IsNullOrWhiteSpace(explicitKey))
                return explicitKey.Trim();

            return col.Header switch
            {
                string s when !string.IsNullOrWhiteSpace(s) => s.Trim(),
                TextBlock tb when !string.IsNullOrWhiteSpace(tb.Text) => tb.Text.Replace('\n', ' ').Trim(),
                ContentControl { Content: string hs } when !string.IsNullOrWhiteSpace(hs) => hs.Trim(),
                _ => string.Empty
            };
        }

        private string ColumnSignature()
        {
            unchecked
            {
                // Starting at 17, each character of each non-spacer key, in collection order, does
                // hash*31+char, wrapping on overflow under unchecked. The result is formatted as
                // eight lowercase hex digits of the unsigned value. Renaming or reordering the
                // collection changes it; changing display order does not.
                int hash = 17;
                for (int i = 0; i < Columns.Count; i++)
                {
                    if (IsSpacer(Columns[i])) continue;
                    string key = GetColumnKey(Columns[i], i);
                    foreach (char ch in key) hash = (hash * 31) + ch;
                }
                return ((uint)hash).ToString("x8");
            }
        }

        public void InitializeLayout()
        {
            // Defaults are captured before the restore, so a reset returns to the layout as built
            // rather than the saved one. Handlers are attached next, then the saved state is
            // applied, and only then is the grid marked initialized so that later column additions
            // restore too.
            CaptureDefaultState();
            foreach (var col in Columns)
            {
                if (IsSpacer(col)) continue;
                AttachColumn(col);
            }

            RestoreGridLayout();
            _isInitialized = true;
            QueueEnsureSpacer();
        }

        /// <summary>
        /// Applies the saved column state. Each entry is applied independently: an unknown
        /// key or a too-small width leaves that one column on its design-time default.
        /// </summary>
        public void RestoreGridLayout()
        {
            // A call made while a restore is already running returns at once.
            if (!EnablePersistence || _isRestoring) return;

            ISettingsStore settings = GetSettingsStore();
            string key = GridStoreKey + GetEffectiveGridId();
            ErpGridLayoutState? state = settings.Get<ErpGridLayoutState?>(key, null);
            // A missing entry, or one with no columns, leaves every column on its current layout.
            if (state is null || state.Columns is null || state.Columns.Count == 0) return;

            _isRestoring = true;
            try
            {
                // Saved row heights outside 18–120 px are ignored, and the current height is kept.
                if (state.RowHeight.HasValue && state.RowHeight.Value >= 18 && state.RowHeight.Value <= 120)
                {
                    RowHeight = state.RowHeight.Value;
                }

                // Collect first, then apply the move in one pass, since moving a column
                // changes the index of every column after it.
                var order = new List<(DataGridColumn Col, int Target)>();

                for (int i = 0; i < Columns.Count; i++)
                {
                    var col = Columns[i];
                    if (IsSpacer(col)) continue;

                    string colKey = GetColumnKey(col, i);
                    if (!state.Columns.TryGetValue(colKey, out ErpGridColumnState? saved) || saved is null)
                        continue;

                    // Only non-negative saved positions are queued; the moves are applied together
                    // after widths and visibility.
                    if (saved.DisplayIndex >= 0) order.Add((col, saved.DisplayIndex));

                    // Widths under 20px are skipped. Star columns get their saved proportion back;
                    // a star column whose StarValue is not positive falls back to its saved pixel
                    // width.
                    if (saved.Width.HasValue && saved.Width.Value >= 20)
                    {
                        // Star columns store their proportion.
                        col.Width = saved.IsStar && saved.StarValue > 0
                            ? new DataGridLength(saved.StarValue, DataGridLengthUnitType.Star)
                            : new DataGridLength(saved.Width.Value, DataGridLengthUnitType.Pixel);
                    }

                    // Visibility and alignment are applied even when the width was skipped.
                    col.IsVisible = saved.IsVisible;
                    ApplyAlignment(col, saved.Align);
                }

                ApplyDisplayOrder(order);
            }
            catch
            {
                // Layout restore is best-effort.
            }
            finally
            {
                _isRestoring = false;
            }
        }

        // Places the saved columns in order, taking frozen columns at the front into account.
        internal void ApplyDisplayOrder(List<(DataGridColumn Col, int Target)> order)
        {
            int real = RealColumns.Count();
            // A negative FrozenColumnCount is treated as zero.
            int frozen = Math.Max(0, FrozenColumnCount);

            foreach (var (col, index) in ColumnOrder.PlacementSequence(order, frozen, real))
            {
                // Non-reorderable columns inside the frozen block stay put.
                if (!col.CanUserReorder && col.DisplayIndex < frozen) continue;
                // Skipping an unchanged index avoids needless reorder work.
                if (col.DisplayIndex == index) continue;

                try
                {
                    col.DisplayIndex = index;
                }
                catch
                {
                    // One column refusing its index never aborts the rest.
                }
            }
        }

        /// <summary>
        /// Snapshots every data column into a fresh state and stores it under the grid's key;
        /// skipped during restores, when persistence is off or when there are no columns.
        /// </summary>
        public void SaveGridLayout()
        {
            if (!EnablePersistence || _isRestoring || Columns.Count == 0) return;

            ISettingsStore settings = GetSettingsStore();
            string key = GridStoreKey + GetEffectiveGridId();

            try
            {
                var state = new ErpGridLayoutState
                {
                    RowHeight = double.IsNaN(RowHeight) || RowHeight <= 0 ? null : RowHeight,
                    Columns = new()
                };

                for (int i = 0; i < Columns.Count; i++)
                {
                    var col = Columns[i];
                    if (IsSpacer(col)) continue;

                    string colKey = GetColumnKey(col, i);
                    double? width = null;
                    // Width prefers the measured width rounded to 0.1px, so 153.27 becomes 153.3,
                    // then a declared pixel width; below 20px in both it is null, and restore
                    // keeps the column's default.
                    if (col.ActualWidth >= 20)
                    {
                        width = Math.Round(col.ActualWidth, 1, MidpointRounding.AwayFromZero);
                    }
                    else if (col.Width.IsAbsolute && col.Width.Value >= 20)
                    {
                        width = Math.Round(col.Width.Value, 1, MidpointRounding.AwayFromZero);
                    }

                    state.Columns[colKey] = new ErpGridColumnState
                    {
                        Header = GetColumnTitle(col),
                        Width = width,
                        IsStar = col.Width.IsStar,
                        StarValue = col.Width.IsStar ? col.Width.Value : 1,
                        IsVisible = col.IsVisible,
                        DisplayIndex = col.DisplayIndex,
                        Align = AlignmentOf(col),
                    };
                }

                // The whole layout is written as one value under the grid key.
                settings.Set(key, state);
            }
            catch
            {
                // Layout persistence is best-effort.
            }
        }

        /// <summary>
        /// Wipes the saved layout AND returns the grid to its design-time defaults.
        /// </summary>
        public void ResetGridLayout()
        {
            // Cancel a pending debounced save so it cannot re-persist the layout being reset.
            _saveDebounceTimer.Stop();
            // Clearing _dirty keeps detach and FlushPendingSave from writing the old layout back.
            _dirty = false;

            ISettingsStore settings = GetSettingsStore();
            string key = GridStoreKey + GetEffectiveGridId();
            // The stored entry is removed even when no defaults were captured.
            settings.Remove(key);

            // With no captured defaults, because the grid had no columns when initialized, only
            // the stored entry is cleared.
            if (_defaultState is null) return;

            _isRestoring = true;
            try
            {
                // A null default row height becomes NaN, the grid's automatic height.
                RowHeight = _defaultState.RowHeight ?? double.NaN;

                for (int i = 0; i < Columns.Count; i++)
                {
                    var col = Columns[i];
                    if (IsSpacer(col)) continue;

                    string colKey = GetColumnKey(col, i);
                    if (!_defaultState.Columns.TryGetValue(colKey, out ErpGridColumnState? defaults) || defaults is null)
                        continue;

                    // Star defaults get their star value, or 1 when it is not positive. Pixel
                    // defaults of at least 20px get that width, and anything else becomes Auto.
                    col.Width = defaults.IsStar
                        ? new DataGridLength(defaults.StarValue > 0 ? defaults.StarValue : 1, DataGridLengthUnitType.Star)
                        : (defaults.Width.HasValue && defaults.Width.Value >= 20
                            ? new DataGridLength(defaults.Width.Value, DataGridLengthUnitType.Pixel)
                            : DataGridLength.Auto);
                    col.IsVisible = defaults.IsVisible;
                    ApplyAlignment(col, null);
                    // Default positions are applied column by column in collection order;
                    // out-of-range values are skipped.
                    if (defaults.DisplayIndex >= 0 && defaults.DisplayIndex < Columns.Count)
                        col.DisplayIndex = defaults.DisplayIndex;
                }
            }
            finally
            {
                _isRestoring = false;
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // A right-click inside a column header opens the custom menu and marks the event
            // handled; other right-clicks are left to the base grid.
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            {
                if (e.Source is Visual v && v.FindAncestorOfType<DataGridColumnHeader>() is { } header)
                {
                    e.Handled = true;
                    ShowHeaderContextMenu(header);
                }
            }
        }

        private void ShowHeaderContextMenu(DataGridColumnHeader header)
        {
            // The column is found from the header's DataContext first, and then by matching header
            // content.
            var targetCol = header.DataContext as DataGridColumn
                ?? Columns.FirstOrDefault(c => c.Header != null && Equals(c.Header, header.Content));
            var cm = new ContextMenu();

            // Column-specific items appear only for a column with a readable title; the other
            // items are always offered.
            if (targetCol != null && !string.IsNullOrWhiteSpace(GetColumnTitle(targetCol)))
            {
                var title = GetColumnTitle(targetCol)!;

                var hideSingle = new MenuItem { Header = $"Hide '{title}' Column" };
                // Disabled when this is the only visible data column; the click re-checks, since
                // visibility can change while the menu is open.
                hideSingle.IsEnabled = VisibleRealCount > 1;
                hideSingle.Click += (_, _) =>
                {
                    if (VisibleRealCount <= 1) return;
                    targetCol.IsVisible = false;
                    TriggerDebouncedSave();
                };
                cm.Items.Add(hideSingle);

                var autofitCol = new MenuItem { Header = $"Auto-fit '{title}'" };
                autofitCol.Click += (_, _) =>
                {
                    // Auto sizes the column to its content; the later save records the measured
                    // width as pixels, so a restore brings back a fixed width.
                    targetCol.Width = DataGridLength.Auto;
                    TriggerDebouncedSave();
                };
                cm.Items.Add(autofitCol);

                // Alignment override for just this column (cells + header, display-only).
                var alignParent = new MenuItem { Header = $"Align '{title}'" };
                var current = AlignmentOf(targetCol);
                foreach (var (label, value) in new[] { ("Left", "Left"), ("Centre", "Center"), ("Right", "Right"), ("Default", (string?)null) })
                {
                    // Ordinal comparison with the current override puts a check on the matching
                    // item; "Default" carries null, so it is checked when no alignment class is
                    // set.
                    var alignItem = new MenuItem { Header = (string.Equals(current, value, StringComparison.Ordinal) ? "✓ " : "    ") + label };
                    alignItem.Click += (_, _) =>
                    {
                        ApplyAlignment(targetCol, value);
                        TriggerDebouncedSave();
                    };
                    alignParent.Items.Add(alignItem);
                }
                cm.Items.Add(alignParent);

                cm.Items.Add(new Separator());
            }

            var autofitAll = new MenuItem { Header = "Auto-fit All Columns" };
            autofitAll.Click += (_, _) =>
            {
                foreach (var col in Columns)
                {
                    col.Width = DataGridLength.Auto;
                }
                TriggerDebouncedSave();
            };
            cm.Items.Add(autofitAll);

            var chooseColumns = new MenuItem { Header = "⚙ Show / Hide Columns..." };
            chooseColumns.Click += (_, _) => OpenColumnChooser(header);
            cm.Items.Add(chooseColumns);

            var rowDensityParent = new MenuItem { Header = "Row Density" };
            var compactRow = new MenuItem { Header = "Compact (24px)" };
            // Row height presets set RowHeight directly; "Default / Auto" uses NaN, which
            // SaveGridLayout stores as null.
            compactRow.Click += (_, _) => { RowHeight = 24; TriggerDebouncedSave(); };
            var normalRow = new MenuItem { Header = "Standard (32px)" };
            normalRow.Click += (_, _) => { RowHeight = 32; TriggerDebouncedSave(); };
            var relaxedRow = new MenuItem { Header = "Relaxed (40px)" };
            relaxedRow.Click += (_, _) => { RowHeight = 40; TriggerDebouncedSave(); };
            var defaultRow = new MenuItem { Header = "Default / Auto" };
            defaultRow.Click += (_, _) => { RowHeight = double.NaN; TriggerDebouncedSave(); };
            rowDensityParent.Items.Add(compactRow);
            rowDensityParent.Items.Add(normalRow);
            rowDensityParent.Items.Add(relaxedRow);
            rowDensityParent.Items.Add(defaultRow);
            cm.Items.Add(rowDensityParent);

            cm.Items.Add(new Separator());

            var resetAll = new MenuItem { Header = "🔄 Reset Grid Layout" };
            resetAll.Click += (_, _) => ResetGridLayout();
            cm.Items.Add(resetAll);

            // The menu is placed at the header that was clicked.
            cm.Open(header);
        }

        public void OpenColumnChooser(Control? placementTarget = null)
        {
            // A new flyout is built on each call, anchored to the given control or to the grid
            // itself; checkboxes show visibility as it is when the flyout opens.
            var target = placementTarget ?? (Control)this;

            var flyout = new Flyout();
            var border = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(8),
                BorderBrush = Brush.Parse("#E2E8F0"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14),
                MinWidth = 280,
                MaxWidth = 360
            };

            var layout = new StackPanel { Spacing = 8 };

            var header = new StackPanel { Spacing = 2 };
            header.Children.Add(new TextBlock { Text = "Show / Hide Columns", FontWeight = FontWeight.Bold, FontSize = 14, Foreground = Brush.Parse("#0F172A") });
            header.Children.Add(new TextBlock { Text = "Toggle column visibility or reset layout", FontSize = 11, Foreground = Brush.Parse("#64748B") });
            layout.Children.Add(header);

            var searchBox = new TextBox
            {
                Watermark = "Search columns...",
                Margin = new Thickness(0, 4, 0, 4),
                FontSize = 12
            };
            layout.Children.Add(searchBox);

            var checkboxListPanel = new StackPanel { Spacing = 4 };
            var checkMap = new List<(CheckBox Cb, DataGridColumn Col, string Title)>();

            for (int i = 0; i < Columns.Count; i++)
            {
                var col = Columns[i];
                if (IsSpacer(col)) continue; // never offer the structural filler column to the user
                // Labels use the column key, so an untitled column is offered as "Col_n".
                string title = GetColumnKey(col, i);
                if (string.IsNullOrWhiteSpace(title)) continue;

                var cb = new CheckBox
                {
                    Content = title,
                    IsChecked = col.IsVisible,
                    FontSize = 12,
                    Margin = new Thickness(2, 1)
                };

                cb.IsCheckedChanged += (_, _) =>
                {
                    // Unchecking the last visible data column is reverted. Setting IsChecked back
                    // to true runs this handler again, which leaves the column visible.
                    if (!(cb.IsChecked ?? false) && VisibleRealCount <= 1)
                    {
                        cb.IsChecked = true;
                        return;
                    }
                    col.IsVisible = cb.IsChecked ?? false;
                    TriggerDebouncedSave();
                };

                checkboxListPanel.Children.Add(cb);
                checkMap.Add((cb, col, title));
            }

            searchBox.TextChanged += (_, _) =>
            {
                // Case-insensitive substring filter on the labels; hidden checkboxes keep their
                // checked state.
                string query = searchBox.Text?.Trim().ToLowerInvariant() ?? string.Empty;
                foreach (var (cb, _, tt) in checkMap)
                {
                    cb.IsVisible = string.IsNullOrEmpty(query) || tt.ToLowerInvariant().Contains(query);
                }
            };

            var scrollHost = new ScrollViewer { MaxHeight = 280, Content = checkboxListPanel };
            layout.Children.Add(scrollHost);

            var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
            var showAllBtn = new Button { Content = "Show All", FontSize = 11, Padding = new Thickness(8, 4) };
            showAllBtn.Click += (_, _) =>
            {
                // Checking each box already runs its handler; the direct assignment makes the
                // column visible even when the box was already checked.
                foreach (var (cb, col, _) in checkMap)
                {
                    cb.IsChecked = true;
                    col.IsVisible = true;
                }
                TriggerDebouncedSave();
            };

            var resetDefaultBtn = new Button { Content = "Reset Defaults", FontSize = 11, Padding = new Thickness(8, 4) };
            resetDefaultBtn.Click += (_, _) =>
            {
                // After the reset, each checkbox is synced to the column's restored visibility.
                ResetGridLayout();
                foreach (var (cb, col, _) in checkMap)
                {
                    cb.IsChecked = col.IsVisible;
                }
            };

            actionRow.Children.Add(showAllBtn);
            actionRow.Children.Add(resetDefaultBtn);
            layout.Children.Add(actionRow);

            var densityRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
            densityRow.Children.Add(new TextBlock { Text = "Rows:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush.Parse("#64748B") });

            var densityModes = new[]
            {
                ("Compact", 24.0),
                ("Standard", 32.0),
                ("Relaxed", 40.0)
            };

            // Each button sets a fixed row height (24, 32 or 40 px) and queues a save.
            foreach (var (modeName, height) in densityModes)
            {
                var btn = new Button { Content = modeName, FontSize = 11, Padding = new Thickness(6, 2) };
                btn.Click += (_, _) =>
                {
                    RowHeight = height;
                    TriggerDebouncedSave();
                };
                densityRow.Children.Add(btn);
            }

            layout.Children.Add(densityRow);

            layout.Children.Add(new TextBlock
            {
                Text = "Tip: drag a column header's edge to resize it, drag a header to move it, Shift + mouse wheel scrolls sideways.",
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse("#94A3B8"),
                Margin = new Thickness(0, 6, 0, 0)
            });

            border.Child = layout;
            flyout.Content = border;
            flyout.ShowAt(target);
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                // A pure vertical Shift+wheel becomes a horizontal event with Shift removed,
                // passed straight to the base handler. A delta of (0, -1) is sent as (-1, 0);
                // events that already have horizontal motion, or a grid with no visual root, go
                // through unchanged.
                if (e.Delta.X == 0 && e.Delta.Y != 0)
                {
                    var root = VisualRoot as Visual;
                    if (root != null)
                    {
                        var rootPoint = e.GetPosition(root);
                        var pointerEvent = new PointerWheelEventArgs(
                            this,
                            e.Pointer,
                            root,
                            rootPoint,
                            e.Timestamp,
                            e.GetCurrentPoint(this).Properties,
                            e.KeyModifiers & ~KeyModifiers.Shift, 
                            new Vector(e.Delta.Y, 0));
                        base.OnPointerWheelChanged(pointerEvent);
                        e.Handled = true;
                        return;
                    }
                }
            }

            base.OnPointerWheelChanged(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // With tally navigation off, every key goes straight to the base grid.
            if (!EnableTallyNavigation)
            {
                base.OnKeyDown(e);
                return;
            }

            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                // A source that is not an ICollection counts as 0, so Enter is passed to the base
                // grid. Otherwise Enter selects the next row, and on the last row it also falls
                // through to the base.
                int count = (ItemsSource as System.Collections.ICollection)?.Count ?? 0;
                if (count > 0 && SelectedIndex < count - 1)
                {
                    SelectedIndex++;
                    e.Handled = true;
                    return;
                }
                base.OnKeyDown(e);
            }
            else if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.None)
            {
                base.OnKeyDown(e);
                return;
            }
            else
            {
                base.OnKeyDown(e);
            }
        }
    }
}
