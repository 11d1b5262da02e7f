/*
 * Tests PrinterDataProvider.GetMultipleFieldsAsync against the test printers, one field per HTTP
 * extractor type plus SNMP counters with model and per-printer OIDs, then offline checks of
 * HttpContentResponse's XPath, regex and JSON extraction and of NetworkScanConfig's range rules.
 * Each network test builds its printer and model in place, so the tests share no state besides the
 * test printers themselves.
 */
using System.Text.Json;
using System.Xml;
using HtmlAgilityPack;
using ObneVia.Core;
using Xunit;

namespace ObneVia.Tests
{
    // Os testes com rede falam com as impressoras de teste (10.77.0.x): rodam só dentro do namespace (stubs/env.sh run).
    public class HttpExtractionTests
    {
        private const string Hp = "10.77.0.5";
        private const string Pantum = "10.77.0.20";
        private const string OidContador = "1.3.6.1.2.1.43.10.2.1.4.1.1";

        private static MonitoredPrinter NovaHp() => new MonitoredPrinter { IpAddress = Hp, ModelName = "HP LaserJet Pro M404dn" };

        private static PrinterModel Modelo(string nome, string oidContador) => new PrinterModel
        {
            NomeModelo = nome,
            Oids = new Dictionary<string, string> { ["ContadorPaginasGeral"] = oidContador }
        };

        [Fact]
        public async Task GetMultipleFields_ExtraiPorTipoDeExtrator()
        {
            var printer = NovaHp();
            // Relative URLs like this one and /teste-contadores.xml below are expected to be
            // fetched from the printer's own address.
            HttpDataConfig Pagina(HttpExtractorType tipo) => new HttpDataConfig { Url = "teste-extracao.html", ExtractorType = tipo };
            var c = printer.HttpDataConfigs;
            c["HtmlXPath"] = Pagina(HttpExtractorType.HtmlXPath);
            c["HtmlXPath"].XPath = "//span[@id='contador']";
            c["RegexPattern"] = Pagina(HttpExtractorType.RegexPattern);
            c["RegexPattern"].RegexPattern = @"Serie:\s*([\w-]+)";
            // The primary URL does not exist, so the value must come from FallbackUrl; the path
            // takes the valor of the second entry of contadores.
            c["DirectGet"] = new HttpDataConfig { Url = "nao-existe.json", FallbackUrl = $"http://{Hp}/teste-contadores.json", ExtractorType = HttpExtractorType.DirectGet, JsonPath = "contadores[1].valor" };
            // XPathsToSum = { ... } is a collection initializer that calls Add on the list
            // HttpDataConfig already holds, so it throws NullReferenceException if that list is
            // null.
            c["MultiXPathSum"] = new HttpDataConfig { Url = "/teste-contadores.xml", ExtractorType = HttpExtractorType.MultiXPathSum, XPathsToSum = { "//pb", "//cor" } };
            c["LexmarkTable6Sum"] = Pagina(HttpExtractorType.LexmarkTable6Sum);
            c["HpPlotterMetersCalc"] = Pagina(HttpExtractorType.HpPlotterMetersCalc);
            c["HpPlotterMetersCalc"].RegexPattern = @"plotter:\s*([\d,]+ m)";
            // An XPath matching nothing and a page that cannot be fetched give two distinct
            // results, N/A and an Error: prefix, checked at the end.
            c["Ausente"] = Pagina(HttpExtractorType.HtmlXPath);
            c["Ausente"].XPath = "//span[@id='nada']";
            c["SemPagina"] = new HttpDataConfig { Url = "nao-existe.html", ExtractorType = HttpExtractorType.DirectGet };

            var r = await PrinterDataProvider.GetMultipleFieldsAsync(printer, Modelo(printer.ModelName, OidContador), c.Keys.ToList());

            Assert.Equal("4321", r["HtmlXPath"]);
            Assert.Equal("ABC-123", r["RegexPattern"]);
            Assert.Equal("222", r["DirectGet"]);
            Assert.Equal("1234", r["MultiXPathSum"]);
            Assert.Equal("1300", r["LexmarkTable6Sum"]);
            Assert.Equal("1235", r["HpPlotterMetersCalc"]);
            Assert.StartsWith("N/A", r["Ausente"]);
            Assert.StartsWith("Error: ", r["SemPagina"]);
        }

