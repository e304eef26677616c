/*
 * Drives the NIR repository against a freshly started platform. Records move from draft to
 * confirmed, which assigns lot codes and adds stock, and then to cancelled, which takes the stock
 * back. Status errors come back as HttpRequestException carrying the platform's message. The tests
 * also cover list filters, deletion, ZPL labels laid out from a layout file in the user folder,
 * and saved packaging defaults.
 */
using System.Text.Json;
using Aplicactie_brutarie;
using Aplicactie_brutarie.Data;
using Xunit;

namespace Aplicactie.Tests;

public class NirTests
{
    /// <summary>
    /// Worked total: TotalValue is expected to be 140, which is 50 × 2 + 4 × 10. That uses the
    /// received quantities, so the second item counts 4, not the invoiced 5, and the TVA rates add
    /// nothing.
    /// </summary>
    static NirModel Receipt(int supplierId, string date) => new()
    {
        SupplierId = supplierId,
        ReceptionDate = date,
        InvoiceNumber = "F-100",
        InvoiceDate = date,
        items = new()
        {
            new NirItemModel { IngredientId = 1, InvoiceQty = 50, ReceivedQty = 50, UnitPrice = 2, TvaRate = 9, ExpiryDate = "2027-01-15", ExpiryWeek = "2027-S03" },
            new NirItemModel { IngredientId = 2, InvoiceQty = 5, ReceivedQty = 4, UnitPrice = 10, TvaRate = 19 }
        }
    };

    /// <summary>
    /// StockQty is a double, so the stock comparisons below work in double, not decimal.
    /// </summary>
    static async Task<double> Stock(int ingredientId) =>
        (await IngredientRepository.GetAllAsync()).Single(i => i.Id == ingredientId).StockQty;

    [Fact]
    public async Task Receipt_goes_from_draft_to_confirmed_to_cancelled_moving_the_stock()
    {
        await using var platform = await Platform.StartAsync();
        var flourBefore = await Stock(1);

        var created = await NirRepository.CreateAsync(Receipt(1, "2026-12-01"));
        var draft = await NirRepository.GetByIdAsync(created.Id);
        // Box quantities are keyed by the draft's item id, not by ingredient id; only the first
        // item gets a box quantity (25).
        var boxQtys = new Dictionary<int, decimal> { [draft!.items[0].id] = 25 };
        var confirm = await NirRepository.ConfirmAsync(created.Id, boxQtys);
        var confirmed = await NirRepository.GetByIdAsync(created.Id);
        var flourConfirmed = await Stock(1);
        await NirRepository.CancelAsync(created.Id);

        Assert.False(string.IsNullOrEmpty(created.NirNumber));
        Assert.Equal(140m, draft.TotalValue);
        Assert.True(confirm!.success);
        // One lot code per item is expected, and each item's stored LotCode must match the code
        // confirmation returned for that item id.
        Assert.Equal(2, confirm.LotCodes!.Count);
        Assert.All(confirmed!.items, i => Assert.Equal(confirm.LotCodes.Single(l => l.ItemId == i.id).LotCode, i.LotCode));
        Assert.Equal(25m, confirmed.items[0].BoxQty);
        // Confirmation adds the first item's received 50 to ingredient 1's stock; cancelling then
        // brings it back to the starting value.
        Assert.Equal(flourBefore + 50, flourConfirmed);
        Assert.Equal("cancelled", (await NirRepository.GetByIdAsync(created.Id))!.status);
        Assert.Equal(flourBefore, await Stock(1));
    }

    [Fact]
    public async Task Confirm_and_cancel_refuse_the_wrong_status_with_the_platform_message()
    {
        await using var platform = await Platform.StartAsync();
        var created = await NirRepository.CreateAsync(Receipt(1, "2026-12-01"));

        // Cancelling a draft is rejected, and the exception Message carries the platform's own
        // text.
        var cancelDraft = await Assert.ThrowsAsync<HttpRequestException>(() => NirRepository.CancelAsync(created.Id));
        // Called here without box quantities; confirming a second time is rejected because the
        // record is no longer a draft.
        await NirRepository.ConfirmAsync(created.Id);
        var confirmAgain = await Assert.ThrowsAsync<HttpRequestException>(() => NirRepository.ConfirmAsync(created.Id));

        Assert.Equal("Doar un NIR confirmat poate fi anulat.", cancelDraft.Message);
        Assert.Equal("Doar un NIR ciorna poate fi confirmat.", confirmAgain.Message);
    }

