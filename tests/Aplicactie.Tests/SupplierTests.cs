/*
 * Runs a supplier through create, update, listing and delete against a started platform, which is
 * disposed when the test ends.
 */
using Aplicactie_brutarie.Data;
using Xunit;

namespace Aplicactie.Tests;

public class SupplierTests
{
    [Fact]
    public async Task Supplier_is_added_edited_and_deactivated()
    {
        await using var platform = await Platform.StartAsync();

        var created = await SupplierRepository.CreateAsync(new Supplier { Name = "Ouale Proaspete SRL", Cui = "RO999", Phone = "0700" });
        // Phone is left out here, and the assertion below shows that an update sets it to null
        // rather than keeping 0700.
        await SupplierRepository.UpdateAsync(created.Id, new Supplier { Name = "Oua Proaspete SRL", Cui = "RO999" });
        var edited = (await SupplierRepository.GetAllAsync()).Single(s => s.Id == created.Id);
        await SupplierRepository.DeleteAsync(created.Id);

        Assert.True(created.Id > 0);
        Assert.Equal("Oua Proaspete SRL", edited.Name);
        Assert.Null(edited.Phone);
        Assert.DoesNotContain(await SupplierRepository.GetAllAsync(), s => s.Id == created.Id);
    }
}
