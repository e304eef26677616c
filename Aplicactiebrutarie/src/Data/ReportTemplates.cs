/*
 * Holds the fixed list of report templates, each with a display name, description, default chart
 * type and the column descriptors a report may show. Get picks one template by its type. Columns
 * that state no DataType or Groupable flag keep the descriptor's own defaults; numeric and date
 * columns are marked not groupable. A column with DefaultVisible false starts hidden, and
 * FormatString sets how its values are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// The four predefined reports; each one's columns are those ReportDataService builds for it.
    /// Only text columns can be grouped by, since a subtotal row writes its label into that column.
    /// </summary>
    public static class ReportTemplates
    {
        /// <summary>
        /// Built once, when the class is first used, and shared by every caller; the list order is
        /// the order in which the templates are listed.
        /// </summary>
        public static IReadOnlyList<ReportTemplateDescriptor> All { get; } = new List<ReportTemplateDescriptor>
        {
            new()
            {
                // Orders counts orders per day. Its date column is formatted dd.MM.yyyy and cannot
                // be grouped, while tura is text and stays groupable. In Revenue, magazin starts
                // hidden and the money columns use N2, two decimals with group separators.
                // Inventory groups by categorie by default, a text column, so its subtotal rows
                // carry the category name.
                Type = ReportTemplateType.Orders,
                DisplayName = "Comenzi",
                Description = "Numarul de comenzi pe fiecare zi a perioadei.",
                DefaultChartType = "line",
                AvailableColumns = new()
                {
                    new() { Key = "data", Label = "Data", DataType = typeof(DateTime), Groupable = false, FormatString = "dd.MM.yyyy" },
                    new() { Key = "tura", Label = "Tura" },
                    new() { Key = "cantitate", Label = "Comenzi", DataType = typeof(int), Groupable = false }
                }
            },
            new()
            {
                Type = ReportTemplateType.Production,
                DisplayName = "Productie",
                Description = "Cantitatea comandata si durata medie de productie pe produs.",
                DefaultChartType = "bar",
                AvailableColumns = new()
                {
                    new() { Key = "produs", Label = "Produs" },
                    new() { Key = "cantitate", Label = "Cantitate", DataType = typeof(int), Groupable = false },
                    new() { Key = "durata_minute", Label = "Durata (minute)", DataType = typeof(int), Groupable = false },
                    new() { Key = "status", Label = "Status" }
                }
            },
            new()
            {
                Type = ReportTemplateType.Revenue,
                DisplayName = "Venituri",
                Description = "Comenzile si venitul pe fiecare ruta.",
                DefaultChartType = "bar",
                AvailableColumns = new()
                {
                    new() { Key = "magazin", Label = "Magazin", DefaultVisible = false },
                    new() { Key = "ruta", Label = "Ruta" },
                    new() { Key = "total_comenzi", Label = "Total comenzi", DataType = typeof(int), Groupable = false },
                    new() { Key = "venit", Label = "Venit", DataType = typeof(decimal), Groupable = false, FormatString = "N2" },
                    new() { Key = "pret_mediu", Label = "Valoare medie comanda", DataType = typeof(decimal), Groupable = false, FormatString = "N2" }
                }
            },
            new()
            {
                Type = ReportTemplateType.Inventory,
                DisplayName = "Inventar",
                Description = "Stocul curent al ingredientelor, pe categorii.",
                DefaultChartType = "pie",
                DefaultGroupBy = "categorie",
                AvailableColumns = new()
                {
                    new() { Key = "produs", Label = "Ingredient" },
                    new() { Key = "categorie", Label = "Categorie" },
                    new() { Key = "stoc_curent", Label = "Stoc curent", DataType = typeof(double), Groupable = false },
                    new() { Key = "stoc_minim", Label = "Stoc minim", DataType = typeof(double), Groupable = false },
                    new() { Key = "unitate", Label = "Unitate" },
                    new() { Key = "pret_unitate", Label = "Pret unitar", DataType = typeof(decimal), Groupable = false, DefaultVisible = false }
                }
            }
        };

        /// <summary>
        /// First throws InvalidOperationException for a type with no template in All; if two
        /// templates shared a type, the first listed would win.
        /// </summary>
        public static ReportTemplateDescriptor Get(ReportTemplateType type) => All.First(t => t.Type == type);
    }
}
