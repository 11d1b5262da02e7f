using System.Collections.Generic;

namespace ObneVia.Core
{
    /// <summary>
    /// Configuração para obter um campo da impressora pela sua página web em vez de SNMP.
    /// </summary>
    public class HttpDataConfig
    {
        // Nome amigável mostrado nas telas de diagnóstico
        public string DisplayName { get; set; }

        // URL da página: relativa a http://{ip}/ ou absoluta (http://...)
        public string Url { get; set; }

        // URL usada quando a principal falha (mesmas regras da Url)
        public string FallbackUrl { get; set; }

        public HttpExtractorType ExtractorType { get; set; }

        // Usado por HtmlXPath e HpPlotterMetersCalc
        public string XPath { get; set; }

        // Usado por RegexPattern e HpPlotterMetersCalc (primeiro grupo não vazio)
        public string RegexPattern { get; set; }

        // Caminho separado por pontos, usado por DirectGet em respostas JSON (ex: "dados.itens[0].valor")
        public string JsonPath { get; set; }

        // XPaths cujos números são somados por MultiXPathSum
        public List<string> XPathsToSum { get; set; } = new List<string>();
    }
}
