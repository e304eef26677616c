/*
 * Writes invoice PDFs to temp paths and checks the result by counting page objects in the raw file
 * bytes. A short invoice stays on one page, while a long item table flows onto a second. The batch
 * call writes one file per invoice.
 */
using System.Text.RegularExpressions;
using Aplicactie_brutarie;
using Aplicactie_brutarie.Data;
using Xunit;

namespace Aplicactie.Tests;

public class InvoicePdfTests
{
    /// <summary>
    /// The totals are fixed values, not derived from the items; only the items count varies, which
    /// sets how long the table is.
    /// </summary>
    static InvoiceRow Invoice(string number, int items) => new()
    {
        invoice_number = number,
        issued_date = "2026-12-01",
        due_date = "2026-12-15",
        status = "sent",
        client_name = "Magazin Central",
        client_cui = "RO12345678",
        client_address = "Str. Unirii 10",
        items = Enumerable.Range(1, items)
            .Select(i => new InvoiceItemRow { description = $"Paine {i}", quantity = i, unit_price = 5.5m, total = i * 5.5m })
            .ToList(),
        subtotal = 100,
        tva_rate = 9,
        tva_amount = 9,
        total = 109,
        notes = "Plata in 14 zile"
    };

    /// <summary>
    /// Latin1 maps every byte to one char, so binary PDF content reads without decoding errors. The
    /// (?!s) lookahead keeps "/Type /Pages" tree nodes out of the page count.
    /// </summary>
    static int PageCount(string path) => Regex.Matches(File.ReadAllText(path, System.Text.Encoding.Latin1), @"/Type\s*/Page\b(?!s)").Count;

    [Fact]
    public void Invoice_with_a_few_items_is_one_page()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "f.pdf");

        InvoicePdfGenerator.GenerateInvoicePdf(path, Invoice("F-1", 3), "Brutaria");

        Assert.StartsWith("%PDF", File.ReadAllText(path));
        Assert.Equal(1, PageCount(path));
    }

    [Fact]
    public void Multiple_invoices_write_one_file_each_and_a_long_table_flows_onto_a_second_page()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;

        // With 30 items the table no longer fits on one page, while 2 items do fit.
        var count = InvoicePdfGenerator.GenerateMultiplePdfs(folder, new[] { Invoice("F-2", 2), Invoice("F-3", 30) });

        Assert.Equal(2, count);
        // Files are named "Factura_" plus the invoice number, with a .pdf extension.
        Assert.Equal(1, PageCount(Path.Combine(folder, "Factura_F-2.pdf")));
        Assert.Equal(2, PageCount(Path.Combine(folder, "Factura_F-3.pdf")));
    }
}
