using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ObneVia
{
    /// <summary>
    /// Descobre impressoras USB e lê seus dados pelo WMI (System.Management)
    /// </summary>
    public static class UsbPrinterDiscovery
    {
        // Valores de Win32_Printer.PrinterStatus (1 a 7)
        private static readonly string[] PrinterStatusNames = { "", "Outro", "Desconhecido", "Ociosa", "Imprimindo", "Aquecendo", "Parada", "Offline" };

        internal static List<ManagementBaseObject> Query(string wql)
        {
            using (var searcher = new ManagementObjectSearcher(wql))
            {
                return searcher.Get().Cast<ManagementBaseObject>().ToList();
            }
        }

        // Em WQL, barra invertida e aspas simples dentro de uma string são escapadas com barra invertida
        private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

        /// <summary>
        /// Impressoras instaladas em uma porta USB
        /// </summary>
        public static List<UsbPrinter> GetUsbPrinters()
        {
            var printers = new List<UsbPrinter>();
            try
            {
                foreach (var printer in Query("SELECT Name FROM Win32_Printer WHERE PortName LIKE 'USB%'"))
                {
                    printers.Add(new UsbPrinter { Name = printer["Name"]?.ToString() });
                }
            }
            catch
            {
                // Sem acesso ao WMI, nenhuma impressora é tratada como USB
            }
            return printers;
        }

        /// <summary>
        /// Dados da impressora no WMI: Win32_Printer, o dispositivo PnP (fabricante, modelo, série)
        /// e os contadores do spooler. Falhas vão na chave "Error".
        /// </summary>
        public static Dictionary<string, string> GetPrinterInfoViaWmi(string printerName)
        {
            var info = new Dictionary<string, string>();
            try
            {
                var printer = Query($"SELECT * FROM Win32_Printer WHERE Name = '{Escape(printerName)}'").FirstOrDefault();
                if (printer == null)
                {
                    info["Error"] = "Impressora não encontrada no WMI.";
                    return info;
                }

                info["DriverName"] = printer["DriverName"]?.ToString();
                info["PortName"] = printer["PortName"]?.ToString();
                info["DeviceID"] = printer["DeviceID"]?.ToString();
                info["Status"] = printer["Status"]?.ToString();
                int.TryParse(printer["PrinterStatus"]?.ToString(), out int status);
                info["StatusInfo"] = status > 0 && status < PrinterStatusNames.Length ? PrinterStatusNames[status] : null;
                info["State"] = printer["PrinterState"]?.ToString();
                info["StateReason"] = printer["DetectedErrorState"]?.ToString();

                string pnpDeviceId = printer["PNPDeviceID"]?.ToString();
                if (!string.IsNullOrEmpty(pnpDeviceId))
                {
                    var device = Query($"SELECT * FROM Win32_PnPEntity WHERE DeviceID = '{Escape(pnpDeviceId)}'").FirstOrDefault();
                    info["Manufacturer"] = device?["Manufacturer"]?.ToString();
                    info["Model"] = device?["Name"]?.ToString();

                    // Em USB\VID_xxxx&PID_xxxx\<instância>, a instância é o número de série do
                    // dispositivo; sem série o Windows gera uma instância com '&'
                    string instance = pnpDeviceId.Split('\\').Last();
                    if (pnpDeviceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) && !instance.Contains("&"))
                    {
                        info["SerialNumber"] = instance;
                    }
                }

                var queue = Query($"SELECT * FROM Win32_PerfFormattedData_Spooler_PrintQueue WHERE Name = '{Escape(printerName)}'").FirstOrDefault();
                if (queue != null)
                {
                    info["TotalPages"] = queue["TotalPagesPrinted"]?.ToString();
                    info["TotalJobs"] = queue["TotalJobsPrinted"]?.ToString();
                    // O WMI não expõe o contador físico: as páginas do spooler são a estimativa
                    info["EstimatedPageCount"] = info["TotalPages"];
                }
            }
            catch (Exception ex)
            {
                info["Error"] = ex.Message;
            }
            return info;
        }
    }
}
