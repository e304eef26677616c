/*
 * Drives EFacturaRepository against Platform. Authorization starts with InitAuthAsync for a tax
 * code and is completed by fetching the returned AuthUrl with a separate HttpClient. The tests
 * then check the connection status and polling, the received invoices listed for a window of days,
 * and the path from a downloaded invoice through product mapping to a draft NIR.
 */
using Aplicactie_brutarie.Data;
using Xunit;

namespace Aplicactie.Tests;

public class EFacturaTests
{
    static async Task AuthorizeAsync()
    {
        var init = await EFacturaRepository.InitAuthAsync("RO11223344");
        using var browser = new HttpClient();
        (await browser.GetAsync(init.AuthUrl)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Connecting_authorizes_the_company_and_polling_sees_it()
    {
        await using var platform = await Platform.StartAsync();

        var before = await EFacturaRepository.GetAuthStatusAsync();
        // Before authorization, polling for 1 second at 200 ms intervals gives up and returns
        // false. After authorization, a 5-second poll returns true.
        var pollBefore = await EFacturaRepository.PollAuthStatusAsync(maxWaitSeconds: 1, pollIntervalMs: 200);
        await AuthorizeAsync();
        var after = await EFacturaRepository.GetAuthStatusAsync();

        Assert.False(before.Connected);
        Assert.False(pollBefore);
        Assert.True(after.Connected);
        Assert.Equal("RO11223344", after.Cif);
        Assert.True(await EFacturaRepository.PollAuthStatusAsync(maxWaitSeconds: 5, pollIntervalMs: 200));
    }

    [Fact]
    public async Task Received_invoices_are_those_of_the_last_days_asked_for()
    {
        await using var platform = await Platform.StartAsync();
        // Listing received invoices before authorization throws HttpRequestException instead of
        // returning an empty list.
        await Assert.ThrowsAsync<HttpRequestException>(() => EFacturaRepository.GetReceivedInvoicesAsync());
        await AuthorizeAsync();

        var week = await EFacturaRepository.GetReceivedInvoicesAsync(7);
        var month = await EFacturaRepository.GetReceivedInvoicesAsync(30);

        Assert.Equal(new[] { "MS-2041", "FV-118" }, week.Select(i => i.InvoiceNumber));
        Assert.Equal(3, month.Count);
        // Each line total is quantity times unit price plus 9%: (200 × 2.4 + 50 × 4.1) × 1.09 =
        // (480 + 205) × 1.09 = 746.65. Decimal arithmetic keeps the comparison exact.
        Assert.Equal(200 * 2.4m * 1.09m + 50 * 4.1m * 1.09m, week[0].Total);
    }

    [Fact]
    public async Task Invoice_becomes_a_draft_nir_once_its_products_are_mapped()
    {
        await using var platform = await Platform.StartAsync();
        await AuthorizeAsync();

        var download = await EFacturaRepository.DownloadInvoiceAsync("4120001");
        // The first attempt is refused because neither invoice line maps to an ingredient. The
        // response names the unmapped products and the supplier, and the mapping calls below reuse
        // that SupplierId.
        var refused = await EFacturaRepository.CreateNirFromInvoiceAsync("4120001");
        Assert.True(await EFacturaRepository.SaveProductMappingAsync(refused.SupplierId, "FAINA ALBA TIP 000 SAC 50KG", 1));
        Assert.True(await EFacturaRepository.SaveProductMappingAsync(refused.SupplierId, "Zahar tos", 3));
        // After both names are mapped, to ingredients 1 and 3, the same invoice becomes a draft
        // NIR whose received quantities equal the invoiced ones.
        var created = await EFacturaRepository.CreateNirFromInvoiceAsync("4120001");
        var nir = await NirRepository.GetByIdAsync(created.NirId);

        Assert.Equal(2, download.Invoice!.Lines.Count);
        // Downloading the invoice marks it Downloaded in the list that GetReceivedInvoicesAsync
        // returns when called without a day count.
        Assert.True((await EFacturaRepository.GetReceivedInvoicesAsync()).Single(i => i.AnafId == "4120001").Downloaded);
        Assert.False(refused.Success);
        Assert.Equal(new[] { "FAINA ALBA TIP 000 SAC 50KG", "Zahar tos" }, refused.UnmappedProducts);
        Assert.Equal(1, refused.SupplierId);
        Assert.True(created.Success);
        Assert.Equal(("draft", 1, "MS-2041"), (nir!.status, nir.SupplierId, nir.InvoiceNumber));
        Assert.Equal(new[] { (1, 200m, 200m, 2.4m), (3, 50m, 50m, 4.1m) },
            nir.items.Select(i => (i.IngredientId, i.InvoiceQty, i.ReceivedQty, i.UnitPrice)));
    }
}
