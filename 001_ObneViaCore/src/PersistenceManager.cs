/*
 * Stores the monitored printers and the network scan settings as indented JSON files in an
 * ObneViaApp folder under the machine-wide common application data directory. The folder is
 * created whenever a path is built. Each Load reads its whole file, and each Save overwrites it
 * entirely through Newtonsoft.Json. The two loads differ on bad input: printers raise an
 * IOException, while scan settings fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ObneVia.Core
{
    public static class PersistenceManager
    {
        // Usa o caminho compartilhado (Data aponta para C:\ProgramData)
        private static string GetSharedFilePath()
        {
            // Usa Environment.SpecialFolder.CommonApplicationData para caminho consistente
            string programDataDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ObneViaApp");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // path lookup lets the first save succeed without a separate setup step.
            System.IO.Directory.CreateDirectory(programDataDir);
            return System.IO.Path.Combine(programDataDir, "impressoras_salvas.json");
        }

        private static string GetNetworkConfigFilePath()
        {
            string programDataDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ObneViaApp");
            System.IO.Directory.CreateDirectory(programDataDir);
            return System.IO.Path.Combine(programDataDir, "network_scan_config.json");
        }

        public static List<MonitoredPrinter> LoadPrinters()
        {
            var filePath = GetSharedFilePath();
            // A missing file is the normal first-run case and yields an empty list.
            if (File.Exists(filePath))
            {
                try
                {
                    var json = File.ReadAllText(filePath);
                    // A blank or whitespace-only file is treated as having no printers, not as a
                    // parse error.
                    if (string.IsNullOrWhiteSpace(json))
                        return new List<MonitoredPrinter>();
                    return JsonConvert.DeserializeObject<List<MonitoredPrinter>>(json) ?? new List<MonitoredPrinter>();
                }
                catch (Exception ex)
                {
                    // Em caso de erro de leitura/parse, não devolve lista vazia: o próximo salvamento apagaria as impressoras do arquivo
                    throw new IOException($"Erro ao ler as impressoras salvas em {filePath}: {ex.Message}", ex);
                }
            }
            return new List<MonitoredPrinter>();
        }

        public static void SavePrinters(List<MonitoredPrinter> printers)
        {
            var filePath = GetSharedFilePath();
            var json = JsonConvert.SerializeObject(printers, Formatting.Indented);
            // The whole file is rewritten, so callers must pass every printer to keep, not only
            // the changed ones.
            File.WriteAllText(filePath, json);
        }

        // ====== Métodos para Network Scan Config ======

        public static NetworkScanConfig LoadNetworkScanConfig()
        {
            var filePath = GetNetworkConfigFilePath();
            if (File.Exists(filePath))
            {
                try
                {
                    var json = File.ReadAllText(filePath);
                    return JsonConvert.DeserializeObject<NetworkScanConfig>(json) ?? new NetworkScanConfig();
                }
                catch
                {
                    // Unlike LoadPrinters, an unreadable or corrupt file here silently yields
                    // defaults: custom ranges off, auto scan on every 60 minutes.
                    return new NetworkScanConfig();
                }
            }
            return new NetworkScanConfig();
        }

        public static void SaveNetworkScanConfig(NetworkScanConfig config)
        {
            var filePath = GetNetworkConfigFilePath();
            var json = JsonConvert.SerializeObject(config, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
    }
}
