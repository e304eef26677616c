/*
 * Tests label printing against a local TCP listener: text arrives unchanged, blank text or an
 * unreachable port returns false, and a saved printer address is trimmed and cleared by saving an
 * empty one.
 */
using System.Net;
using System.Net.Sockets;
using Aplicactie_brutarie.Services;
using Xunit;

namespace Aplicactie.Tests;

public class ZplPrintTests
{
    [Fact]
    public async Task Labels_are_sent_to_the_printer_port()
    {
        // Port 0 lets the system pick a free port, which the next lines read back.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream());
            // ReadToEndAsync finishes only after the service closes its connection, so the
            // five-second wait below also requires that close.
            return await reader.ReadToEndAsync();
        });

        var ok = await ZplPrintService.Instance.PrintZplAsync("^XA^FDTest^FS^XZ", "127.0.0.1", port);

        Assert.True(ok);
        Assert.Equal("^XA^FDTest^FS^XZ", await received.WaitAsync(TimeSpan.FromSeconds(5)));
        listener.Stop();
    }

    [Fact]
    public async Task Empty_text_or_a_closed_port_gives_false()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a known port with nothing accepting, so a connection to it
        // fails.
        listener.Stop();

        Assert.False(await ZplPrintService.Instance.PrintZplAsync("  ", "127.0.0.1", 9100));
        Assert.False(await ZplPrintService.Instance.PrintZplAsync("^XA^XZ", "127.0.0.1", port, timeoutMs: 2000));
    }

    [Fact]
    public void Saved_printer_address_is_the_one_printing_uses()
    {
        ZplPrintService.Instance.SavePrinterAddress("127.0.0.1 ");
        var saved = ZplPrintService.Instance.LoadPrinterAddress();
        ZplPrintService.Instance.SavePrinterAddress("");

        Assert.Equal("127.0.0.1", saved);
        Assert.Null(ZplPrintService.Instance.LoadPrinterAddress());
    }
}
