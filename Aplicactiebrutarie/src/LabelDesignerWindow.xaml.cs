/*
 * Runs a drag-and-drop editor for a label layout: a set of named fields placed in millimetres on a
 * label of set width and height, saved as JSON in the user's local application data folder. On
 * load, the layout is read or defaulted, then the canvas is rebuilt, with each field shown as a
 * coloured box sized by the pixels-per-millimetre scale. Dragging a box moves it with pointer
 * capture, snaps it to other boxes or the label centre, and writes the new millimetre position
 * back into the layout. The side panel's text boxes edit the selected field; every change in code
 * to those boxes is wrapped in _suppressPropertyEvents so their change handlers do not fire. A
 * preview dialog draws the same layout filled with sample values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Aplicactie_brutarie
{
    public partial class LabelDesignerWindow : Window
    {
        /// <summary>
        /// A per-user path under the local application data folder; SaveLayout creates the folder
        /// on first save, while LoadLayout falls back to defaults when the file is absent.
        /// </summary>
        private static readonly string LayoutFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GestHub", "label_layout.json");

        /// <summary>
        /// The layout being edited. Drag, property and reset handlers change it in place or replace
        /// it, and it reaches disk only through SaveLayout.
        /// </summary>
        private LabelLayout _layout = new();
        /// <summary>
        /// Maps each element Id to its box on the canvas. It is refilled by RebuildCanvas and read
        /// by selection, snapping and positioning.
        /// </summary>
        private readonly Dictionary<string, Border> _canvasElements = new();
        /// <summary>
        /// Accent colour per element Id. Ids not listed here are drawn in gray by
        /// CreateCanvasElement, SelectElement and UpdateElementsList.
        /// </summary>
        private readonly Dictionary<string, SolidColorBrush> _elementColors = new();
        /// <summary>
        /// Values shown in the preview in place of each element's Label, looked up by Id.
        /// </summary>
        private static readonly Dictionary<string, string> SampleData = new()
        {
            { "product_name", "Paine alba 500g" },
            { "supplier", "Furnizor Demo SRL" },
            { "lot_code", "LOT-2026-0342" },
            { "expiry_week", "2026-S14" },
            { "expiry_date", "05.04.2026" },
            { "qr_code", "[QR]" }
        };

        private Border? _dragTarget;
        /// <summary>
        /// Pointer position inside the dragged box at the moment of the press. Subtracting it on
        /// each move keeps the box from jumping so its top-left corner sits under the pointer.
        /// </summary>
        private Point _dragOffset;
        private bool _isDragging;
        private string? _selectedElementId;
        /// <summary>
        /// Set while code writes into the text boxes, so that their TextChanged handlers return
        /// early instead of parsing the text back into the layout or rebuilding the canvas.
        /// </summary>
        private bool _suppressPropertyEvents;
        /// <summary>
        /// Measured in canvas pixels, not millimetres, because snapping compares Canvas.Left/Top
        /// values.
        /// </summary>
        private const double SNAP_THRESHOLD = 6.0;

        /// <summary>
        /// Pixels per millimetre. A 600 px wide canvas for a 100 mm label gives 6, so XMm = 5 is
        /// drawn at 30 px.
        /// </summary>
        private double ScaleX => LabelCanvas.Width / _layout.LabelWidthMm;
        private double ScaleY => LabelCanvas.Height / _layout.LabelHeightMm;

        public LabelDesignerWindow()
        {
            InitializeComponent();
            Helpers.BorderlessResizeHelper.Enable(this);

            _elementColors["product_name"] = new SolidColorBrush(Color.FromRgb(0, 122, 255));
            _elementColors["supplier"]     = new SolidColorBrush(Color.FromRgb(88, 86, 214));
            _elementColors["lot_code"]     = new SolidColorBrush(Color.FromRgb(255, 149, 0));
            _elementColors["expiry_week"]  = new SolidColorBrush(Color.FromRgb(52, 199, 89));
            _elementColors["expiry_date"]  = new SolidColorBrush(Color.FromRgb(255, 59, 48));
            _elementColors["qr_code"]      = new SolidColorBrush(Color.FromRgb(99, 99, 102));

            // Loading and the first draw wait for Loaded. LoadLayout must run before RebuildCanvas
            // because the scales and grid read the layout's dimensions.
            Loaded += LabelDesignerWindow_Loaded;
        }

        private void LabelDesignerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadLayout();
            RebuildCanvas();
            UpdateElementsList();
            UpdateDimensionsText();
        }

        // ========== Layout Load/Save ==========

        private static LabelLayout CreateDefaultLayout() => new()
        {
            LabelWidthMm = 100, LabelHeightMm = 50,
            Elements = new List<LabelElement>
            {
                new() { Id = "product_name", XMm = 5, YMm = 5, FontSize = 12, Label = "Produs" },
                new() { Id = "supplier", XMm = 5, YMm = 12, FontSize = 10, Label = "Furnizor" },
                new() { Id = "lot_code", XMm = 5, YMm = 19, FontSize = 14, Label = "Cod Lot" },
                new() { Id = "expiry_week", XMm = 5, YMm = 28, FontSize = 12, Label = "Saptamana" },
                new() { Id = "expiry_date", XMm = 5, YMm = 35, FontSize = 10, Label = "Data Expirare" },
                new() { Id = "qr_code", XMm = 35, YMm = 30, WidthMm = 20, HeightMm = 20, Label = "QR Code" }
            }
        };

        /// <summary>
        /// Reads the saved layout, or uses the defaults when the file is missing, unreadable, not
        /// valid JSON, null or has no elements; every exception is swallowed. Either way the
        /// dimension boxes are filled under suppression, so LabelDimension_Changed does not rebuild
        /// the canvas before RebuildCanvas runs.
        /// </summary>
        private void LoadLayout()
        {
            try
            {
                if (File.Exists(LayoutFilePath))
                {
                    var json = File.ReadAllText(LayoutFilePath);
                    var loaded = JsonSerializer.Deserialize<LabelLayout>(json);
                    if (loaded != null && loaded.Elements.Count > 0)
                    {
                        _layout = loaded;
                        // Sized as LabelDimension_Changed does, so the X and Y scales stay equal.
                        LabelCanvas.Height = LabelCanvas.Width / _layout.LabelWidthMm * _layout.LabelHeightMm;
                        // Without suppression, setting the width box would fire
                        // LabelDimension_Changed with the old height text still in the other box.
                        _suppressPropertyEvents = true;
                        LabelWidthBox.Text = _layout.LabelWidthMm.ToString("F0");
                        LabelHeightBox.Text = _layout.LabelHeightMm.ToString("F0");
                        _suppressPropertyEvents = false;
                        return;
                    }
                }
            }
            catch { }

            _layout = CreateDefaultLayout();
            _suppressPropertyEvents = true;
            LabelWidthBox.Text = _layout.LabelWidthMm.ToString("F0");
            LabelHeightBox.Text = _layout.LabelHeightMm.ToString("F0");
            _suppressPropertyEvents = false;
        }

        /// <summary>
        /// Writes the whole layout as indented JSON, creating the folder on first save. Errors are
        /// reported to the user and not rethrown; the result says whether the file was written.
        /// </summary>
        private bool SaveLayout()
        {
            try
            {
                // GetDirectoryName returns the folder part of the layout path; the folder is
                // created only when it is missing.
                var dir = System.IO.Path.GetDirectoryName(LayoutFilePath);
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(_layout, options);
                File.WriteAllText(LayoutFilePath, json);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la salvare: {ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // ========== Design time rendering ==========

        private void RebuildCanvas()
        {
            // Clearing the children also drops grid and snap lines. The grid is drawn first so the
            // later boxes sit above it in the canvas's drawing order.
            LabelCanvas.Children.Clear();
            _canvasElements.Clear();

            DrawGrid();

            foreach (var elem in _layout.Elements)
            {
                var border = CreateCanvasElement(elem);
                // Keyed by Id. The drag handlers find a box's layout element again through the Id
                // stored in the box's Tag.
                _canvasElements[elem.Id] = border;
                LabelCanvas.Children.Add(border);
                PositionElement(elem, border);
            }

            // The new boxes start unselected, so the current selection is highlighted again; this
            // keeps it visible after a font or size change rebuilds the canvas.
            if (_selectedElementId != null && _canvasElements.ContainsKey(_selectedElementId))
                HighlightElement(_selectedElementId);
        }

        /// <summary>
        /// Draws light guide lines every 10 mm, leaving out both edges. For a 100 x 50 mm label
        /// this gives vertical lines at 10 to 90 mm (nine lines) and horizontal lines at 10 to 40
        /// mm (four lines), each placed by multiplying by the scale.
        /// </summary>
        private void DrawGrid()
        {
            double gridStep = 10.0; // mm
            double sx = ScaleX, sy = ScaleY;

            for (double x = gridStep; x < _layout.LabelWidthMm; x += gridStep)
            {
                var line = new Line
                {
                    X1 = x * sx, Y1 = 0, X2 = x * sx, Y2 = LabelCanvas.Height,
                    Stroke = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                    StrokeThickness = 1
                };
                LabelCanvas.Children.Add(line);
            }

            for (double y = gridStep; y < _layout.LabelHeightMm; y += gridStep)
            {
                var line = new Line
                {
                    X1 = 0, Y1 = y * sy, X2 = LabelCanvas.Width, Y2 = y * sy,
                    Stroke = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                    StrokeThickness = 1
                };
                LabelCanvas.Children.Add(line);
            }
        }

        /// <summary>
        /// Builds the design-time box for one element: a translucent fill of its accent colour with
        /// a solid border, a dot with its label for text fields, or a fixed-size square with "QR"
        /// for the QR element. Its Tag is set to the Id and the three mouse handlers are attached
        /// here.
        /// </summary>
        private Border CreateCanvasElement(LabelElement elem)
        {
            var bgColor = _elementColors.ContainsKey(elem.Id)
                ? _elementColors[elem.Id]
                : Brushes.Gray;

            bool isQr = elem.Id == "qr_code";

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(25, bgColor.Color.R, bgColor.Color.G, bgColor.Color.B)),
                BorderBrush = bgColor,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.SizeAll,
                Tag = elem.Id,
                Padding = new Thickness(4, 2, 4, 2)
            };

            if (isQr)
            {
                // Only the QR box gets a fixed size, from WidthMm/HeightMm with a default of 20
                // mm. Text boxes size to their content, so their ActualWidth is 0 until WPF lays
                // them out.
                double size = (elem.WidthMm ?? 20) * ScaleX;
                double height = (elem.HeightMm ?? 20) * ScaleY;
                border.Width = size;
                border.Height = height;

                var qrContent = new Grid();
                var qrText = new TextBlock
                {
                    Text = "QR",
                    FontSize = Math.Max(10, Math.Min(size, height) / 3),
                    FontWeight = FontWeights.Bold,
                    Foreground = bgColor,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                qrContent.Children.Add(qrText);

                var labelText = new TextBlock
                {
                    Text = elem.Label,
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 147)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                qrContent.Children.Add(labelText);

                border.Child = qrContent;
            }
            else
            {
                var textBlock = new TextBlock
                {
                    Text = elem.Label,
                    FontSize = Math.Max(9, elem.FontSize * 0.9),
                    FontWeight = FontWeights.Medium,
                    Foreground = new SolidColorBrush(Color.FromRgb(28, 28, 30)),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                var dot = new Ellipse
                {
                    Width = 6, Height = 6,
                    Fill = bgColor,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                panel.Children.Add(dot);
                panel.Children.Add(textBlock);
                border.Child = panel;
            }

            border.MouseLeftButtonDown += Element_MouseLeftButtonDown;
            border.MouseMove += Element_MouseMove;
            border.MouseLeftButtonUp += Element_MouseLeftButtonUp;

            return border;
        }

        private void PositionElement(LabelElement elem, Border border)
        {
            // Converts the stored millimetres to canvas pixels. It is called after the box is
            // added to the canvas and again whenever X or Y is edited.
            Canvas.SetLeft(border, elem.XMm * ScaleX);
            Canvas.SetTop(border, elem.YMm * ScaleY);
        }

        private void UpdateDimensionsText()
        {
            LabelDimensionsText.Text = $" — {_layout.LabelWidthMm:F0} x {_layout.LabelHeightMm:F0} mm";
        }

        // ========== Drag handling ==========

        private void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;

            _dragTarget = border;
            // Taken relative to the box, not the canvas, so Element_MouseMove can subtract it from
            // the canvas pointer position.
            _dragOffset = e.GetPosition(border);
            _isDragging = true;
            // Capture sends MouseMove and MouseLeftButtonUp to this box even when the pointer
            // leaves it during a fast drag.
            border.CaptureMouse();

            string? elemId = border.Tag as string;
            if (elemId != null)
                SelectElement(elemId);

            // Marking the press handled keeps it from bubbling to parent elements.
            e.Handled = true;
        }

        private void ClearSnapLines()
        {
            // Only lines tagged "_snap" are removed, so the grid stays. ToList copies the matches
            // first because the Children collection cannot be changed while it is being
            // enumerated.
            foreach (var line in LabelCanvas.Children.OfType<Line>().Where(l => l.Tag as string == "_snap").ToList())
                LabelCanvas.Children.Remove(line);
        }

        private void AddSnapLine(double x1, double y1, double x2, double y2)
        {
            var line = new Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = new SolidColorBrush(Color.FromRgb(255, 59, 48)),
                StrokeThickness = 0.8,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Tag = "_snap",
                IsHitTestVisible = false
            };
            LabelCanvas.Children.Add(line);
        }

        /// <summary>
        /// Adjusts a proposed top-left pixel position so that an edge or centre of the dragged box
        /// lines up with another box, and draws a red dashed guide for each alignment it uses. Each
        /// axis snaps at most once. Within one element, the candidates are tried in the order of
        /// the checks; across elements, the dictionary order decides which match wins. The label
        /// centre is tried only for an axis that did not snap to an element. Guides from the
        /// previous move are cleared first.
        /// </summary>
        private (double left, double top) SnapToOtherElements(double left, double top, double w, double h, string dragId)
        {
            ClearSnapLines();

            // The right, bottom and centre values are computed once from the unsnapped position,
            // so all candidate checks on an axis compare against the same proposal.
            double dragCx = left + w / 2, dragCy = top + h / 2;
            double dragR = left + w, dragB = top + h;
            bool snappedH = false, snappedV = false;

            foreach (var kvp in _canvasElements)
            {
                if (kvp.Key == dragId) continue;
                var other = kvp.Value;
                double ol = Canvas.GetLeft(other), ot = Canvas.GetTop(other);
                // Boxes not yet laid out report 0; 80 x 24 px is assumed for them, the same
                // fallback Element_MouseMove uses for the dragged box.
                double ow = other.ActualWidth > 0 ? other.ActualWidth : 80;
                double oh = other.ActualHeight > 0 ? other.ActualHeight : 24;
                double oCx = ol + ow / 2, oCy = ot + oh / 2;
                double oR = ol + ow, oB = ot + oh;

                // Snap horizontal (left, center, right)
                if (!snappedH && Math.Abs(left - ol) < SNAP_THRESHOLD)
                { left = ol; snappedH = true; AddSnapLine(ol, 0, ol, LabelCanvas.Height); }
                if (!snappedH && Math.Abs(left - oR) < SNAP_THRESHOLD)
                { left = oR; snappedH = true; AddSnapLine(oR, 0, oR, LabelCanvas.Height); }
                // Matches the dragged box's right edge to the other's left edge; the box is then
                // placed at ol - w so that it sits just left of the other box.
                if (!snappedH && Math.Abs(dragR - ol) < SNAP_THRESHOLD)
                { left = ol - w; snappedH = true; AddSnapLine(ol, 0, ol, LabelCanvas.Height); }
                if (!snappedH && Math.Abs(dragR - oR) < SNAP_THRESHOLD)
                { left = oR - w; snappedH = true; AddSnapLine(oR, 0, oR, LabelCanvas.Height); }
                if (!snappedH && Math.Abs(dragCx - oCx) < SNAP_THRESHOLD)
                { left = oCx - w / 2; snappedH = true; AddSnapLine(oCx, 0, oCx, LabelCanvas.Height); }

                // Snap vertical (top, center, bottom)
                if (!snappedV && Math.Abs(top - ot) < SNAP_THRESHOLD)
                { top = ot; snappedV = true; AddSnapLine(0, ot, LabelCanvas.Width, ot); }
                if (!snappedV && Math.Abs(top - oB) < SNAP_THRESHOLD)
                { top = oB; snappedV = true; AddSnapLine(0, oB, LabelCanvas.Width, oB); }
                if (!snappedV && Math.Abs(dragB - ot) < SNAP_THRESHOLD)
                { top = ot - h; snappedV = true; AddSnapLine(0, ot, LabelCanvas.Width, ot); }
                if (!snappedV && Math.Abs(dragB - oB) < SNAP_THRESHOLD)
                { top = oB - h; snappedV = true; AddSnapLine(0, oB, LabelCanvas.Width, oB); }
                if (!snappedV && Math.Abs(dragCy - oCy) < SNAP_THRESHOLD)
                { top = oCy - h / 2; snappedV = true; AddSnapLine(0, oCy, LabelCanvas.Width, oCy); }

                // Once both axes have snapped, no other element can change the result, so the scan
                // stops.
                if (snappedH && snappedV) break;
            }

            // Snap to label center
            double lw = LabelCanvas.Width / 2, lh = LabelCanvas.Height / 2;
            // Only the element's centre is compared here, not its edges. A 600 x 300 canvas has
            // its centre at (300, 150).
            if (!snappedH && Math.Abs(dragCx - lw) < SNAP_THRESHOLD)
            { left = lw - w / 2; AddSnapLine(lw, 0, lw, LabelCanvas.Height); }
            if (!snappedV && Math.Abs(dragCy - lh) < SNAP_THRESHOLD)
            { top = lh - h / 2; AddSnapLine(0, lh, LabelCanvas.Width, lh); }

            return (left, top);
        }

        private void Element_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || _dragTarget == null) return;
            // The button can be released where this box never sees the up event; the first move
            // without the button pressed ends the drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                StopDrag();
                return;
            }

            var pos = e.GetPosition(LabelCanvas);
            double left = pos.X - _dragOffset.X;
            double top = pos.Y - _dragOffset.Y;

            double w = _dragTarget.ActualWidth > 0 ? _dragTarget.ActualWidth : 80;
            double h = _dragTarget.ActualHeight > 0 ? _dragTarget.ActualHeight : 24;
            // Keeps the whole box inside the canvas before snapping. Example: on a 600 px canvas
            // with an 80 px box, left is kept within 0 to 520.
            left = Math.Max(0, Math.Min(left, LabelCanvas.Width - w));
            top = Math.Max(0, Math.Min(top, LabelCanvas.Height - h));

            string dragId = _dragTarget.Tag as string ?? "";
            var snapped = SnapToOtherElements(left, top, w, h, dragId);
            left = snapped.left;
            top = snapped.top;

            Canvas.SetLeft(_dragTarget, left);
            Canvas.SetTop(_dragTarget, top);

            string? elemId = _dragTarget.Tag as string;
            if (elemId != null)
            {
                var elem = _layout.Elements.FirstOrDefault(el => el.Id == elemId);
                if (elem != null)
                {
                    // Stores millimetres rounded to 0.1. A left of 123 px at 6 px/mm becomes 20.5
                    // mm.
                    elem.XMm = Math.Round(left / ScaleX, 1);
                    elem.YMm = Math.Round(top / ScaleY, 1);

                    if (_selectedElementId == elemId)
                    {
                        // Suppression stops ElementPosition_Changed from parsing these rounded
                        // values back into the layout and moving the box again in the middle of a
                        // drag.
                        _suppressPropertyEvents = true;
                        ElementXBox.Text = elem.XMm.ToString("F1");
                        ElementYBox.Text = elem.YMm.ToString("F1");
                        _suppressPropertyEvents = false;
                    }
                }
            }

            e.Handled = true;
        }

        private void Element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            StopDrag();
            e.Handled = true;
        }

        /// <summary>
        /// Shared by button-up and by a move seen without the button pressed. It releases capture,
        /// clears the drag state and removes the guides, and it can safely run when no drag is
        /// active.
        /// </summary>
        private void StopDrag()
        {
            if (_dragTarget != null)
            {
                _dragTarget.ReleaseMouseCapture();
                _dragTarget = null;
            }
            _isDragging = false;
            ClearSnapLines();
        }

        /// <summary>
        /// Makes one element the selection. Every box goes back to its normal 1.5 px accent border
        /// before the chosen one is highlighted, so only one box shows the highlight. The property
        /// panel is then filled for it.
        /// </summary>
        private void SelectElement(string id)
        {
            _selectedElementId = id;

            foreach (var kvp in _canvasElements)
            {
                var bgColor = _elementColors.ContainsKey(kvp.Key) ? _elementColors[kvp.Key] : Brushes.Gray;
                var b = kvp.Value;
                b.BorderThickness = new Thickness(1.5);
                b.BorderBrush = bgColor;
            }

            HighlightElement(id);
            UpdatePropertyPanel(id);
        }

        private void HighlightElement(string id)
        {
            // An Id with no box is ignored. This happens when RebuildCanvas finds the selected Id
            // missing from the layout.
            if (_canvasElements.TryGetValue(id, out var border))
            {
                border.BorderThickness = new Thickness(3);
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 122, 255));
            }
        }

        /// <summary>
        /// Fills the side panel under suppression so that its TextChanged handlers do not echo the
        /// values back. The QR element shows its width and height, with 20 mm defaults when they
        /// are unset; all other elements show font size.
        /// </summary>
        private void UpdatePropertyPanel(string id)
        {
            var elem = _layout.Elements.FirstOrDefault(el => el.Id == id);
            if (elem == null) return;

            _suppressPropertyEvents = true;
            SelectedElementPanel.Visibility = Visibility.Visible;
            NoSelectionHint.Visibility = Visibility.Collapsed;

            SelectedElementName.Text = elem.Label;
            ElementXBox.Text = elem.XMm.ToString("F1");
            ElementYBox.Text = elem.YMm.ToString("F1");

            bool isQr = elem.Id == "qr_code";
            FontSizePanel.Visibility = isQr ? Visibility.Collapsed : Visibility.Visible;
            SizePanel.Visibility = isQr ? Visibility.Visible : Visibility.Collapsed;

            if (isQr)
            {
                ElementWidthBox.Text = (elem.WidthMm ?? 20).ToString("F1");
                ElementHeightBox.Text = (elem.HeightMm ?? 20).ToString("F1");
            }
            else
            {
                ElementFontSizeBox.Text = elem.FontSize.ToString();
            }

            _suppressPropertyEvents = false;
        }

        // ========== Element list ==========

        private void ElementListItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Each list row's DataContext is the ElementListItem built in UpdateElementsList, so
            // its Id leads straight to the matching canvas box.
            if (sender is FrameworkElement fe && fe.DataContext is ElementListItem item)
                SelectElement(item.Id);
        }

        // ========== Property changes ==========

        private void LabelDimension_Changed(object sender, TextChangedEventArgs e)
        {
            // Both boxes must parse, with width in (10, 300] and height in (10, 200] mm; otherwise
            // the text is left as typed and the layout is unchanged. Editing one box reads the
            // other box's current text.
            if (_suppressPropertyEvents) return;
            // TextChanged can fire while the XAML is still loading, before every named control is
            // assigned.
            if (LabelWidthBox == null || LabelHeightBox == null || LabelCanvas == null) return;
            if (double.TryParse(LabelWidthBox.Text, out double w) && w > 10 && w <= 300 &&
                double.TryParse(LabelHeightBox.Text, out double h) && h > 10 && h <= 200)
            {
                _layout.LabelWidthMm = w;
                _layout.LabelHeightMm = h;

                // The canvas is reset to 600 px wide and the height follows the same scale, so
                // ScaleX and ScaleY stay equal. Example: 80 x 40 mm gives 7.5 px/mm and a canvas
                // 300 px tall.
                double canvasW = 600;
                double scaleY = canvasW / w;
                LabelCanvas.Width = canvasW;
                LabelCanvas.Height = h * scaleY;

                UpdateDimensionsText();
                // Rebuilding redraws the grid and moves every box, because the scale has changed.
                RebuildCanvas();
            }
        }

        private void ElementPosition_Changed(object sender, TextChangedEventArgs e)
        {
            // X and Y are parsed independently and have no range check. Text that does not parse
            // leaves that axis as it was, and a value off the canvas is stored as typed.
            if (_suppressPropertyEvents || _selectedElementId == null) return;

            var elem = _layout.Elements.FirstOrDefault(el => el.Id == _selectedElementId);
            if (elem == null) return;

            if (double.TryParse(ElementXBox.Text, out double x))
                elem.XMm = Math.Round(x, 1);
            if (double.TryParse(ElementYBox.Text, out double y))
                elem.YMm = Math.Round(y, 1);

            // Only the selected box moves, so no rebuild is needed.
            if (_canvasElements.TryGetValue(_selectedElementId, out var border))
                PositionElement(elem, border);
        }

        private void ElementFontSize_Changed(object sender, TextChangedEventArgs e)
        {
            if (_suppressPropertyEvents || _selectedElementId == null) return;

            var elem = _layout.Elements.FirstOrDefault(el => el.Id == _selectedElementId);
            if (elem == null || elem.Id == "qr_code") return;

            // Only whole numbers from 6 to 48 are applied. A rebuild is needed because the text
            // box size depends on the font.
            if (int.TryParse(ElementFontSizeBox.Text, out int fs) && fs >= 6 && fs <= 48)
            {
                elem.FontSize = fs;
                RebuildCanvas();
            }
        }

        private void ElementSize_Changed(object sender, TextChangedEventArgs e)
        {
            if (_suppressPropertyEvents || _selectedElementId == null) return;

            var elem = _layout.Elements.FirstOrDefault(el => el.Id == _selectedElementId);
            if (elem == null || elem.Id != "qr_code") return;

            // Width and height are checked and rounded separately, each within 5 to 80 mm; a value
            // out of range keeps the old size for that side.
            if (double.TryParse(ElementWidthBox.Text, out double w) && w >= 5 && w <= 80)
                elem.WidthMm = Math.Round(w, 1);
            if (double.TryParse(ElementHeightBox.Text, out double h) && h >= 5 && h <= 80)
                elem.HeightMm = Math.Round(h, 1);

            RebuildCanvas();
        }

        // ========== Element list ==========

        private void UpdateElementsList()
        {
            // Rebuilt from the current layout after loading and after a reset, because the list
            // items are copies and do not follow later changes.
            var items = _layout.Elements.Select(elem => new ElementListItem
            {
                Id = elem.Id,
                Label = elem.Label,
                Color = _elementColors.ContainsKey(elem.Id) ? _elementColors[elem.Id] : Brushes.Gray
            }).ToList();

            ElementsList.ItemsSource = items;
        }

        // ========== Toolbar actions ==========

        private void SaveLayout_Click(object sender, RoutedEventArgs e)
        {
            // Status text is shown only when the write succeeded; a failure has already shown its
            // message box.
            if (!SaveLayout()) return;
            StatusText.Text = "Salvat!";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(52, 199, 89));

            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // The timer stops itself on its first tick, so the status text clears once after three
            // seconds.
            timer.Tick += (_, _) => { StatusText.Text = ""; timer.Stop(); };
            timer.Start();
        }

        private void ResetLayout_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Resetați layout-ul etichetei la valorile implicite?",
                "Resetare", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            // The defaults replace the layout only in memory. The file is unchanged until Save is
            // clicked.
            _layout = CreateDefaultLayout();
            _selectedElementId = null;

            _suppressPropertyEvents = true;
            LabelWidthBox.Text = _layout.LabelWidthMm.ToString("F0");
            LabelHeightBox.Text = _layout.LabelHeightMm.ToString("F0");
            _suppressPropertyEvents = false;

            // 600 x 300 px matches the default 100 x 50 mm at 6 px/mm on both axes.
            LabelCanvas.Width = 600;
            LabelCanvas.Height = 300;

            SelectedElementPanel.Visibility = Visibility.Collapsed;
            NoSelectionHint.Visibility = Visibility.Visible;

            RebuildCanvas();
            UpdateElementsList();
            UpdateDimensionsText();

            StatusText.Text = "Resetat!";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 149, 0));
        }

        /// <summary>
        /// Opens a modal, borderless window that draws the layout as it would print: text fields
        /// show their SampleData value (or their Label when the Id has no sample), and the QR
        /// element shows a bordered square. The preview canvas has the same pixel size and scale as
        /// the designer, so positions match.
        /// </summary>
        private void PreviewLabel_Click(object sender, RoutedEventArgs e)
        {
            var previewWindow = new Window
            {
                Title = "Previzualizare Etichetă",
                Width = 650, Height = 400,
                MinWidth = 400, MinHeight = 300,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new SolidColorBrush(Color.FromRgb(245, 245, 247)),
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.CanResize,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
            };

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                BorderBrush = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 20, ShadowDepth = 4, Opacity = 0.15,
                    Color = System.Windows.Media.Colors.Black
                }
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new Border
            {
                CornerRadius = new CornerRadius(16, 16, 0, 0),
                Background = new LinearGradientBrush(
                    Color.FromRgb(88, 86, 214),
                    Color.FromRgb(0, 122, 255),
                    new Point(0, 0), new Point(1, 0))
            };
            var headerGrid = new Grid { Margin = new Thickness(16, 0, 16, 0) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var headerText = new TextBlock
            {
                Text = "Previzualizare Etichetă",
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerGrid.Children.Add(headerText);

            var closeBtn = new Button
            {
                Content = "✕",
                FontSize = 12,
                Width = 28, Height = 28,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brushes.White,
                Cursor = Cursors.Hand
            };
            var closeTemplate = new ControlTemplate(typeof(Button));
            closeTemplate.VisualTree = CreateCloseButtonTemplate();
            closeBtn.Template = closeTemplate;
            closeBtn.Click += (_, _) => previewWindow.Close();
            Grid.SetColumn(closeBtn, 1);
            headerGrid.Children.Add(closeBtn);

            header.Child = headerGrid;
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var previewBorder = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(4),
                BorderBrush = new SolidColorBrush(Color.FromRgb(210, 210, 215)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20)
            };

            var previewCanvas = new Canvas
            {
                Width = LabelCanvas.Width, Height = LabelCanvas.Height,
                Background = Brushes.White,
                ClipToBounds = true
            };

            foreach (var elem in _layout.Elements)
            {
                // Ids without a sample value fall back to their Label.
                string val = SampleData.ContainsKey(elem.Id) ? SampleData[elem.Id] : elem.Label;

                if (elem.Id == "qr_code")
                {
                    var qrBorder = new Border
                    {
                        Width = (elem.WidthMm ?? 20) * ScaleX,
                        Height = (elem.HeightMm ?? 20) * ScaleY,
                        BorderBrush = new SolidColorBrush(Color.FromRgb(28, 28, 30)),
                        BorderThickness = new Thickness(2),
                        Background = Brushes.White
                    };
                    var qrGrid = new Grid();
                    var qrText = new TextBlock
                    {
                        Text = "QR",
                        FontSize = Math.Max(12, Math.Min(qrBorder.Width, qrBorder.Height) / 2.5),
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(28, 28, 30)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    qrGrid.Children.Add(qrText);
                    qrBorder.Child = qrGrid;
                    Canvas.SetLeft(qrBorder, elem.XMm * ScaleX);
                    Canvas.SetTop(qrBorder, elem.YMm * ScaleY);
                    previewCanvas.Children.Add(qrBorder);
                }
                else
                {
                    var textBlock = new TextBlock
                    {
                        Text = val,
                        FontSize = elem.FontSize * ScaleX / 6.0,
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                        Foreground = new SolidColorBrush(Color.FromRgb(28, 28, 30))
                    };
                    Canvas.SetLeft(textBlock, elem.XMm * ScaleX);
                    Canvas.SetTop(textBlock, elem.YMm * ScaleY);
                    previewCanvas.Children.Add(textBlock);
                }
            }

            previewBorder.Child = previewCanvas;
            Grid.SetRow(previewBorder, 1);
            grid.Children.Add(previewBorder);
            card.Child = grid;
            previewWindow.Content = card;

            // With no window chrome, dragging the gradient header is the only way to move the
            // preview.
            header.MouseLeftButtonDown += (_, _) => previewWindow.DragMove();
            // ShowDialog blocks the designer until the preview is closed through its close button.
            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Replaces the default button look with a transparent 28 px circle that holds only the
        /// button's content, so the close glyph sits on the header gradient with no standard button
        /// frame.
        /// </summary>
        private static FrameworkElementFactory CreateCloseButtonTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            border.SetValue(Border.WidthProperty, 28.0);
            border.SetValue(Border.HeightProperty, 28.0);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            return border;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
