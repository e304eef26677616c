/*
 * Contract for writing Excel backups of orders, either one store's lines for a shift or a route
 * summary holding a dictionary of order lines per store key, into BackupFolder, which callers can
 * list or open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data.Interfaces
{
    public interface IExcelBackupService
    {
        string BackupFolder { get; }

        /// <summary>
        /// Omitting date passes null and leaves the choice of date to the implementation.
        /// </summary>
        Task SaveOrderBackupAsync(
            string routeName, string storeName,
            string shift, IEnumerable<OrderLineVM> lines,
            DateTime? date = null);

        Task SaveRouteSummaryAsync(
            string routeName,
            Dictionary<string, List<OrderLineVM>> storeOrders,
            DateTime? date = null);

        List<string> GetBackupFiles();
        void OpenBackupFolder();
    }
}
