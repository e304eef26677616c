/*
 * Shows a borderless window for editing the Excel export settings and saves them back through the
 * shared settings service. The constructor loads the stored settings and LoadSettings copies them
 * into the controls. Save_Click writes every control back into the same settings object and saves
 * it; Cancel leaves it unsaved. Colour text boxes drive small preview borders, and clicking a
 * preview opens a palette popup that fills the text box beside it. The column list is a local copy
 * that the user reorders by drag and drop, and its final order is turned into Order values only on
 * save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Aplicactie_brutarie.Data;

namespace Aplicactie_brutarie
{
    public partial class ExcelExportSettingsDialog : Window
    {
        /// <summary>
        /// Loaded once in the constructor and changed only in Save_Click, so cancelling leaves the
        /// stored settings as they were.
        /// </summary>
        private ExcelExportSettings _settings;
        /// <summary>
        /// Holds copies of the configured columns. The ListBox binds to this collection, so
        /// drag-and-drop moves here show at once, and Save_Click reads the final order from it.
        /// </summary>
        private readonly ObservableCollection<ExcelColumn> _columns = new();
        /// <summary>
        /// Five rows of eight hex colours, forty swatches in all, laid out by the popup's
        /// eight-swatch-wide wrap panel.
        /// </summary>
        private static readonly string[] PaletteColors = [
            "#000000", "#333333", "#555555", "#777777", "#999999", "#BBBBBB", "#DDDDDD", "#FFFFFF",
            "#FF0000", "#FF4444", "#FF6666", "#FF9999", "#FFCCCC", "#F8D7DA", "#FFF3CD", "#FFE0B2",
            "#FF9800", "#FFB74D", "#FFC107", "#FFEB3B", "#CDDC39", "#8BC34A", "#4CAF50", "#009688",
            "#00BCD4", "#03A9F4", "#2196F3", "#1976D2", "#3F51B5", "#673AB7", "#9C27B0", "#E91E63",
            "#007AFF", "#5856D6", "#34C759", "#FF3B30", "#E8F0FE", "#D4EDDA", "#D6D8DB", "#F8F9FA"
        ];

        public ExcelExportSettingsDialog()
        {
            InitializeComponent();
            Helpers.BorderlessResizeHelper.Enable(this);
            // The settings must be loaded before LoadSettings runs, because every control value is
            // read from _settings.
            _settings = ExcelExportSettingsService.Instance.Load();
            LoadSettings();
        }

        private void LoadSettings()
        {
            // The checkbox asks the opposite question from the stored flag: checked means stores
            // as rows, so StoresAsColumns is saved as false.
            ChkStoresAsRows.IsChecked = !_settings.StoresAsColumns;
            ChkVerticalHeaders.IsChecked = _settings.VerticalStoreHeaders;
            ChkFreezeHeader.IsChecked = _settings.FreezeHeaderRow;
            ChkAutoFitColumns.IsChecked = _settings.AutoFitColumns;
            ChkMergeStoreHeaders.IsChecked = _settings.MergeStoreHeaders;

            // A null stored value falls back to a default here. SelectComboItem also picks the
            // first item when nothing matches.
            SelectComboItem(CmbPageOrientation, _settings.PageOrientation ?? "Landscape");
            SelectComboItem(CmbFontFamily, _settings.FontFamily);
            TxtHeaderFontSize.Text = _settings.HeaderFontSize.ToString();
            TxtHeaderFontColor.Text = _settings.HeaderFontColor;
            SelectComboItem(CmbHeaderAlignment, _settings.HeaderAlignment ?? "Center");
            TxtHeaderRowHeight.Text = _settings.HeaderRowHeight.ToString();
            TxtTitleFontColor.Text = _settings.TitleFontColor;
            TxtTitleBgColor.Text = _settings.TitleBackgroundColor;
            SelectComboItem(CmbDataAlignment, _settings.DataAlignment ?? "Left");
            TxtRowHeight.Text = _settings.RowHeight.ToString();

            // Number formats go through SetEditableComboText, because a custom format may not be
            // one of the listed items and then appears as typed text.
            SetEditableComboText(CmbQtyFormat, _settings.NumberFormatQuantity ?? "#,##0");
            SetEditableComboText(CmbCurrFormat, _settings.NumberFormatCurrency ?? "#,##0.00");

            ChkShowLogo.IsChecked = _settings.ShowCompanyLogo;
            TxtLogoPath.Text = _settings.CompanyLogoPath ?? "";

            SelectComboItem(CmbBorderStyle, _settings.BorderStyle);
            TxtBorderColor.Text = _settings.BorderColor;

            ChkAlternatingRows.IsChecked = _settings.UseAlternatingRows;
            TxtAlternatingColor.Text = _settings.AlternatingRowColor;

            ChkHighlightZeros.IsChecked = _settings.HighlightZeros;
            TxtZeroColor.Text = _settings.HighlightZeroColor;
            ChkHighlightNegatives.IsChecked = _settings.HighlightNegatives;
            TxtNegativeColor.Text = _settings.HighlightNegativeColor;
            ChkHighlightAboveTarget.IsChecked = _settings.HighlightAboveTarget;
            TxtTargetThreshold.Text = _settings.TargetThreshold.ToString();
            TxtTargetColor.Text = _settings.HighlightAboveTargetColor;
            ChkBlankForZero.IsChecked = _settings.BlankForZero;

            // Each column is copied into a new object, so reordering or toggling in the list does
            // not touch _settings.Columns until Save_Click replaces it.
            _columns.Clear();
            foreach (var col in _settings.Columns ?? ExcelExportSettings.GetDefaultColumns())
                _columns.Add(new ExcelColumn { Key = col.Key, Label = col.Label, Visible = col.Visible, Order = col.Order });
            ColumnOrderList.ItemsSource = _columns;

            // The previews are refreshed once after all colour boxes are filled, so every swatch
            // matches the loaded text.
            UpdateAllColorPreviews();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A null IsChecked (indeterminate) counts as unchecked, and the result is inverted
            // back to the column-oriented flag.
            _settings.StoresAsColumns = !(ChkStoresAsRows.IsChecked ?? false);
            _settings.VerticalStoreHeaders = ChkVerticalHeaders.IsChecked ?? false;
            _settings.FreezeHeaderRow = ChkFreezeHeader.IsChecked ?? false;
            _settings.AutoFitColumns = ChkAutoFitColumns.IsChecked ?? false;
            _settings.MergeStoreHeaders = ChkMergeStoreHeaders.IsChecked ?? false;

            _settings.PageOrientation = (CmbPageOrientation.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Landscape";
            _settings.FontFamily = (CmbFontFamily.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Segoe UI";
            // Numeric fields are written only when they parse. Text such as "abc" keeps the value
            // loaded from the settings instead of resetting it.
            if (double.TryParse(TxtHeaderFontSize.Text, out var hfs)) _settings.HeaderFontSize = hfs;
            _settings.HeaderFontColor = TxtHeaderFontColor.Text;
            _settings.HeaderAlignment = (CmbHeaderAlignment.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Center";
            if (double.TryParse(TxtHeaderRowHeight.Text, out var hrh)) _settings.HeaderRowHeight = hrh;
            _settings.TitleFontColor = TxtTitleFontColor.Text;
            _settings.TitleBackgroundColor = TxtTitleBgColor.Text;
            _settings.DataAlignment = (CmbDataAlignment.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Left";
            if (double.TryParse(TxtRowHeight.Text, out var rh)) _settings.RowHeight = rh;
            // A null result from GetEditableComboText, when nothing is selected and the text is
            // blank, falls back to the default format.
            _settings.NumberFormatQuantity = GetEditableComboText(CmbQtyFormat) ?? "#,##0";
            _settings.NumberFormatCurrency = GetEditableComboText(CmbCurrFormat) ?? "#,##0.00";

            _settings.ShowCompanyLogo = ChkShowLogo.IsChecked ?? false;
            _settings.CompanyLogoPath = TxtLogoPath.Text;

            _settings.BorderStyle = (CmbBorderStyle.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Thin";
            _settings.BorderColor = TxtBorderColor.Text;

            _settings.UseAlternatingRows = ChkAlternatingRows.IsChecked ?? false;
            _settings.AlternatingRowColor = TxtAlternatingColor.Text;

            _settings.HighlightZeros = ChkHighlightZeros.IsChecked ?? false;
            _settings.HighlightZeroColor = TxtZeroColor.Text;
            _settings.HighlightNegatives = ChkHighlightNegatives.IsChecked ?? false;
            _settings.HighlightNegativeColor = TxtNegativeColor.Text;
            _settings.HighlightAboveTarget = ChkHighlightAboveTarget.IsChecked ?? false;
            _settings.HighlightAboveTargetColor = TxtTargetColor.Text;

            if (int.TryParse(TxtTargetThreshold.Text, out var thr)) _settings.TargetThreshold = thr;
            _settings.BlankForZero = ChkBlankForZero.IsChecked ?? false;

            // The columns are rebuilt with Order set to their list position. For example, after C
            // is dragged above A and B, the list C, A, B is saved with Orders 0, 1 and 2.
            var newCols = new List<ExcelColumn>();
            for (int i = 0; i < _columns.Count; i++)
                newCols.Add(new ExcelColumn { Key = _columns[i].Key, Label = _columns[i].Label, Visible = _columns[i].Visible, Order = i });
            _settings.Columns = newCols;

            // DialogResult is set to true only after a successful save, so the caller can tell a
            // save from a cancel.
            ExcelExportSettingsService.Instance.Save(_settings);
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so other buttons are ignored here.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        #region Color Handling

        private void ColorText_Changed(object sender, TextChangedEventArgs e)
        {
            UpdateAllColorPreviews();
        }

        private void UpdateAllColorPreviews()
        {
            UpdateColorPreview(TxtBorderColor, BorderColorPreview);
            UpdateColorPreview(TxtAlternatingColor, AlternatingColorPreview);
            UpdateColorPreview(TxtZeroColor, ZeroColorPreview);
            UpdateColorPreview(TxtNegativeColor, NegativeColorPreview);
            UpdateColorPreview(TxtTargetColor, TargetColorPreview);
            UpdateColorPreview(TxtHeaderFontColor, HeaderFontColorPreview);
            UpdateColorPreview(TxtTitleFontColor, TitleFontColorPreview);
            UpdateColorPreview(TxtTitleBgColor, TitleBgColorPreview);
        }

        /// <summary>
        /// Parses any text that WPF's ColorConverter accepts. Text that does not parse shows a
        /// transparent preview instead of an error. It returns when either element is null.
        /// </summary>
        private static void UpdateColorPreview(TextBox? textBox, Border? preview)
        {
            if (textBox is null || preview is null) return;
            try
            {
                preview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(textBox.Text));
            }
            catch
            {
                preview.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// The clicked preview must sit directly before its TextBox in a StackPanel. If it does
        /// not, no popup opens.
        /// </summary>
        private void ColorPreview_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border preview) return;
            var targetTextBox = FindSiblingTextBox(preview);
            if (targetTextBox is null) return;

            // StaysOpen false closes the palette when the user clicks outside it.
            // AllowsTransparency lets the rounded corner and drop shadow render over whatever is
            // behind the popup.
            var popup = new Popup
            {
                PlacementTarget = preview,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true
            };

            // The width is eight 26-pixel cells. Each 22-pixel swatch plus its 1-pixel margins
            // takes 24 pixels, so eight fit per row and the forty colours make five rows.
            var wrapPanel = new WrapPanel
            {
                Width = 8 * 26,
                Background = Brushes.White,
                Margin = new Thickness(0)
            };

            var outerBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D2D2D7")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6),
                Child = wrapPanel,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 2,
                    Opacity = 0.15,
                    Color = Colors.Black
                }
            };

            foreach (var hex in PaletteColors)
            {
                var swatch = new Border
                {
                    Width = 22,
                    Height = 22,
                    Margin = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D2D2D7")),
                    BorderThickness = new Thickness(0.5),
                    Cursor = Cursors.Hand,
                    ToolTip = hex
                };
                try
                {
                    swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                }
                catch
                {
                    swatch.Background = Brushes.Transparent;
                }

                // Each swatch captures its own hex value and the target box. Setting the text lets
                // any TextChanged handler on that box refresh its preview before the popup closes.
                swatch.MouseLeftButtonDown += (_, _) =>
                {
                    targetTextBox.Text = hex;
                    popup.IsOpen = false;
                };

                wrapPanel.Children.Add(swatch);
            }

            popup.Child = outerBorder;
            popup.IsOpen = true;
        }

        private static TextBox? FindSiblingTextBox(Border preview)
        {
            // Finds the preview's index among the panel's children and returns the very next child
            // only if it is a TextBox.
            if (preview.Parent is not StackPanel parent) return null;
            int idx = -1;
            for (int i = 0; i < parent.Children.Count; i++)
            {
                if (parent.Children[i] == preview) { idx = i; break; }
            }
            if (idx >= 0 && idx + 1 < parent.Children.Count && parent.Children[idx + 1] is TextBox tb)
                return tb;
            return null;
        }

        #endregion

        #region Logo Browse

        private void BrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Selectează logo companie",
                Filter = "Imagini|*.png;*.jpg;*.jpeg;*.bmp|Toate fișierele|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
            };
            if (dlg.ShowDialog() == true)
                TxtLogoPath.Text = dlg.FileName;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Matching ignores case, so a stored "landscape" selects the "Landscape" item. Empty
        /// input, or input with no match, selects index 0.
        /// </summary>
        private static void SelectComboItem(ComboBox combo, string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                combo.SelectedIndex = 0;
                return;
            }
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Unlike SelectComboItem, this needs an exact ordinal match. Any other value is put in the
        /// editable text instead of being replaced by a default.
        /// </summary>
        private static void SetEditableComboText(ComboBox combo, string? value)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Content?.ToString(), value, StringComparison.Ordinal))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.Text = value;
        }

        /// <summary>
        /// A selected item wins over typed text. Whitespace-only text returns null so the caller
        /// can apply its default.
        /// </summary>
        private static string? GetEditableComboText(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString();
            if (!string.IsNullOrWhiteSpace(combo.Text))
                return combo.Text;
            return null;
        }

        /// <summary>
        /// Walks up from the element that raised a mouse event to the first parent of type T, or
        /// null when there is none. Text runs are not visuals, so their parent is the logical one.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null && current is not T)
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            return current as T;
        }

        #endregion

        #region Column Drag & Drop

        /// <summary>
        /// Recorded on every press and compared with later mouse moves, to tell a click from the
        /// start of a drag.
        /// </summary>
        private Point _dragStartPoint;

        private void ColumnList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Positions are taken relative to the same reference (null) here and in the move
            // handler, so their difference is a true distance.
            _dragStartPoint = e.GetPosition(null);
        }

        private void ColumnList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(null);
            var diff = _dragStartPoint - pos;
            // A drag starts only once the pointer moves beyond the system minimum drag distance on
            // either axis. Small jitters during a click on a checkbox or item then do not start a
            // drag.
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                var listBox = sender as ListBox;
                // The original source may be a text run or a border inside the item template, so
                // the code walks up to the ListBoxItem that holds the bound column.
                var item = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
                if (item != null && listBox != null &&
                    item.DataContext is ExcelColumn col)
                {
                    // The column object itself is the drag payload, and Drop finds it again by
                    // reference in _columns.
                    DragDrop.DoDragDrop(listBox, col, DragDropEffects.Move);
                }
            }
        }

        private void ColumnList_DragOver(object sender, DragEventArgs e)
        {
            // Only ExcelColumn payloads show the move cursor. Marking the event handled keeps the
            // chosen effect from being overridden.
            if (!e.Data.GetDataPresent(typeof(ExcelColumn)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void ColumnList_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ExcelColumn))) return;
            if (e.Data.GetData(typeof(ExcelColumn)) is not ExcelColumn draggedColumn) return;
            // A drop on empty space below the items finds no ListBoxItem and changes nothing.
            var targetItem = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
            if (targetItem is null) return;
            var targetColumn = targetItem.DataContext as ExcelColumn;
            if (targetColumn is null || draggedColumn == targetColumn) return;

            // Move puts the dragged column at the target's index. With A, B, C, D, dragging A onto
            // C gives indices 0 and 2, and the list becomes B, C, A, D.
            int oldIndex = _columns.IndexOf(draggedColumn);
            int newIndex = _columns.IndexOf(targetColumn);
            if (oldIndex >= 0 && newIndex >= 0)
                _columns.Move(oldIndex, newIndex);
        }

        #endregion
    }
}
