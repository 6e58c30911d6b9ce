/*
 * Builds the print layout designer view in code. The constructor creates every control once into
 * readonly fields, calls Build, then hooks the DataContextChanged and KeyDown handlers. The
 * attached view model's Zoom, multiplied by a millimetre-to-pixel constant, gives the drawing
 * scale. Two dictionaries map element and part ids to their on-screen visuals, and Btn and Caption
 * build consistently styled buttons and labels.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    /// <summary>
    /// Visual Print Layout Designer tab.
    /// </summary>
    public sealed partial class PrintLayoutDesignerView : UserControl
    {
        /// <summary>
        /// Converts millimetres to device-independent pixels at 96 per inch: 96 / 25.4 ≈ 3.78, so a
        /// 210 mm width maps to about 793.7 px before zoom.
        /// </summary>
        private const double PxPerMm = 3.7795275590551185; // 96 dpi / 25.4
        /// <summary>
        /// Being expression-bodied, this creates a new brush on each read, so every caller gets its
        /// own instance.
        /// </summary>
        private static IBrush Muted => new SolidColorBrush(Color.Parse("#6B7A90"));
        /// <summary>
        /// Gives pixels per millimetre at the current zoom, using zoom 1.0 while no view model is
        /// attached; for example, zoom 1.5 gives about 5.67.
        /// </summary>
        private double S => PxPerMm * (_vm?.Zoom ?? 1.0);

        /// <summary>
        /// Assigned through the DataContextChanged handler, and null when the DataContext is not a
        /// PrintLayoutDesignerViewModel, because the as-cast yields null.
        /// </summary>
        private PrintLayoutDesignerViewModel _vm;

        private readonly TextBlock _profilesCaption;
        private readonly StackPanel _paper;
        private readonly Border _paperFrame;
        private readonly StackPanel _props;
        private readonly ListBox _layouts, _samples, _fields;
        private readonly TextBox _fieldSearch;
        private readonly TextBlock _fieldHint;
        private readonly TextBox _name;
        private readonly CheckBox _active;
        private readonly TextBlock _status, _zoomText;
        private readonly Button _save, _saveCopy, _undo, _redo, _pageBtn;
        private readonly Grid _editor;
        private readonly StackPanel _welcome;
        private readonly Dictionary<string, Border> _elementViews;   // element id -> styled frame
        private readonly Dictionary<string, Canvas> _partViews;      // part id -> page sheet
        private bool _loadingName;
        private Drag _drag;
        private readonly TextBlock _title;

        private string _fieldsKey = string.Empty;

        public PrintLayoutDesignerView()
        {
            _profilesCaption = Caption("PRINT PROFILES (saved layouts)");
            _paper = new StackPanel { Background = Brushes.White };
            _paperFrame = new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#C9CED6")),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 1 6 0 #30000000"),
            };
            _props = new StackPanel { Spacing = 8 };
            _layouts = new ListBox { MaxHeight = 200 };
            _samples = new ListBox { MaxHeight = 170 };
            _fields = new ListBox();
            _fieldSearch = new TextBox { Watermark = "Search fields" };
            _fieldHint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Muted };
            _name = new TextBox { Width = 220, Watermark = "Layout name", MaxLength = 120 };
            _active = new CheckBox { Content = "Active" };
            _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            _zoomText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Width = 44, TextAlignment = TextAlignment.Center };
            _save = Btn("💾 Save", primary: true);
            _saveCopy = Btn("Save copy as…", tip: "Save this design under a new name - the saved layout stays as it is");
            _undo = Btn("↶ Undo");
            _redo = Btn("↷ Redo");
            _pageBtn = Btn("Page set-up");
            _editor = new Grid();
            _welcome = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 520,
            };
            _elementViews = new Dictionary<string, Border>();
            _partViews = new Dictionary<string, Canvas>();
            _title = new TextBlock
            {
                Text = "Print Layout Designer",
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Lets the control take keyboard focus, which the KeyDown handler OnKey needs in order
            // to receive key presses.
            Focusable = true;
            // Called after every readonly field is assigned, so Build can use any of the controls
            // created above.
            Build();
            // Runs Attach again on each DataContext change, and a context of any other type passes
            // null.
            DataContextChanged += (_, _) => Attach(DataContext as PrintLayoutDesignerViewModel);
            KeyDown += OnKey;
        }

        /// <summary>
        /// Returns a padded, vertically centred button; primary adds the "primary" style class, and
        /// a tooltip is set only when tip is non-null.
        /// </summary>
        private static Button Btn(string text, bool primary = false, string tip = null)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(10, 5),
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (primary)
            {
                button.Classes.Add("primary");
            }
            if (tip != null)
            {
                ToolTip.SetTip(button, tip);
            }
            return button;
        }

        /// <summary>
        /// Builds a small semibold muted label, with extra top margin to separate it from the
        /// content above it.
        /// </summary>
        private static TextBlock Caption(string text) => new()
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Muted,
            Margin = new Thickness(0, 6, 0, 2),
        };
    }
}
