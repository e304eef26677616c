/*
 * Backs an Excel export preview window: it loads the saved export options into observable
 * properties, reads each selected route's stores and order items through the repositories, and
 * turns them into a DataTable that the window binds to as a DataView. BuildSettings overlays the
 * window's values on the stored settings, so the preview and the exported files come from the same
 * BuildPreviewTable with the same options. Route data is cached per route id and shared by preview
 * and export. FinalizeExport must run before ExportSelectedRoutesAsync, because it fixes the
 * routes and settings the export uses and saves those settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Data.Interfaces;
using Aplicactie_brutarie.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Aplicactie_brutarie.ViewModels
{
    public partial class ExcelPreviewViewModel : ObservableObject
    {
        private readonly IExcelExportSettingsService _settingsService;
        private readonly List<Route> _allRoutes;
        private readonly List<Product> _products;
        private readonly string _currentShift;
        /// <summary>
        /// True while RefreshPreviewAsync is awaiting data; a second call made in that time returns
        /// at once, so it does not rebuild the preview.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set only during synchronous batches of assignments (loading saved settings, selecting or
        /// clearing all routes), so any RefreshPreviewAsync call made meanwhile does nothing.
        /// </summary>
        private bool _suppressRefresh;

        [ObservableProperty]
        private string _subtitle = "";

        [ObservableProperty]
        private string _infoText = "";

        [ObservableProperty]
        private DataView? _previewData;

        [ObservableProperty]
        private bool _showLoading;

        [ObservableProperty]
        private bool _showEmpty = true;

        [ObservableProperty]
        private bool _storesAsColumns = true;

        [ObservableProperty]
        private bool _showDate = true;

        [ObservableProperty]
        private bool _showTotal = true;

        [ObservableProperty]
        private bool _showPrice;

        [ObservableProperty]
        private bool _hideZeroProducts = true;

        [ObservableProperty]
        private bool _blankForZero = true;

        [ObservableProperty]
        private bool _boldHeaders = true;

        [ObservableProperty]
        private bool _showBorders = true;

        [ObservableProperty]
        private bool _freezeHeaderRow = true;

        [ObservableProperty]
        private double _fontSize = 9;

        [ObservableProperty]
        private bool _isLandscape = true;

        /// <summary>
        /// One item per route passed in, in the same order; only the route matching currentRoute
        /// starts selected, and none does when currentRoute is null.
        /// </summary>
        public List<RouteCheckItem> RouteItems { get; }

        /// <summary>
        /// Empty until FinalizeExport fills it with the checked routes, in the order of the route
        /// list.
        /// </summary>
        public List<Route> SelectedRoutes { get; private set; } = new();

        public ExcelExportSettings CollectedSettings { get; private set; } = new();

        /// <summary>
        /// Keyed by route id and never cleared here, so once a route is loaded, later previews and
        /// the export reuse that first load without querying the repositories again.
        /// </summary>
        private readonly Dictionary<int, List<(Store store, int orderId, List<OrderItem> items)>> _routeDataCache = new();

        public ExcelPreviewViewModel(
            IExcelExportSettingsService settingsService,
            List<Route> routes,
            Route? currentRoute,
            List<Product> products,
            string currentShift)
        {
            _settingsService = settingsService;
            _allRoutes = routes;
            _products = products;
            _currentShift = currentShift;

            RouteItems = routes.Select(r => new RouteCheckItem
            {
                Id = r.Id,
                Name = r.Name,
                IsSelected = currentRoute != null && r.Id == currentRoute.Id
            }).ToList();

            // Runs after RouteItems exists, and under _suppressRefresh, so applying the saved
            // options does not trigger a preview load.
            LoadSavedSettings();
        }

        private void LoadSavedSettings()
        {
            _suppressRefresh = true;
            var s = _settingsService.Load();
            StoresAsColumns = s.StoresAsColumns;
            ShowDate = s.ShowDate;
            ShowTotal = s.ShowTotal;
            ShowPrice = s.ShowPrice;
            HideZeroProducts = s.HideZeroProducts;
            BlankForZero = s.BlankForZero;
            BoldHeaders = s.BoldHeaders;
            ShowBorders = s.ShowBorders;
            FreezeHeaderRow = s.FreezeHeaderRow;
            FontSize = s.FontSize;
            // Any stored orientation other than "landscape", in any letter case, becomes portrait;
            // BuildSettings writes it back in lowercase.
            IsLandscape = string.Equals(s.PageOrientation, "landscape", StringComparison.OrdinalIgnoreCase);
            _suppressRefresh = false;
        }

        public ExcelExportSettings BuildSettings()
        {
            // A copy of the stored settings with this window's options set, so saving from here
            // does not overwrite the others; the stored instance itself is left unchanged.
            return _settingsService.Load() with
            {
                StoresAsColumns = StoresAsColumns,
                ShowDate = ShowDate,
                ShowTotal = ShowTotal,
                ShowPrice = ShowPrice,
                HideZeroProducts = HideZeroProducts,
                BlankForZero = BlankForZero,
                BoldHeaders = BoldHeaders,
                ShowBorders = ShowBorders,
                FreezeHeaderRow = FreezeHeaderRow,
                FontSize = FontSize,
                PageOrientation = IsLandscape ? "landscape" : "portrait"
            };
        }

        private async Task<List<(Store, int orderId, List<OrderItem>)>> LoadRouteDataAsync(int routeId)
        {
            // A cached route returns without awaiting anything.
            if (_routeDataCache.TryGetValue(routeId, out var cached))
                return cached;

            var ct = CancellationToken.None;
            // A null result counts as no stores, so the route yields an empty list that is still
            // cached.
            var stores = await StoreRepository.GetForRouteAsync(routeId, ct) ?? new List<Store>();
            var data = new List<(Store store, int orderId, List<OrderItem> items)>();

            foreach (var store in stores)
            {
                // Stores are handled one after another: each draft order id is awaited before its
                // items are read, so the list keeps the stores' order.
                var orderId = await OrderRepository.GetOrCreateDraftOrderIdAsync(
                    store.Id, routeId, _currentShift, ct);
                var items = await OrderRepository.GetItemsAsync(orderId, ct);
                data.Add((store, orderId, items));
            }

            _routeDataCache[routeId] = data;
            return data;
        }

        public async Task RefreshPreviewAsync()
        {
            // Nothing is done while a load runs or while a batch of assignments is under way.
            if (_isLoading || _suppressRefresh) return;

            var selectedRouteIds = RouteItems.Where(r => r.IsSelected).Select(r => r.Id).ToHashSet();
            if (selectedRouteIds.Count == 0)
            {
                PreviewData = null;
                ShowEmpty = true;
                InfoText = "";
                return;
            }

            _isLoading = true;
            ShowEmpty = false;
            ShowLoading = true;

            try
            {
                // Only one route is previewed, even when several are checked; the others are
                // reported in InfoText.
                var firstRouteId = selectedRouteIds.First();
                var ordersData = await LoadRouteDataAsync(firstRouteId);
                var routeName = _allRoutes.FirstOrDefault(r => r.Id == firstRouteId)?.Name ?? "";

                var settings = BuildSettings();
                var dt = BuildPreviewTable(ordersData, settings);
                PreviewData = dt.DefaultView;

                // With stores as rows, the columns are Magazin, one per product and TOTAL; for
                // example 7 columns with ShowTotal give 7 - 2 = 5 products. With stores as
                // columns, the extra TOTAL row is subtracted instead.
                var storeCount = ordersData.Count;
                // Products are the rows, or the columns when stores are rows, without the TOTAL.
                var productCount = settings.StoresAsColumns
                    ? dt.Rows.Count - (settings.ShowTotal ? 1 : 0)
                    : dt.Columns.Count - (settings.ShowTotal ? 2 : 1);
                Subtitle = $"Traseu: {routeName}  •  {storeCount} magazine  •  {productCount} produse";

                InfoText = selectedRouteIds.Count > 1
                    ? $"Preview pentru {routeName}. {selectedRouteIds.Count} trasee selectate — fiecare va genera un fisier separat."
                    : $"1 traseu selectat: {routeName}";
            }
            catch (Exception ex)
            {
                // On failure PreviewData keeps its earlier value and ShowEmpty stays false; only
                // InfoText reports the error.
                Log.Error(ex, "[ExcelPreview] Error");
                InfoText = "Eroare la incarcare: " + ex.Message;
            }
            finally
            {
                ShowLoading = false;
                _isLoading = false;
            }
        }

        /// <summary>
        /// Rebuilds the table for the first checked route from the cache, without touching the
        /// repositories; if that route was never loaded, it leaves the preview as it is. Subtitle
        /// and InfoText are not updated.
        /// </summary>
        public void RefreshFromCache()
        {
            var selectedRouteIds = RouteItems.Where(r => r.IsSelected).Select(r => r.Id).ToHashSet();
            if (selectedRouteIds.Count == 0) return;

            // Rebuild dataview from cache with current settings (no DB reload)
            var firstRouteId = selectedRouteIds.First();
            if (_routeDataCache.TryGetValue(firstRouteId, out var ordersData))
            {
                var settings = BuildSettings();
                var dt = BuildPreviewTable(ordersData, settings);
                PreviewData = dt.DefaultView;
            }
        }

        /// <summary>
        /// Returns false and changes nothing when no route is checked; otherwise it fixes the
        /// routes and settings for the export and saves the settings.
        /// </summary>
        public bool FinalizeExport()
        {
            var selectedIds = RouteItems.Where(i => i.IsSelected).Select(i => i.Id).ToHashSet();
            if (selectedIds.Count == 0) return false;

            SelectedRoutes = _allRoutes.Where(r => selectedIds.Contains(r.Id)).ToList();
            CollectedSettings = BuildSettings();
            _settingsService.Save(CollectedSettings);
            return true;
        }

        /// <summary>
        /// Writes one .xlsx per route of SelectedRoutes into the folder, each holding the table the
        /// preview shows for it under CollectedSettings, and returns the files' paths. Characters
        /// Excel refuses in a sheet name become '_' and the name is cut to 31 characters.
        /// </summary>
        public async Task<List<string>> ExportSelectedRoutesAsync(string folder)
        {
            var paths = new List<string>();
            foreach (var route in SelectedRoutes)
            {
                // Each of [ ] : * ? / \ becomes '_' and the name is cut to 31 characters, so
                // "Nord/Sud" becomes "Nord_Sud".
                var name = new string(route.Name.Select(c => "[]:*?/\\".Contains(c) ? '_' : c).Take(31).ToArray());
                // The file name is the cleaned route name plus today's local date, for example
                // Nord_Sud_2024-05-01.xlsx.
                var path = Path.Combine(folder, $"{name}_{DateTime.Now:yyyy-MM-dd}.xlsx");
                // Uses the cache when the route was previewed, so the file shows the same data the
                // preview did.
                var table = BuildPreviewTable(await LoadRouteDataAsync(route.Id), CollectedSettings);
                ReportExcelExporter.ExportToFile(path, table, new ReportTemplateDescriptor { DisplayName = name }, CollectedSettings);
                paths.Add(path);
            }
            return paths;
        }

        public void SelectAllRoutes()
        {
            // Does not rebuild the preview; a refresh has to be requested afterwards for it to
            // show the new selection.
            _suppressRefresh = true;
            foreach (var r in RouteItems) r.IsSelected = true;
            _suppressRefresh = false;
        }

        public void DeselectAllRoutes()
        {
            _suppressRefresh = true;
            foreach (var r in RouteItems) r.IsSelected = false;
            _suppressRefresh = false;
            // With no route checked, the preview is cleared here directly, since the suppressed
            // refresh would not do it.
            PreviewData = null;
            ShowEmpty = true;
            InfoText = "";
        }

        /// <summary>
        /// Builds the grid as strings: quantities above zero as numbers, zeros as "" or "0"
        /// depending on BlankForZero. Columns are named after store and product names, so within a
        /// route these names must be distinct and must not clash with Produs, Pret, Magazin or
        /// TOTAL, or DataTable.Columns.Add throws.
        /// </summary>
        private DataTable BuildPreviewTable(List<(Store, int, List<OrderItem>)> ordersData, ExcelExportSettings settings)
        {
            var dt = new DataTable();
            var products = _products.ToList();

            // A product stays only if some store on the route ordered a positive quantity of it.
            if (settings.HideZeroProducts)
            {
                products = products.Where(p =>
                    ordersData.Any(od => od.Item3.Any(i => i.ProductId == p.Id && i.Qty > 0))).ToList();
            }

            // Products as rows and stores as columns, optionally with a Pret column after Produs
            // and a TOTAL column at the end.
            if (settings.StoresAsColumns)
            {
                dt.Columns.Add("Produs", typeof(string));
                if (settings.ShowPrice) dt.Columns.Add("Pret", typeof(string));

                foreach (var od in ordersData)
                    dt.Columns.Add(od.Item1.Name, typeof(string));

                if (settings.ShowTotal)
                    dt.Columns.Add("TOTAL", typeof(string));

                foreach (var product in products)
                {
                    var row = dt.NewRow();
                    row["Produs"] = product.Name;
                    if (settings.ShowPrice) row["Pret"] = product.Price.ToString("F2");

                    decimal rowTotal = 0;
                    foreach (var od in ordersData)
                    {
                        // Only the first item with this product id in an order is counted; a
                        // product the store did not order counts as 0.
                        var item = od.Item3.FirstOrDefault(i => i.ProductId == product.Id);
                        decimal qty = item?.Qty ?? 0;
                        rowTotal += qty;
                        // For example, with stores A and B ordering 3 and 0 of a product and
                        // BlankForZero on, the row reads 3, "" and a TOTAL of 3.
                        row[od.Item1.Name] = qty > 0 ? qty.ToString() : (settings.BlankForZero ? "" : "0");
                    }

                    if (settings.ShowTotal)
                        row["TOTAL"] = rowTotal > 0 ? rowTotal.ToString() : "";

                    dt.Rows.Add(row);
                }

                if (settings.ShowTotal)
                {
                    var totalRow = dt.NewRow();
                    totalRow["Produs"] = "TOTAL";
                    decimal grandTotal = 0;

                    // Each store's total sums only the products listed in the table, taking each
                    // product's first item.
                    foreach (var od in ordersData)
                    {
                        decimal storeTotal = products.Sum(p =>
                            od.Item3.FirstOrDefault(i => i.ProductId == p.Id)?.Qty ?? 0);
                        grandTotal += storeTotal;
                        totalRow[od.Item1.Name] = storeTotal > 0 ? storeTotal.ToString() : "";
                    }

                    // The grand total is always written, as "0" when nothing was ordered, unlike
                    // the other totals, which are left blank at zero.
                    totalRow["TOTAL"] = grandTotal.ToString();
                    dt.Rows.Add(totalRow);
                }
            }
            else
            {
                // Stores as rows and products as columns, with an optional TOTAL column; the price
                // column is not used in this layout.
                dt.Columns.Add("Magazin", typeof(string));
                foreach (var p in products)
                    dt.Columns.Add(p.Name, typeof(string));
                if (settings.ShowTotal) dt.Columns.Add("TOTAL", typeof(string));

                foreach (var od in ordersData)
                {
                    var row = dt.NewRow();
                    row["Magazin"] = od.Item1.Name;

                    decimal storeTotal = 0;
                    foreach (var product in products)
                    {
                        decimal qty = od.Item3.FirstOrDefault(i => i.ProductId == product.Id)?.Qty ?? 0;
                        storeTotal += qty;
                        row[product.Name] = qty > 0 ? qty.ToString() : (settings.BlankForZero ? "" : "0");
                    }

                    if (settings.ShowTotal)
                        row["TOTAL"] = storeTotal > 0 ? storeTotal.ToString() : "";

                    dt.Rows.Add(row);
                }

                if (settings.ShowTotal)
                {
                    var totalRow = dt.NewRow();
                    totalRow["Magazin"] = "TOTAL";
                    decimal grandTotal = 0;

                    // The TOTAL row holds each product's sum over all stores, left blank when it
                    // is zero.
                    foreach (var product in products)
                    {
                        decimal sum = ordersData.Sum(od =>
                            od.Item3.FirstOrDefault(i => i.ProductId == product.Id)?.Qty ?? 0);
                        grandTotal += sum;
                        totalRow[product.Name] = sum > 0 ? sum.ToString() : "";
                    }

                    totalRow["TOTAL"] = grandTotal.ToString();
                    dt.Rows.Add(totalRow);
                }
            }

            return dt;
        }
    }
}
