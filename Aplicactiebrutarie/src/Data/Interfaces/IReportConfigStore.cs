/*
 * Stores report configurations by name: list all or only their names, load one, save, or delete.
 */
using System.Collections.Generic;

namespace Aplicactie_brutarie.Data.Interfaces
{
    public interface IReportConfigStore
    {
        List<ReportConfig> LoadAll();
        ReportConfig LoadByName(string name);
        void Save(ReportConfig config);
        void Delete(string name);
        List<string> GetConfigNames();
    }
}
