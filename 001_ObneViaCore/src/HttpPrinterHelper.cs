/*
 * Reads single printer fields from the printer's web page instead of SNMP. GetValueViaHttpAsync
 * picks a config, either the caller's or a built-in per-model default. FetchAsync then downloads
 * the page into an HttpContentResponse, tries the fallback URL if the first request fails, and
 * parses the body as JSON, XML or HTML by content type. Extract turns the parsed page into a plain
 * value according to ExtractorType. Every outcome comes back as a string, so callers can tell
 * failures apart only by the "N/A" or "Error: " prefix, and Pantum-family models also keep a
 * per-IP log of recent lines, shared across calls under a lock.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace ObneVia.Core
{
    /// <summary>
    /// Lê campos da impressora pela sua página web. Valores voltam sem enfeites; falhas voltam como
    /// texto começando com "N/A" ou "Error: ".
    /// </summary>
    public static class HttpPrinterHelper
    {
        /// <summary>
        /// One client is shared by every request, and the 5-second timeout applies to each attempt,
        /// so a fetch that falls back to the alternative URL can take about 10 seconds in all.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        // Padrões por modelo (trecho do nome do modelo -> campo -> configuração) para dados que o SNMP não entrega
        private static readonly Dictionary<string, Dictionary<string, HttpDataConfig>> ModelDefaults =
            new Dictionary<string, Dictionary<string, HttpDataConfig>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Pantum"] = PantumDefaults(),
                ["BM5100"] = PantumDefaults()
            };

        /// <summary>
        /// Cap per IP: when a 51st line is added, the oldest one is dropped.
        /// </summary>
        private const int MaxDebugLines = 50;
        /// <summary>
        /// Keyed by the IP string exactly as passed, with the default case-sensitive comparer, and
        /// read or written only inside lock(PantumDebugLogs).
        /// </summary>
        private static readonly Dictionary<string, List<string>> PantumDebugLogs = new Dictionary<string, List<string>>();

        /// <summary>
        /// Each call builds new config objects, so the "Pantum" and "BM5100" entries never share an
        /// instance and changing one leaves the other untouched.
        /// </summary>
        private static Dictionary<string, HttpDataConfig> PantumDefaults()
        {
            return new Dictionary<string, HttpDataConfig>
            {
                ["ContadorPaginasGeral"] = new HttpDataConfig
                {
                    DisplayName = "Contador Pantum (página web)",
                    Url = "",
                    ExtractorType = HttpExtractorType.HtmlXPath,
                    XPath = "//td[@id='TotalPageCount']"
                }
            };
        }

        /// <summary>
        /// Only the built-in ModelDefaults are consulted here; a config passed directly to
        /// GetValueViaHttpAsync plays no part in this answer.
        /// </summary>
        public static bool ShouldUseHttpForOid(string modelName, string fieldName)
        {
            return GetHttpConfigForOid(modelName, fieldName) != null;
        }

        public static HttpDataConfig GetHttpConfigForOid(string modelName, string fieldName)
        {
            if (string.IsNullOrEmpty(modelName) || string.IsNullOrEmpty(fieldName))
                return null;

            // The model key is matched as a case-insensitive substring, so "Pantum BM5100ADN"
            // matches both keys and gets the same field set; the field name lookup in the inner
            // dictionary is case-sensitive.
            foreach (var entry in ModelDefaults)
            {
                if (modelName.IndexOf(entry.Key, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    entry.Value.TryGetValue(fieldName, out var config))
                    return config;
            }
            return null;
        }

        public static List<string> GetPantumDebugLogs(string ip)
        {
            lock (PantumDebugLogs)
            {
                // Returns a copy made under the lock, so the caller can iterate it while new lines
                // keep being appended.
                return ip != null && PantumDebugLogs.TryGetValue(ip, out var lines) ? new List<string>(lines) : new List<string>();
            }
        }

        public static async Task<string> GetValueViaHttpAsync(string modelName, string ip, string fieldName, HttpDataConfig config = null)
        {
            // Uses the same substrings as the ModelDefaults keys, but logging depends only on the
            // model name, so Pantum models are logged even when the caller supplies the config.
            bool isPantum = modelName != null &&
                (modelName.IndexOf("Pantum", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 modelName.IndexOf("BM5100", StringComparison.OrdinalIgnoreCase) >= 0);

            // A config passed in by the caller takes precedence over the model default.
            config = config ?? GetHttpConfigForOid(modelName, fieldName);
            if (config == null)
                return $"N/A - Sem configuração HTTP para {fieldName}";

            try
            {
                var response = await FetchAsync(ip, config);
                if (isPantum)
                    AddPantumLog(ip, $"{fieldName}: GET {(response.UsedFallback ? response.FallbackUrl : response.OriginalUrl)} -> status {response.StatusCode}, {response.ContentLength} bytes");

                if (!response.Success)
                {
                    if (isPantum) AddPantumLog(ip, $"{fieldName}: erro {response.ErrorMessage}");
                    return $"Error: {response.ErrorMessage}";
                }

                // A null result means the extractor found nothing; it is turned into an "N/A"
                // message naming the extractor type.
                string value = Extract(response, config);
                if (isPantum) AddPantumLog(ip, $"{fieldName}: resultado {value ?? "(não encontrado)"}");
                return value ?? $"N/A - Valor não encontrado na página ({config.ExtractorType})";
            }
            catch (Exception ex)
            {
                // Network failures are already turned into ErrorMessage inside TryGetAsync, so
                // anything thrown after the fetch, for example during extraction, ends here with
                // the same "Error: " prefix.
                if (isPantum) AddPantumLog(ip, $"{fieldName}: erro {ex.Message}");
                return $"Error: {ex.Message}";
            }
        }

        private static string BuildUrl(string ip, string url)
        {
            if (url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                return url;
            return $"http://{ip}/{(url ?? "").TrimStart('/')}";
        }

        /// <summary>
        /// Lê a página da configuração (URL alternativa se a principal falhar) e a interpreta conforme o tipo.
        /// </summary>
        public static async Task<HttpContentResponse> FetchAsync(string ip, HttpDataConfig config)
        {
            var response = new HttpContentResponse { OriginalUrl = BuildUrl(ip, config.Url) };
            if (!string.IsNullOrEmpty(config.FallbackUrl))
                response.FallbackUrl = BuildUrl(ip, config.FallbackUrl);

            // The fallback is requested only when the first attempt fails and a fallback URL is
            // configured.
            await TryGetAsync(response, response.OriginalUrl);
            if (!response.Success && response.FallbackUrl != null)
            {
                // Set before the second attempt, so it stays true even when the fallback also
                // fails.
                response.UsedFallback = true;
                await TryGetAsync(response, response.FallbackUrl);
            }
            return response;
        }

        /// <summary>
        /// Writes into the shared response object. On a fallback attempt, any field that this call
        /// does not reassign keeps the value left by the earlier attempt.
        /// </summary>
        private static async Task TryGetAsync(HttpContentResponse response, string url)
        {
            try
            {
                using (var http = await httpClient.GetAsync(url))
                {
                    response.StatusCode = (int)http.StatusCode;
                    response.Content = await http.Content.ReadAsStringAsync();
                    // This is the UTF-8 byte count of the decoded text, not the Content-Length
                    // header.
                    response.ContentLength = Encoding.UTF8.GetByteCount(response.Content);
                    response.ContentType = http.Content.Headers.ContentType?.MediaType;
                    response.Success = http.IsSuccessStatusCode;
                    response.ErrorMessage = response.Success ? null : $"HTTP {response.StatusCode} em {url}";
                }
            }
            catch (Exception ex)
            {
                // HttpClient sinaliza o timeout como TaskCanceledException
                response.Success = false;
                // A timeout is reported as "Timeout em {url}". Any other exception keeps its
                // message with the URL appended.
                response.ErrorMessage = ex is TaskCanceledException ? $"Timeout em {url}" : $"{ex.Message} ({url})";
                return;
            }

            // Only successful responses with a non-empty body are parsed; otherwise all three
            // document properties are left unset.
            if (!response.Success || string.IsNullOrEmpty(response.Content))
                return;

            // Documentos parseados conforme o tipo de conteúdo; conteúdo inválido deixa o documento nulo
            try
            {
                // The order of these checks matters. "application/xhtml+xml" contains "xml", so it
                // is loaded as an XmlDocument and never reaches the HTML branch, and a missing
                // content type leaves every document unset.
                if (response.ContentType?.Contains("json") == true)
                {
                    // Clone copies the root element out of the JsonDocument so that it stays valid
                    // after the document is disposed.
                    using (var doc = JsonDocument.Parse(response.Content))
                        response.JsonDocument = doc.RootElement.Clone();
                }
                else if (response.ContentType?.Contains("xml") == true)
                {
                    var xml = new XmlDocument();
                    xml.LoadXml(response.Content);
                    response.XmlDocument = xml;
                }
                else if (response.ContentType?.Contains("html") == true)
                {
                    var html = new HtmlDocument();
                    html.LoadHtml(response.Content);
                    response.HtmlDocument = html;
                }
            }
            catch
            {
                // Ignora erros de parsing
            }
        }

        private static string Extract(HttpContentResponse response, HttpDataConfig config)
        {
            switch (config.ExtractorType)
            {
                case HttpExtractorType.HtmlXPath:
                    return response.ExtractValueWithXPath(config.XPath);

                case HttpExtractorType.RegexPattern:
                    return response.ExtractValueWithRegex(config.RegexPattern);

                case HttpExtractorType.DirectGet:
                    if (response.JsonDocument != null && !string.IsNullOrEmpty(config.JsonPath))
                        return response.ExtractValueFromJson(config.JsonPath);
                    // Without parsed JSON or a JsonPath, DirectGet returns the whole body,
                    // trimmed.
                    return response.Content?.Trim();

                case HttpExtractorType.MultiXPathSum:
                {
                    var xpaths = config.XPathsToSum ?? new List<string>();
                    // An empty list yields null (not found) rather than "0".
                    if (xpaths.Count == 0)
                        return null;
                    long sum = 0;
                    foreach (var xpath in xpaths)
                    {
                        // A single XPath without a number aborts the sum. For example, "1.000" and
                        // "250" give "1250", but "1.000" with a missing node gives null.
                        long? number = ParseCount(response.ExtractValueWithXPath(xpath));
                        if (number == null)
                            return null;
                        sum += number.Value;
                    }
                    return sum.ToString();
                }

                case HttpExtractorType.LexmarkTable6Sum:
                {
                    // Páginas Lexmark trazem os contadores na sexta tabela: soma as células numéricas dela
                    var cells = response.HtmlDocument?.DocumentNode.SelectNodes("(//table)[6]//td");
                    // Only cells made entirely of digits and separators count. For example, the
                    // cells "1.200", "35" and "Total" give 1200 + 35 = 1235.
                    var numbers = cells?.Select(c => c.InnerText.Trim())
                        .Where(t => Regex.IsMatch(t, @"^\d[\d.,]*$"))
                        .Select(t => ParseCount(t).Value)
                        .ToList();
                    return numbers == null || numbers.Count == 0 ? null : numbers.Sum().ToString();
                }

                case HttpExtractorType.HpPlotterMetersCalc:
                {
                    // Plotters HP informam o uso em metros (ex: "1234,5 m"); lê o número do XPath ou do
                    // regex (vírgula ou ponto decimal) e devolve em metros inteiros, arredondado
                    string text = !string.IsNullOrEmpty(config.XPath)
                        ? response.ExtractValueWithXPath(config.XPath)
                        : response.ExtractValueWithRegex(config.RegexPattern);
                    // The first number is taken, with an optional comma or dot decimal part; for
                    // example, "1234,5 m" matches "1234,5".
                    var match = Regex.Match(text ?? "", @"\d+(?:[.,]\d+)?");
                    if (!match.Success)
                        return null;
                    // The comma is turned into a dot so that parsing with the invariant culture
                    // works whatever the machine's locale.
                    double meters = double.Parse(match.Value.Replace(',', '.'), CultureInfo.InvariantCulture);
                    // Midpoint values round away from zero, so 1234.5 becomes "1235".
                    return Math.Round(meters, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
                }
            }
            // Any extractor type not handled above yields null, which the caller reports as not
            // found.
            return null;
        }

        // Contadores são inteiros: pega o primeiro número do texto, ignorando separadores de milhar
        private static long? ParseCount(string text)
        {
            // The match starts at the first digit and runs over digits, dots and commas. For
            // example, "Total: 12.345 páginas" gives "12.345", which becomes 12345.
            var match = Regex.Match(text ?? "", @"\d[\d.,]*");
            if (!match.Success)
                return null;
            // TryParse also fails when the digits overflow a long, and the method then returns
            // null.
            return long.TryParse(match.Value.Replace(".", "").Replace(",", ""), out long value) ? value : (long?)null;
        }

        private static void AddPantumLog(string ip, string message)
        {
            lock (PantumDebugLogs)
            {
                if (!PantumDebugLogs.TryGetValue(ip, out var lines))
                    PantumDebugLogs[ip] = lines = new List<string>();
                // Each line is stamped with local time down to milliseconds.
                lines.Add($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}");
                if (lines.Count > MaxDebugLines)
                    lines.RemoveRange(0, lines.Count - MaxDebugLines);
            }
        }
    }
}
