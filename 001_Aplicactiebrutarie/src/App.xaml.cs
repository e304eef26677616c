using System.Windows;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Data.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Aplicactie_brutarie
{
    public partial class App : Application
    {
        /// <summary>
        /// The application container; windows that take a service from it build their own view
        /// models around it.
        /// </summary>
        public static IServiceProvider Services { get; } = new ServiceCollection()
            .AddSingleton<IExcelImportService>(ExcelImportService.Instance)
            .BuildServiceProvider();
    }
}
