using Lextm.SharpSnmpLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace ObneVia.Core
{
    public static class PrinterModelDetector
    {
        // OIDs para obter a descrição do sistema e o nome exato do modelo
        private const string SystemDescriptionOid = "1.3.6.1.2.1.1.1.0"; // sysDescr
        /// <summary>
        /// Index .1 reads only the first entry in the device table.
        /// </summary>
        private const string DeviceModelOid = "1.3.6.1.2.1.25.3.2.1.3.1";   // hrDeviceDescr

        public static async Task<List<PrinterModel>> DetectModelAsync(string ipAddress, List<PrinterModel> allModels)
        {
            // The two queries run one after the other, so an unreachable host can take about 8 s.
            string deviceModelString = await SnmpHelper.GetAsync(ipAddress, DeviceModelOid, 4000);
            string systemDescriptionString = await SnmpHelper.GetAsync(ipAddress, SystemDescriptionOid, 4000);

            // Prioriza hrDeviceDescr, mas usa sysDescr como fallback se for válido
            string primaryString = string.IsNullOrEmpty(deviceModelString) || deviceModelString.Contains("Erro") || deviceModelString.Contains("Timeout") || deviceModelString == "N/A"
                                 ? systemDescriptionString
                                 : deviceModelString;

            // 1. Se não conseguir nenhuma string, retorna vazio.
            if (string.IsNullOrEmpty(primaryString) || primaryString.Contains("Erro") || primaryString.Contains("Timeout") || primaryString == "N/A")
            {
                return new List<PrinterModel>();
            }

            // 2. Extrai a marca
            string brand = ExtractBrand(primaryString);

            // 3. Extrai tokens/padrões da descrição da impressora
            var snmpTokens = GetTokensFromString(primaryString);

            if (!snmpTokens.Any())
            {
                return new List<PrinterModel>();
            }

            // 4. Filtra por marca primeiro
            var candidatesByBrand = allModels.Where(m => m.NomeModelo.StartsWith(brand, StringComparison.OrdinalIgnoreCase) ||
                                                        RemoveNonAlphanumeric(m.NomeModelo).StartsWith(RemoveNonAlphanumeric(brand), StringComparison.OrdinalIgnoreCase))
                                   .ToList();

            // 5. Calcula score de match para todos os candidatos (priorizando marca)
            var scoredCandidates = new List<(PrinterModel model, int score)>();
            
            if (candidatesByBrand.Any())
            {
                // Se temos candidatos da mesma marca, calculamos o score considerando a marca
                foreach (var model in candidatesByBrand)
                {
                    var modelTokens = GetTokensFromString(model.NomeModelo);
                    int score = CalculateMatchScore(snmpTokens, modelTokens);
                    
                    // Bonus pelo match da marca
                    score += 50; // Bonus fixo para ser da mesma marca
                    
                    // Bonus adicional se o nome normalizado do modelo é igual ao extraído da SNMP
                    if (NormalizeModelName(model.NomeModelo) == NormalizeModelName(primaryString))
                    {
                        // For a same-brand model, an exact normalized name adds 200, against 100
                        // for other brands.
                        score += 200; // Match exato do nome normalizado
                    }
                    
                    // Verifica se existem números que coincidem (ex: 2950 em ambos)
                    var snmpNumbers = ExtractNumbers(primaryString);
                    var modelNumbers = ExtractNumbers(model.NomeModelo);
                    var commonNumbers = snmpNumbers.Intersect(modelNumbers).Count();
                    if (commonNumbers > 0)
                    {
                        // Shared numbers count once each; "2950" on both sides adds 30 within the
                        // brand and 20 otherwise.
                        score += commonNumbers * 30; // Bonus para números coincidentes
                    }
                    
                    if (score > 0)
                    {
                        scoredCandidates.Add((model, score));
                    }
                }
            }
            
            // Se não temos candidatos suficientes da mesma marca, expande para outras marcas
            if (scoredCandidates.Count < 3)
            {
                var remainingModels = allModels.Except(candidatesByBrand);
                foreach (var model in remainingModels)
                {
                    var modelTokens = GetTokensFromString(model.NomeModelo);
                    int score = CalculateMatchScore(snmpTokens, modelTokens);
                    
                    // Bonus adicional se o nome normalizado do modelo é igual ao extraído da SNMP
                    if (NormalizeModelName(model.NomeModelo) == NormalizeModelName(primaryString))
                    {
                        score += 100;
                    }
                    
                    // Verifica números coincidentes
                    var snmpNumbers = ExtractNumbers(primaryString);
                    var modelNumbers = ExtractNumbers(model.NomeModelo);
                    var commonNumbers = snmpNumbers.Intersect(modelNumbers).Count();
                    if (commonNumbers > 0)
                    {
                        score += commonNumbers * 20;
                    }
                    
                    if (score > 10) // Score mínimo para outras marcas
                    {
                        scoredCandidates.Add((model, score));
                    }
                }
            }

            // 6. Ordena os candidatos por score (melhor match primeiro) e retorna lista ordenada
            var orderedCandidates = scoredCandidates
                .OrderByDescending(x => x.score)
                .Select(x => x.model)
                .ToList();

            // 7. Retorna todos os candidatos ordenados por score (melhor match primeiro)
            // The list may be empty; callers should treat the first element as the best guess.
            return orderedCandidates;
        }

        public static string ExtractBrand(string modelString)
        {
            if (string.IsNullOrWhiteSpace(modelString)) return string.Empty;

            // Remove caracteres especiais para facilitar a busca (exceto espaços)
            var cleanString = Regex.Replace(modelString, @"[^a-zA-Z0-9\s]", " ").Trim();
            var words = cleanString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 0) return string.Empty;

            // Assume que a primeira palavra é sempre a marca
            return words[0];
        }

        private static string NormalizeModelName(string modelName)
        {
            if (string.IsNullOrEmpty(modelName)) return string.Empty;
            
            // Remove espaços, traços e caracteres especiais, converte para minúsculas
            // Também remove underscores que podem estar separando nomes de modelo
            var normalized = RemoveNonAlphanumeric(modelName).ToLower();
            
            // The Replace calls are applied one after another: "wfc" has already become
            // "workforcec" after the first call, so the second never matches.
            normalized = normalized.Replace("wf", "workforce").Replace("wfc", "workforcec");
            
            return normalized;
        }

        private static string RemoveNonAlphanumeric(string input)
        {
            return Regex.Replace(input, @"[^a-zA-Z0-9]", "");
        }

        private static HashSet<string> ExtractNumbers(string input)
        {
            var numbers = new HashSet<string>();
            var matches = Regex.Matches(input, @"\d+");
            foreach (Match match in matches)
            {
                numbers.Add(match.Value);
            }
            return numbers;
        }

        /// <summary>
        /// Obtém dados genéricos/padrão de qualquer impressora
        /// </summary>
        public static async Task<Dictionary<string, string>> GetGenericPrinterDataAsync(string ip)
        {
            var results = new Dictionary<string, string>();

            // OIDs padrão que funcionam na maioria das impressoras modernas
            var genericOids = new Dictionary<string, string>
            {
                { "NumeroSerie", "1.3.6.1.2.1.43.5.1.1.17.1" },
                { "ContadorPaginasGeral", "1.3.6.1.2.1.43.10.2.1.4.1.1" },
                { "NomeDispositivo", "1.3.6.1.2.1.1.5.0" },
                { "TempoLigado", "1.3.6.1.2.1.1.3.0" },
                { "Marca/Modelo", DeviceModelOid }
            };

            // Executa consultas em paralelo
            var tasks = genericOids.Select(async oidPair =>
            {
                var key = oidPair.Key;
                var result = await SnmpHelper.GetAsync(ip, oidPair.Value, 4000);
                return new { Key = key, Result = result };
            }).ToList();

            var allResults = await Task.WhenAll(tasks);

            foreach (var result in allResults)
            {
                // Qualquer texto de erro ("Erro", "Erro: ...") fica de fora, como N/A e Timeout.
                if (result.Result != "N/A" && !result.Result.StartsWith("Erro") && result.Result != "Timeout")
                {
                    results[result.Key] = result.Result;
                }
            }

            return results;
        }

        // Extrai padrões/tokens significativos de uma string
        private static HashSet<string> GetTokensFromString(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return new HashSet<string>();

            // Remove caracteres especiais (exceto hífen válido para modelos como M403-D) e divide por espaços
            var cleanString = Regex.Replace(input.ToLower(), @"[^a-z0-9\-]+", " ").Trim();
            var tokens = cleanString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Filtra tokens muito curtos e palavras comuns (mas mantém números importantes)
            return new HashSet<string>(tokens.Where(t => t.Length > 2 && t != "series" && t != "printer" && t != "mfp"));
        }

        // Calcula um score de match entre duas listas de tokens
        private static int CalculateMatchScore(HashSet<string> snmpTokens, HashSet<string> modelTokens)
        {
            if (!snmpTokens.Any() || !modelTokens.Any()) return 0;

            // Conta quantos tokens do SNMP estão presentes no modelo
            int matchingTokens = snmpTokens.Intersect(modelTokens).Count();

            // Se um token do modelo é subconjunto do SNMP (caso do P4500 -> P4500), 
            // a nota deve ser a mais alta possível
            if (modelTokens.IsSubsetOf(snmpTokens))
            {
                // Se todos os tokens do modelo estão presentes na descrição SNMP, 
                // a nota deve ser muito alta para priorizar este match
                return matchingTokens * 100; // Dá muito peso para match completo do modelo
            }

            // Se um token do SNMP é subconjunto do modelo, 
            // significa que o modelo SNMP detectou menos info do que o modelo conhecido
            else if (snmpTokens.IsSubsetOf(modelTokens))
            {
                return matchingTokens * 50; // Peso médio
            }

            return matchingTokens * 10; // Peso base para match parcial
        }
    }
}
