/*
 * Reports on and repairs the HTTP extraction settings of the printers PersistenceManager saves.
 * GetConfigProblem is the one rule set for both paths, so whatever the report marks as PROBLEMA is
 * what the repair deletes, and that field then has no HTTP config. RepairAllPrinters loads every
 * printer, repairs it in memory, keeps a report of each printer's state before the repair, and
 * saves the whole list only when at least one printer changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObneVia.Core;

namespace ObneVia
{
    /// <summary>
    /// Verifica e repara as configurações de extração HTTP das impressoras salvas.
    /// </summary>
    public static class HttpConfigDebugger
    {
        /// <summary>
        /// Diz por que uma configuração não pode ser executada, ou null quando ela está completa.
        /// </summary>
        public static string GetConfigProblem(HttpDataConfig config)
        {
            // A null config counts as a problem, so the repair removes it and the report flags it.
            if (config == null)
                return "configuração nula";

            switch (config.ExtractorType)
            {
                // DirectGet, LexmarkTable6Sum and any other type not listed here need no fields
                // and always pass.
                case HttpExtractorType.HtmlXPath:
                    return string.IsNullOrWhiteSpace(config.XPath) ? "XPath não informado" : null;
                case HttpExtractorType.RegexPattern:
                    return string.IsNullOrWhiteSpace(config.RegexPattern) ? "padrão regex não informado" : null;
                case HttpExtractorType.MultiXPathSum:
                    // A list that holds only blank strings counts as empty; for example, ["", " "]
                    // is a problem.
                    return config.XPathsToSum == null || !config.XPathsToSum.Any(x => !string.IsNullOrWhiteSpace(x))
                        ? "nenhum XPath para somar" : null;
                case HttpExtractorType.HpPlotterMetersCalc:
                    // Either an XPath or a regex is enough, which matches Extract, where the XPath
                    // is used when present and the regex otherwise.
                    return string.IsNullOrWhiteSpace(config.XPath) && string.IsNullOrWhiteSpace(config.RegexPattern)
                        ? "XPath ou regex não informado" : null;
            }
            return null;
        }

        public static string GetHttpConfigDebugInfo(MonitoredPrinter printer)
        {
            if (printer == null)
                return "Nenhuma impressora selecionada";

            var sb = new StringBuilder();
            sb.AppendLine($"Impressora: {printer.IpAddress} - {printer.ModelName} ({printer.Brand})");
            sb.AppendLine($"Número de série: {printer.SerialNumber}");

            // A null OidOverrides is only reported, and the report goes on; a null HttpDataConfigs
            // ends the report because there is nothing to list.
            if (printer.OidOverrides == null)
                sb.AppendLine("PROBLEMA: OidOverrides está nulo");

            if (printer.HttpDataConfigs == null)
            {
                sb.AppendLine("PROBLEMA: HttpDataConfigs está nulo");
                return sb.ToString();
            }

            sb.AppendLine($"Configurações HTTP: {printer.HttpDataConfigs.Count}");
            foreach (var kvp in printer.HttpDataConfigs)
            {
                var config = kvp.Value;
                sb.AppendLine();
                // A null config still prints its key with an empty name and then fails the check
                // with "configuração nula".
                sb.AppendLine($"  [{kvp.Key}] {config?.DisplayName}");
                if (config != null)
                {
                    sb.AppendLine($"    Tipo: {config.ExtractorType}");
                    sb.AppendLine($"    URL: {config.Url}");
                    if (!string.IsNullOrEmpty(config.FallbackUrl))
                        sb.AppendLine($"    URL alternativa: {config.FallbackUrl}");
                    if (!string.IsNullOrEmpty(config.XPath))
                        sb.AppendLine($"    XPath: {config.XPath}");
                    if (!string.IsNullOrEmpty(config.RegexPattern))
                        sb.AppendLine($"    Regex: {config.RegexPattern}");
                    if (!string.IsNullOrEmpty(config.JsonPath))
                        sb.AppendLine($"    Caminho JSON: {config.JsonPath}");
                    // A null XPathsToSum is flagged for every extractor type, even where
                    // GetConfigProblem ignores the list.
                    if (config.XPathsToSum == null)
                        sb.AppendLine("    PROBLEMA: lista de XPaths para somar está nula");
                    else if (config.XPathsToSum.Count > 0)
                        sb.AppendLine($"    XPaths somados: {string.Join(" + ", config.XPathsToSum)}");
                }
                string problem = GetConfigProblem(config);
                sb.AppendLine(problem == null ? "    Status: OK" : $"    PROBLEMA: {problem}");
            }
            return sb.ToString();
        }

        public static string GetAllPrintersDebugInfo()
        {
            try
            {
                var printers = PersistenceManager.LoadPrinters();
                var sb = new StringBuilder();
                sb.AppendLine($"Diagnóstico HTTP - {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                sb.AppendLine($"Impressoras salvas: {printers.Count}");
                // Counts only printers with at least one HTTP config, so null and empty maps are
                // both excluded.
                sb.AppendLine($"Com configuração HTTP: {printers.Count(p => p.HttpDataConfigs != null && p.HttpDataConfigs.Count > 0)}");
                foreach (var printer in printers)
                {
                    sb.AppendLine();
                    sb.AppendLine(new string('=', 60));
                    sb.Append(GetHttpConfigDebugInfo(printer));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"Erro ao gerar diagnóstico: {ex.Message}";
            }
        }

        /// <summary>
        /// Cria mapas nulos, remove entradas nulas e configurações que não podem ser executadas
        /// (o campo volta ao SNMP). Retorna true quando alterou algo.
        /// </summary>
        public static bool VerifyAndRepairHttpConfigs(MonitoredPrinter printer)
        {
            if (printer == null)
                return false;

            bool changed = false;
            if (printer.OidOverrides == null)
            {
                printer.OidOverrides = new Dictionary<string, string>();
                changed = true;
            }
            if (printer.HttpDataConfigs == null)
            {
                printer.HttpDataConfigs = new Dictionary<string, HttpDataConfig>();
                changed = true;
            }

            // The keys are copied with ToList so that entries can be removed from the dictionary
            // during the loop.
            foreach (var key in printer.HttpDataConfigs.Keys.ToList())
            {
                var config = printer.HttpDataConfigs[key];
                // A null list is replaced before the check, so a MultiXPathSum config with a null
                // list is then found empty and removed; both steps mark the printer as changed.
                if (config != null && config.XPathsToSum == null)
                {
                    config.XPathsToSum = new List<string>();
                    changed = true;
                }
                // Removing the entry leaves that field with no HTTP config, and the printer is
                // marked as changed.
                if (GetConfigProblem(config) != null)
                {
                    printer.HttpDataConfigs.Remove(key);
                    changed = true;
                }
            }
            return changed;
        }

        public static string RepairAllPrinters()
        {
            try
            {
                var printers = PersistenceManager.LoadPrinters();
                var sb = new StringBuilder();
                int repaired = 0;
                foreach (var printer in printers)
                {
                    // The report is captured before the repair, because VerifyAndRepairHttpConfigs
                    // changes the printer in place.
                    string before = GetHttpConfigDebugInfo(printer);
                    if (VerifyAndRepairHttpConfigs(printer))
                    {
                        repaired++;
                        sb.AppendLine($"{printer.IpAddress}: reparada");
                        sb.AppendLine("  Antes:");
                        sb.AppendLine(before);
                    }
                    else
                    {
                        sb.AppendLine($"{printer.IpAddress}: sem problemas");
                    }
                }

                // All loaded printers are saved together, but only when at least one was repaired;
                // otherwise nothing is written.
                if (repaired > 0)
                    PersistenceManager.SavePrinters(printers);
                sb.AppendLine();
                sb.AppendLine($"{repaired} de {printers.Count} impressora(s) reparada(s).");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"Erro ao reparar impressoras: {ex.Message}";
            }
        }
    }
}
