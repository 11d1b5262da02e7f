using Lextm.SharpSnmpLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObneVia.Core
{
    /// <summary>
    /// Fornece métodos centralizados para obter dados de impressoras, respeitando OIDs personalizados.
    /// Esta classe deve ser usada por todas as telas que precisam consultar dados de impressoras.
    /// </summary>
    public class PrinterDataProvider
    {
        /// <summary>
        /// Obtém o valor de um campo específico de uma impressora, respeitando OIDs personalizados.
        /// Usa HTTP ao invés de SNMP quando configurado para o campo.
        /// </summary>
        /// <param name="printer">Impressora monitorada.</param>
        /// <param name="printerModel">Modelo da impressora.</param>
        /// <param name="fieldName">Nome do campo (ex: "NumeroSerie", "ContadorPaginasGeral").</param>
        /// <param name="timeoutMs">Timeout em milissegundos para a consulta SNMP.</param>
        /// <returns>Valor do campo ou mensagem de erro.</returns>
        public static async Task<string> GetFieldValueAsync(MonitoredPrinter printer, PrinterModel printerModel, string fieldName, int timeoutMs = 3000)
        {
            // Errors come back as text that starts with "Erro:", never as exceptions, so callers
            // must inspect the string.
            if (printer == null || printerModel == null)
            {
                return "Erro: Impressora ou modelo não especificado";
            }

            try
            {
                // 1. Obter OID efetivo
                string effectiveOid = GetEffectiveOid(printer, printerModel, fieldName);

                // 2. Verificar se deve usar HTTP para este campo
                if (ShouldUseHttp(printer, printerModel, fieldName))
                {
                    // A per-printer HTTP config takes precedence over the helper's default for the
                    // model.
                    var httpConfig = GetEffectiveHttpConfig(printer, printerModel, fieldName);
                    if (httpConfig != null)
                    {
                        // When HTTP is chosen the OID is ignored, even if an override exists.
                        return await HttpPrinterHelper.GetValueViaHttpAsync(printer.ModelName, printer.IpAddress, fieldName, httpConfig);
                    }
                    return $"Erro: Configuração HTTP não encontrada para {fieldName}";
                }

                // 3. Tentar via SNMP
                if (!string.IsNullOrEmpty(effectiveOid))
                {
                    // The SNMP result string is passed through unchanged.
                    return await SnmpHelper.GetAsync(printer.IpAddress, effectiveOid, timeoutMs);
                }

                // 4. Sem configuração disponível
                return $"N/A - OID não definido para {fieldName}";
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; the exception type and stack trace are lost.
                return $"Erro: {ex.Message}";
            }
        }

        /// <summary>
        /// Obtém o OID efetivo para um campo específico de uma impressora.
        /// Prioridade: OIDs personalizados > OIDs do modelo.
        /// </summary>
        /// <param name="printer">Impressora monitorada.</param>
        /// <param name="printerModel">Modelo da impressora.</param>
        /// <param name="fieldName">Nome do campo.</param>
        /// <returns>OID efetivo ou null se não configurado.</returns>
        public static string GetEffectiveOid(MonitoredPrinter printer, PrinterModel printerModel, string fieldName)
        {
            if (printer == null || printerModel == null)
            {
                return null;
            }

            // Verificar OIDs personalizados primeiro
            if (printer.OidOverrides != null && 
                printer.OidOverrides.TryGetValue(fieldName, out var customOid) && 
                !string.IsNullOrWhiteSpace(customOid))
            {
                // A blank override is ignored, so it falls back to the model OID instead of
                // disabling the field.
                return customOid;
            }

            // Fallback para OID do modelo
            if (printerModel.Oids != null && 
                printerModel.Oids.TryGetValue(fieldName, out var modelOid) && 
                !string.IsNullOrWhiteSpace(modelOid))
            {
                return modelOid;
            }

            return null;
        }

        /// <summary>
        /// Verifica se deve usar HTTP para um campo específico da impressora.
        /// </summary>
        /// <param name="printer">Impressora monitorada.</param>
        /// <param name="printerModel">Modelo da impressora.</param>
        /// <param name="fieldName">Nome do campo.</param>
        /// <returns>True se deve usar HTTP.</returns>
        public static bool ShouldUseHttp(MonitoredPrinter printer, PrinterModel printerModel, string fieldName)
        {
            // Verificar configurações HTTP personalizadas primeiro
            if (printer.HttpDataConfigs != null && printer.HttpDataConfigs.TryGetValue(fieldName, out _))
            {
                // Having an entry is enough: even a null config chooses HTTP, and then the caller
                // reports the config as missing.
                return true;
            }

            // Verificar se o modelo indica que SNMP não funciona para este campo
            return HttpPrinterHelper.ShouldUseHttpForOid(printer.ModelName, fieldName);
        }

        /// <summary>
        /// Obtém os dados de consulta HTTP efetivos para um campo.
        /// </summary>
        /// <param name="printer">Impressora monitorada.</param>
        /// <param name="printerModel">Modelo da impressora.</param>
        /// <param name="fieldName">Nome do campo.</param>
        /// <returns>Configuração HTTP ou null se não configurado.</returns>
        public static HttpDataConfig? GetEffectiveHttpConfig(MonitoredPrinter printer, PrinterModel printerModel, string fieldName)
        {
            // Verificar configurações HTTP personalizadas primeiro
            if (printer.HttpDataConfigs != null && 
                printer.HttpDataConfigs.TryGetValue(fieldName, out var customConfig))
            {
                return customConfig;
            }

            // Usar configuração padrão do HttpPrinterHelper
            return HttpPrinterHelper.GetHttpConfigForOid(printer.ModelName, fieldName);
        }

        /// <summary>
        /// Consulta múltiplos campos de uma impressora de forma assíncrona.
        /// </summary>
        /// <param name="printer">Impressora monitorada.</param>
        /// <param name="printerModel">Modelo da impressora.</param>
        /// <param name="fieldNames">Lista de nomes de campos.</param>
        /// <param name="timeoutMs">Timeout em milissegundos.</param>
        /// <returns>Dicionário com nome do campo e valor.</returns>
        public static async Task<Dictionary<string, string>> GetMultipleFieldsAsync(MonitoredPrinter printer, PrinterModel printerModel, IEnumerable<string> fieldNames, int timeoutMs = 3000)
        {
            // Keys follow fieldNames; a repeated name is queried once per occurrence, and the last
            // result wins.
            var results = new Dictionary<string, string>();

            if (printer == null || printerModel == null || fieldNames == null)
            {
                return results;
            }

            // Separate critical and secondary fields for prioritized loading
            var criticalFields = fieldNames.Where(f => f == "NumeroSerie" || f == "ContadorPaginasGeral" || f == "NivelTonerPB").ToList();
            // Except also removes duplicates among the secondary fields.
            var secondaryFields = fieldNames.Except(criticalFields).ToList();
            
            // Process critical fields first with full timeout
            var criticalTasks = criticalFields.Select(async field =>
            {
                var value = await GetFieldValueAsync(printer, printerModel, field, timeoutMs);
                return (field, value);
            }).ToList();
            
            // Critical fields are awaited first, so secondary queries start only after the slowest
            // critical one has finished.
            var criticalResults = await Task.WhenAll(criticalTasks);
            foreach (var (field, value) in criticalResults)
            {
                results[field] = value;
            }
            
            // Process secondary fields with shorter timeout (50% of original)
            var secondaryTasks = secondaryFields.Select(async field =>
            {
                // Secondary fields get half the timeout, using integer division: 3000 gives 1500,
                // and 1 gives 0.
                var value = await GetFieldValueAsync(printer, printerModel, field, timeoutMs / 2);
                return (field, value);
            }).ToList();
            
            var secondaryResults = await Task.WhenAll(secondaryTasks);
            foreach (var (field, value) in secondaryResults)
            {
                results[field] = value;
            }

            return results;
        }
    }
}