        [Fact]
        public async Task GetMultipleFields_PantumLeContadorDaPaginaPeloPadraoDoModelo()
        {
            var pantum = new MonitoredPrinter { IpAddress = Pantum, ModelName = "Pantum BM5100ADW" };

            // The model gives only an SNMP OID, yet the Pantum counter is expected to come from
            // its web page.
            var r = await PrinterDataProvider.GetMultipleFieldsAsync(pantum, Modelo(pantum.ModelName, OidContador), new[] { "ContadorPaginasGeral" });

            // O contador da Pantum só existe na página web (page_counter do estado da impressora de teste)
            string contador = r["ContadorPaginasGeral"];
            Assert.True(long.TryParse(contador, out _), contador);
            // Debug logs are kept per address; the HP address has none, so only the Pantum path
            // writes them, and one line ends with the value returned.
            var logs = HttpPrinterHelper.GetPantumDebugLogs(Pantum);
            Assert.Contains(logs, l => l.Contains($"http://{Pantum}/") && l.Contains("status 200"));
            Assert.Contains(logs, l => l.EndsWith(contador));
            Assert.Empty(HttpPrinterHelper.GetPantumDebugLogs(Hp));
        }

        [Fact]
        public async Task GetMultipleFields_OidPersonalizadoSubstituiODoModelo()
        {
            var modelo = Modelo("HP LaserJet Pro M404dn", "1.3.6.1.4.1.99999.1.0");
            var printer = NovaHp();
            // The per-printer override points to the counter the HP answers, while the model's own
            // OID is one it does not.
            printer.OidOverrides["ContadorPaginasGeral"] = OidContador;

            var comOverride = await PrinterDataProvider.GetMultipleFieldsAsync(printer, modelo, new[] { "ContadorPaginasGeral" });
            var semOverride = await PrinterDataProvider.GetMultipleFieldsAsync(NovaHp(), modelo, new[] { "ContadorPaginasGeral" });

            Assert.True(long.TryParse(comOverride["ContadorPaginasGeral"], out _), comOverride["ContadorPaginasGeral"]);
            Assert.Equal("N/A", semOverride["ContadorPaginasGeral"]);
        }

        [Fact]
        public void HttpContentResponse_RegrasDeExtracao()
        {
            const string xml = "<r><v> 7 </v></r>";
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            var html = new HtmlDocument();
            html.LoadHtml("<p><b>8</b></p>");

            // O tipo de conteúdo escolhe o documento: xml usa o XmlDocument, html o HtmlDocument, outros nada
            Assert.Equal("7", new HttpContentResponse { ContentType = "application/xml", XmlDocument = xmlDoc, HtmlDocument = html }.ExtractValueWithXPath("//v"));
            Assert.Equal("8", new HttpContentResponse { ContentType = "text/html", XmlDocument = xmlDoc, HtmlDocument = html }.ExtractValueWithXPath("//b"));
            Assert.Null(new HttpContentResponse { ContentType = "text/plain", XmlDocument = xmlDoc, HtmlDocument = html }.ExtractValueWithXPath("//v"));

            // Regex: primeiro grupo não vazio; sem grupo de captura não há valor
            var texto = new HttpContentResponse { Content = "Total: 42" };
            // Matching ignores case (total against Total); group 1 captures only a space, which
            // counts as empty, so group 2 gives 42.
            Assert.Equal("42", texto.ExtractValueWithRegex(@"total:(\s*)(\d+)"));
            Assert.Null(texto.ExtractValueWithRegex(@"Total: \d+"));

            var json = new HttpContentResponse { ContentType = "application/json", JsonDocument = JsonDocument.Parse("{\"a\":{\"itens\":[1,{\"v\":\"x\"}]}}").RootElement };
            Assert.Equal("x", json.ExtractValueFromJson("a.itens[1].v"));
            // An index past the end of the array gives null rather than an exception.
            Assert.Null(json.ExtractValueFromJson("a.itens[2].v"));
        }

        [Fact]
        public void NetworkScanConfig_ContaSoRangesAtivosEValidos()
        {
            // CustomRanges = { ... } adds to the list the config already creates.
            var config = new NetworkScanConfig
            {
                CustomRanges =
                {
                    new NetworkRange { StartIP = "10.0.0.250", EndIP = "10.0.1.4" },
                    new NetworkRange { StartIP = "10.0.0.9", EndIP = "10.0.0.1" },
                    new NetworkRange { StartIP = "10.0.0.1", EndIP = "10.0.0.256" },
                    new NetworkRange { StartIP = "10.0.0.1", EndIP = "10.0.0.9", Enabled = false }
                }
            };

            // Range 1 crosses into the next /24 and is valid, range 2 runs backwards, range 3 ends
            // on octet 256, and range 4 is valid though disabled, so IsValid ignores Enabled.
            Assert.Equal(new[] { true, false, false, true }, config.CustomRanges.Select(r => r.IsValid()));
            Assert.Single(config.GetEnabledRanges());
            Assert.Equal(11, config.GetTotalIPsToScan());
            Assert.Equal("10.0.1.4", config.CustomRanges[0].GenerateIPs().Last());
        }
    }
}
