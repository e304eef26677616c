using System.Linq;
using System.Windows;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Data.Interfaces;
using Aplicactie_brutarie.Services;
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

        /// <summary>
        /// A valid cached session opens the main window directly; otherwise the user signs in.
        /// Logging out or an expired session goes back to the sign-in window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AuthService.Instance.SessionExpired += (_, _) => Dispatcher.Invoke(ShowLogin);
            AuthService.Instance.SessionChanged += (_, session) =>
            {
                if (session == null) Dispatcher.Invoke(ShowLogin);
            };

            MainWindow = AuthService.Instance.LoadSessionFromCache() ? new MainWindow() : new LoginWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// Opens the sign-in window in place of every other window.
        /// </summary>
        private void ShowLogin()
        {
            if (Windows.OfType<LoginWindow>().Any()) return;
            var open = Windows.Cast<Window>().ToList();
            MainWindow = new LoginWindow();
            MainWindow.Show();
            foreach (var window in open)
                window.Close();
        }
    }
}
