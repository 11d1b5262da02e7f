using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ObneVia
{
    /// <summary>
    /// Impressoras instaladas e cadastro das impressoras USB, salvo em JSON junto aos demais
    /// arquivos compartilhados (CommonApplicationData/ObneViaApp).
    /// </summary>
    public static class UsbPrinterManager
    {
        private static string GetUsbPrintersFilePath()
        {
            string programDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObneViaApp");
            Directory.CreateDirectory(programDataDir);
            return Path.Combine(programDataDir, "impressoras_usb.json");
        }

        /// <summary>
        /// Nomes das impressoras instaladas na máquina (Win32_Printer)
        /// </summary>
        public static List<string> GetInstalledPrinters()
        {
            var printers = new List<string>();
            try
            {
                foreach (var printer in UsbPrinterDiscovery.Query("SELECT Name FROM Win32_Printer"))
                {
                    printers.Add(printer["Name"]?.ToString());
                }
            }
            catch
            {
                // Sem acesso ao WMI, a lista fica vazia
            }
            return printers;
        }

        public static List<UsbPrinter> LoadUsbPrinters()
        {
            var filePath = GetUsbPrintersFilePath();
            if (File.Exists(filePath))
            {
                try
                {
                    return JsonConvert.DeserializeObject<List<UsbPrinter>>(File.ReadAllText(filePath)) ?? new List<UsbPrinter>();
                }
                catch (Exception ex)
                {
                    // Em caso de erro de leitura/parse, não devolve lista vazia: o próximo salvamento apagaria os registros do arquivo
                    throw new IOException($"Erro ao ler as impressoras USB salvas em {filePath}: {ex.Message}", ex);
                }
            }
            return new List<UsbPrinter>();
        }

        public static void SaveUsbPrinters(List<UsbPrinter> printers)
        {
            File.WriteAllText(GetUsbPrintersFilePath(), JsonConvert.SerializeObject(printers, Formatting.Indented));
        }
    }
}