    [Fact]
    public async Task List_filters_by_status_supplier_and_dates_and_delete_removes()
    {
        await using var platform = await Platform.StartAsync();
        // early is supplier 1 dated in November and stays a draft; late is supplier 2 dated in
        // December and gets confirmed, so each filter below isolates exactly one of them.
        var early = await NirRepository.CreateAsync(Receipt(1, "2026-11-02"));
        var late = await NirRepository.CreateAsync(Receipt(2, "2026-12-05"));
        await NirRepository.ConfirmAsync(late.Id);

        // The arguments are status, supplier id, date from and date to; null leaves that filter
        // off.
        Assert.Equal(new[] { late.Id }, (await NirRepository.GetAllAsync("confirmed", null, null, null)).Select(n => n.id));
        Assert.Equal(new[] { early.Id }, (await NirRepository.GetAllAsync(null, 1, null, null)).Select(n => n.id));
        Assert.Equal(new[] { late.Id }, (await NirRepository.GetAllAsync(null, null, "2026-12-01", "2026-12-31")).Select(n => n.id));

        await NirRepository.DeleteAsync(early.Id);
        Assert.Equal(new[] { late.Id }, (await NirRepository.GetAllAsync(null, null, null, null)).Select(n => n.id));
    }

    [Fact]
    public async Task Labels_are_empty_for_a_draft_and_follow_the_saved_layout_once_confirmed()
    {
        await using var platform = await Platform.StartAsync();
        var created = await NirRepository.CreateAsync(Receipt(1, "2026-12-01"));
        // Before confirmation there are no lot codes, and the label output is expected to be an
        // empty string.
        var draftLabels = await NirRepository.GetLabelsZplAsync(created.Id);
        await NirRepository.ConfirmAsync(created.Id);
        var layout = new LabelLayout
        {
            LabelWidthMm = 60, LabelHeightMm = 40,
            Elements = new() { new LabelElement { Id = "lot_code", XMm = 10, YMm = 2.5, FontSize = 18 }, new LabelElement { Id = "qr_code", XMm = 30, YMm = 10, WidthMm = 25, HeightMm = 25 } }
        };
        // The labels follow label_layout.json in the user folder. The finally block deletes it so
        // later tests get the default layout again.
        Directory.CreateDirectory(Platform.UserFolder);
        File.WriteAllText(Path.Combine(Platform.UserFolder, "label_layout.json"), JsonSerializer.Serialize(layout));

        try
        {
            var zpl = await NirRepository.GetLabelsZplAsync(created.Id);
            var lot = (await NirRepository.GetByIdAsync(created.Id))!.items[0].LotCode;

            Assert.Equal("", draftLabels);
            // Each label opens with ^XA, so splitting on it yields one more piece than there are
            // labels: 2 labels, one per item.
            Assert.Equal(2, zpl!.Split("^XA").Length - 1);
            // The layout implies 8 dots per mm: 60 × 40 mm gives ^PW480^LL320, the lot code at
            // (10, 2.5) mm gives ^FO80,20, and the QR at (30, 10) mm gives ^FO240,80. Font size 18
            // becomes 51 dots, since 18 pt × 0.3528 mm × 8 ≈ 50.8.
            Assert.Contains("^PW480^LL320", zpl);
            Assert.Contains($"^FO80,20^A0N,51,51^FD{lot}^FS", zpl);
            Assert.Contains($"^FO240,80^BQN,2,8^FDQA,{lot}^FS", zpl);
            // Text that is not one of the two layout elements is not printed.
            Assert.DoesNotContain("Morarit Sud SRL", zpl);
        }
        finally
        {
            File.Delete(Path.Combine(Platform.UserFolder, "label_layout.json"));
        }
    }

    [Fact]
    public async Task Packaging_default_is_saved_and_read_back()
    {
        await using var platform = await Platform.StartAsync();

        // Defaults are keyed by the pair of ids. The second save replaces the first for (1, 1),
        // while (2, 1) still has none.
        var none = await NirRepository.GetPackagingDefaultAsync(1, 1);
        await NirRepository.SavePackagingDefaultAsync(1, 1, 25, "sac");
        await NirRepository.SavePackagingDefaultAsync(1, 1, 50, "sac mare");
        var saved = await NirRepository.GetPackagingDefaultAsync(1, 1);

        Assert.Null(none);
        Assert.Equal(50m, saved!.BoxQty);
        Assert.Equal("sac mare", saved.BoxUnitLabel);
        Assert.Null(await NirRepository.GetPackagingDefaultAsync(2, 1));
    }
}
