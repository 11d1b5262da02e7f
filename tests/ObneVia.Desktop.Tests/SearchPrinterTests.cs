/*
 * Tests for the desktop network scan: ScanAddressesAsync and Form1.CheckPrinterStatusAsync against
 * the test printers, GetAddressesToScan's choice between custom ranges and the local subnet, and
 * the range editor form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObneVia;
using ObneVia.Core;
using Xunit;

// A varredura fala com as impressoras de teste (10.77.0.x): roda só dentro do namespace (stubs/env.sh test)
public class SearchPrinterTests
{
    [Fact]
    public async Task Scan_RecordsOneEntryPerAddress()
    {
        var models = new List<PrinterModel>
        {
            new PrinterModel { NomeModelo = "Pantum BM5100ADW" },
            new PrinterModel { NomeModelo = "HP LaserJet Pro M404dn" }
        };
        var logs = new List<ScanLogEntry>();

        // Logs must hold one entry per address, in input order, including the address where
        // nothing answers; only the answering printer ends up in the returned list.
        var found = await frmSearchPrinter.ScanAddressesAsync(new List<string> { "10.77.0.5", "10.77.0.99" }, models, logs, null, CancellationToken.None);

        Assert.Equal(new[] { "10.77.0.5", "10.77.0.99" }, logs.Select(l => l.IPAddress));
        var hp = logs[0];
        Assert.True(hp.WasSuccess && hp.HasSNMPResponse && hp.IsPrinter);
        Assert.Equal(("NPI8C2D1E", "HP LaserJet Pro M404-M405", "PHBQB04040"), (hp.DeviceName, hp.DeviceModel, hp.SerialNumber));
        var empty = logs[1];
        Assert.False(empty.WasSuccess || empty.HasSNMPResponse || empty.IsPrinter);
        Assert.Null(empty.DeviceModel);

        var printer = Assert.Single(found);
        // The device reports the M404-M405 family, yet the best match is the M404dn model from the
        // list, and Brand is HP.
        Assert.Equal(("10.77.0.5", "HP", "HP LaserJet Pro M404dn"), (printer.IpAddress, printer.Brand, printer.BestMatches[0].NomeModelo));
    }

    [Fact]
    public async Task PrinterStatus_OkOnlyWhenThePrinterAnswers()
    {
        Assert.Equal("OK", await Form1.CheckPrinterStatusAsync("10.77.0.5", CancellationToken.None));
        // Endereço digitado errado: o SNMP devolve "Erro", que não é resposta da impressora
        Assert.Equal("Falha", await Form1.CheckPrinterStatusAsync("10.77.0.300", CancellationToken.None));
    }

    [Fact]
    public void AddressesToScan_CustomRangesOnlyWhenInUseAndValid()
    {
        var config = new NetworkScanConfig
        {
            UseCustomRanges = true,
            CustomRanges = new List<NetworkRange>
            {
                new NetworkRange { StartIP = "10.77.0.5", EndIP = "10.77.0.6" },
                new NetworkRange { StartIP = "10.77.0.20", EndIP = "10.77.0.30", Enabled = false },
                new NetworkRange { StartIP = "10.77.0.9", EndIP = "10.77.0.7" }
            }
        };

        // Only the first range counts: the second is disabled and the third runs backwards from .9
        // to .7.
        Assert.Equal(new[] { "10.77.0.5", "10.77.0.6" }, frmSearchPrinter.GetAddressesToScan(config, "10.77.0"));

        config.CustomRanges[0].Enabled = false;
        // With no enabled valid range left, the scan falls back to the given prefix, .1 to .254,
        // which is 254 addresses.
        var local = frmSearchPrinter.GetAddressesToScan(config, "10.77.0");
        Assert.Equal(254, local.Count);
        Assert.Equal(("10.77.0.1", "10.77.0.254"), (local.First(), local.Last()));
    }

    [Fact]
    public void EditRange_KeepsTheSavedEndIp()
    {
        // Formulário do Mono: o stubs/env.sh test dá a tela do Xvfb (DISPLAY)
        using (var form = new frmEditNetworkRange(new NetworkRange { StartIP = "10.77.0.5", EndIP = "10.77.0.30" }))
            Assert.Equal("10.77.0.30", form.Range.EndIP);
    }
}
