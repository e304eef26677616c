/*
 * Runs a four-step wizard that imports rows from an Excel or CSV file. File loading, template
 * generation and cancellation are handed to a view model built around the import service taken
 * from the application's service container. The window listens for changes to the view model's
 * CurrentStep: each change shows the matching step panel, and entering step 3 rebuilds the preview
 * grid's columns from the current column mappings. The preview cells are built in code as a status
 * glyph, one read-only column per mapped field, a joined error list and a duplicate-resolution
 * combo box. Three value converters at the end of the file support these bindings.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using Aplicactie_brutarie.ViewModels;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Data.Interfaces;

namespace Aplicactie_brutarie
{
    public partial class ExcelImportWizard : Window
    {
        /// <summary>
        /// Assigned once in the constructor and also used as the DataContext, so XAML bindings and
        /// this code-behind share the same step, mapping and import state.
        /// </summary>
        private readonly ExcelImportViewModel _viewModel;

        public ExcelImportWizard()
        {
            InitializeComponent();

            // App.Services must already be set up before this window is created, and
            // GetRequiredService throws InvalidOperationException if IExcelImportService is not
            // registered.
            var excelService = App.Services.GetRequiredService<IExcelImportService>();
            _viewModel = new ExcelImportViewModel(excelService);
            DataContext = _viewModel;

            // The handler is attached only after the view model is built, so only CurrentStep
            // changes made after this line reach the panels and the preview grid.
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Filtering on the property name keeps every other view model notification from
            // toggling panels or rebuilding the grid.
            if (e.PropertyName == nameof(ExcelImportViewModel.CurrentStep))
            {
                UpdateStepVisibility();

                // The columns are rebuilt each time step 3 is entered, not once. This way,
                // mappings changed in step 2 after going back are reflected in the preview.
                if (_viewModel.CurrentStep == 3)
                {
                    BuildPreviewColumns();
                }
            }
        }

        /// <summary>
        /// Exactly one panel is visible when CurrentStep is 1 to 4. Any other value collapses all
        /// four panels.
        /// </summary>
        private void UpdateStepVisibility()
        {
            Step1Panel.Visibility = _viewModel.CurrentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2Panel.Visibility = _viewModel.CurrentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3Panel.Visibility = _viewModel.CurrentStep == 3 ? Visibility.Visible : Visibility.Collapsed;
            Step4Panel.Visibility = _viewModel.CurrentStep == 4 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            // FilterIndex is one-based, so 1 selects the combined xlsx and csv filter as the
            // default.
            var dialog = new OpenFileDialog
            {
                Title = "Selecteaza fisier pentru import",
                Filter = "Excel/CSV (*.xlsx;*.csv)|*.xlsx;*.csv|Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
                FilterIndex = 1
            };

            // ShowDialog returns a nullable bool, and both false and null (dialog cancelled) leave
            // the wizard unchanged.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // If LoadFile throws, the error is logged and shown and the window stays open.
                    // The view model keeps whatever state LoadFile had reached before the
                    // exception.
                    _viewModel.LoadFile(dialog.FileName);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, $"[ExcelImport] Eroare la incarcarea fisierului");
                    MessageBox.Show($"Eroare la incarcarea fisierului:\n\n{ex.Message}",
                        "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void DownloadTemplate_Click(object sender, RoutedEventArgs e)
        {
            var entityType = _viewModel.SelectedEntityType;
            // A null or empty entity type stops the save dialog from opening, because the type is
            // needed for the dialog title and the default file name.
            if (string.IsNullOrEmpty(entityType))
            {
                MessageBox.Show("Selecteaza mai intai tipul de entitate.", "Atentie",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = $"Salveaza template {entityType}",
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"Template_{entityType}.xlsx"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The success message is shown only if GenerateTemplate returns without
                    // throwing.
                    _viewModel.GenerateTemplate(dialog.FileName);
                    MessageBox.Show($"Template salvat cu succes:\n{dialog.FileName}",
                        "Succes", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, $"[ExcelImport] Eroare la generarea template-ului");
                    MessageBox.Show($"Eroare la generarea template-ului:\n\n{ex.Message}",
                        "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // While an import is running, Cancel never closes the window. Answering Yes asks the
            // view model to cancel and answering No leaves the import running. In both cases the
            // user has to press Cancel again to close.
            if (_viewModel.IsImporting)
            {
                var result = MessageBox.Show("Importul este in desfasurare. Doresti sa anulezi?",
                    "Confirmare", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Execute is called directly, without checking CanExecute first.
                    _viewModel.CancelImportCommand.Execute(null);
                }
                return;
            }

            Close();
        }

        private void BuildPreviewColumns()
        {
            // Clearing first prevents duplicate columns from stacking up when step 3 is entered
            // more than once.
            PreviewDataGrid.Columns.Clear();

            // Row number column
            PreviewDataGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn
            {
                Header = "#",
                Binding = new System.Windows.Data.Binding("RowNumber"),
                Width = new System.Windows.Controls.DataGridLength(50),
                IsReadOnly = true
            });

            // Status indicator
            PreviewDataGrid.Columns.Add(new System.Windows.Controls.DataGridTemplateColumn
            {
                Header = "Status",
                Width = new System.Windows.Controls.DataGridLength(70),
                CellTemplate = CreateStatusCellTemplate()
            });

            // Dynamic columns from mapped fields
            foreach (var mapping in _viewModel.ColumnMappings)
            {
                // Mappings with an empty field or "Ignora" get no column. For example, mappings to
                // "Name", "Ignora" and "" produce a single Name column between Status and Erori.
                // Its path Fields[Name] binds through the row's Fields indexer, using the field
                // name as the key.
                if (!string.IsNullOrEmpty(mapping.MappedField) && mapping.MappedField != "Ignora")
                {
                    PreviewDataGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn
                    {
                        Header = mapping.MappedField,
                        Binding = new System.Windows.Data.Binding($"Fields[{mapping.MappedField}]"),
                        IsReadOnly = true
                    });
                }
            }

            // Errors column
            PreviewDataGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn
            {
                Header = "Erori",
                Binding = new System.Windows.Data.Binding("Errors")
                {
                    Converter = new ErrorListToStringConverter()
                },
                Width = new System.Windows.Controls.DataGridLength(200),
                IsReadOnly = true
            });

            // Duplicate resolution column (visible only for duplicate rows)
            PreviewDataGrid.Columns.Add(new System.Windows.Controls.DataGridTemplateColumn
            {
                Header = "Rezolvare duplicat",
                Width = new System.Windows.Controls.DataGridLength(140),
                CellTemplate = CreateDuplicateResolutionTemplate()
            });
        }

        /// <summary>
        /// Builds a cell showing a centered TextBlock whose text and colour come only from a style.
        /// The style's base setters give a gray "?" for any status that no trigger matches. Each
        /// DataTrigger compares the row's Status with one RowStatus value, so Valid shows a green
        /// "OK" and Error shows a red "X". Duplicate and Warning share the same yellow "!".
        /// </summary>
        private static System.Windows.DataTemplate CreateStatusCellTemplate()
        {
            var template = new System.Windows.DataTemplate();
            var textFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));

            textFactory.SetValue(System.Windows.Controls.TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            textFactory.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 14.0);

            // Default style: "?"
            var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
            style.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.TextProperty, "?"));
            style.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.ForegroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray)));

            // Style trigger: Valid = green OK
            var validTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("Status"),
                Value = RowStatus.Valid
            };
            validTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.TextProperty, "OK"));
            validTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.ForegroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 222, 128))));
            style.Triggers.Add(validTrigger);

            // Style trigger: Error = red X
            var errorTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("Status"),
                Value = RowStatus.Error
            };
            errorTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.TextProperty, "X"));
            errorTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.ForegroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 107, 107))));
            style.Triggers.Add(errorTrigger);

            // Style trigger: Duplicate = yellow warning
            var dupTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("Status"),
                Value = RowStatus.Duplicate
            };
            dupTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.TextProperty, "!"));
            dupTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.ForegroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 217, 61))));
            style.Triggers.Add(dupTrigger);

            // Style trigger: Warning = yellow warning
            var warnTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("Status"),
                Value = RowStatus.Warning
            };
            warnTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.TextProperty, "!"));
            warnTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.TextBlock.ForegroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 217, 61))));
            style.Triggers.Add(warnTrigger);

            // Text and Foreground are set only inside the style and never as local values. A local
            // value outranks style trigger setters in dependency property precedence, so setting
            // them locally would stop the triggers from having any effect.
            textFactory.SetValue(System.Windows.Controls.TextBlock.StyleProperty, style);

            template.VisualTree = textFactory;
            return template;
        }

        /// <summary>
        /// Builds a combo box per row whose options are every DuplicateResolution value, in the
        /// order Enum.GetValues returns them. The TwoWay binding with UpdateSourceTrigger set to
        /// PropertyChanged writes the user's choice back to the row's DuplicateResolution as soon
        /// as the selection changes.
        /// </summary>
        private static System.Windows.DataTemplate CreateDuplicateResolutionTemplate()
        {
            var template = new System.Windows.DataTemplate();
            var comboFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.ComboBox));

            comboFactory.SetValue(System.Windows.Controls.ComboBox.FontSizeProperty, 11.0);
            comboFactory.SetValue(System.Windows.Controls.ComboBox.PaddingProperty, new System.Windows.Thickness(4, 2, 4, 2));

            // Binding pentru SelectedItem TwoWay
            comboFactory.SetBinding(System.Windows.Controls.ComboBox.SelectedItemProperty,
                new System.Windows.Data.Binding("DuplicateResolution")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });

            // Optiuni din valorile enum-ului
            comboFactory.SetValue(System.Windows.Controls.ComboBox.ItemsSourceProperty,
                Enum.GetValues(typeof(DuplicateResolution)));

            // Visibility binding - afiseaza ComboBox-ul DOAR pentru duplicate
            var visibilityBinding = new System.Windows.Data.Binding("Status")
            {
                Converter = new RowStatusToVisibilityConverter()
            };
            // Visibility follows the row's Status through the converter, so the combo box appears
            // only on Duplicate rows. If a row's status changes and the row raises a change
            // notification for Status, the combo box shows or hides again.
            comboFactory.SetBinding(System.Windows.Controls.ComboBox.VisibilityProperty, visibilityBinding);

            template.VisualTree = comboFactory;
            return template;
        }
    }

    /// <summary>
    /// Inverts a boolean into visibility. Only a boolean true gives Collapsed, and false, null or
    /// any non-bool value gives Visible.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b && b)
                return System.Windows.Visibility.Collapsed;
            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both Hidden and Collapsed convert back to true, so the round trip is not exact for
            // Hidden.
            if (value is System.Windows.Visibility v && v != System.Windows.Visibility.Visible)
                return true;
            return false;
        }
    }

    /// <summary>
    /// Joins the row's error messages with "; ". For example, a list of "Pret lipsa" and "Cod
    /// invalid" becomes "Pret lipsa; Cod invalid". Only a List&lt;string&gt; is joined, so any
    /// other collection type, null or an empty list shows an empty string.
    /// </summary>
    public class ErrorListToStringConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is System.Collections.Generic.List<string> list && list.Count > 0)
                return string.Join("; ", list);
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion runs only one way. The preview column is read-only and never writes the
            // text back to the row.
            throw new NotSupportedException();
        }
    }

    public class RowStatusToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Only RowStatus.Duplicate gives Visible. Any other status, null or a non-RowStatus value
        /// collapses the element.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Return Visible only for Duplicate status, otherwise Collapsed
            if (value is RowStatus status && status == RowStatus.Duplicate)
                return System.Windows.Visibility.Visible;
            return System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visibility is never converted back to a status, so any binding that uses this
            // converter must stay one-way.
            throw new NotSupportedException();
        }
    }
}
