using System;
using System.Collections.Generic;
using System.IO;
using ObneVia;
using Xunit;

public class UsbPrinterTests
{
    [Fact]
    public void Impressora_usb_instalada_traz_serie_e_contador_pelo_wmi()
    {
        Assert.Contains("Pantum BM5100ADW Rede", UsbPrinterManager.GetInstalledPrinters());
        var usb = Assert.Single(UsbPrinterDiscovery.GetUsbPrinters());
        var info = UsbPrinterDiscovery.GetPrinterInfoViaWmi(usb.Name);
        Assert.Equal("VNB3R12345", info["SerialNumber"]);
        Assert.Equal("15234", info["EstimatedPageCount"]);
    }

    [Fact]
    public void Registros_usb_voltam_como_foram_salvos()
    {
        string arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObneViaApp", "impressoras_usb.json");
        string original = File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;
        try
        {
            UsbPrinterManager.SaveUsbPrinters(new List<UsbPrinter> { new UsbPrinter { Name = "HP", SerialNumber = "S1", PageCount = 42, Notes = "obs" } });
            var lida = Assert.Single(UsbPrinterManager.LoadUsbPrinters());
            Assert.Equal(("HP", "S1", 42L, "obs"), (lida.Name, lida.SerialNumber, lida.PageCount, lida.Notes));
            // A truncated JSON file must surface as IOException instead of an empty list.
            File.WriteAllText(arquivo, "[{\"Name\": \"HP\",");
            Assert.Throws<IOException>(() => UsbPrinterManager.LoadUsbPrinters());
        }
        finally
        {
            // Puts back the file as it was, or removes it if the test created it.
            if (original == null) File.Delete(arquivo); else File.WriteAllText(arquivo, original);
        }
    }
}
