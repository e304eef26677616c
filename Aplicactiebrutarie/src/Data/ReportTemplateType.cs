/*
 * Picks one of four predefined report templates when fetching report data.
 */
namespace Aplicactie_brutarie.Data;

public enum ReportTemplateType
{
    Orders,
    Production,
    Revenue,
    Inventory
}
