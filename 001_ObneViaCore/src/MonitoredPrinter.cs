using System.Collections.Generic;

namespace ObneVia.Core
{
    /// <summary>
    /// One saved printer; serialized to JSON by PersistenceManager.
    /// </summary>
    public class MonitoredPrinter
    {
        public string IpAddress { get; set; }
        public string ModelName { get; set; }
        public string Brand { get; set; }
        public string SerialNumber { get; set; }

        // Histórico de IPs para rastrear mudanças de IP (DHCP)
        public List<string> IpHistory { get; set; } = new List<string>();

        // Dicionário para armazenar OIDs customizados para ESTA impressora.
        // A chave é o nome do campo (ex: "ContadorPaginasTotal").
        // O valor é o OID sobrescrito (ex: "1.3.6.1.4.1.34.2.2.2.1.5.1.14.2").
        public Dictionary<string, string> OidOverrides { get; set; }

        // Configurações HTTP específicas para modelos que não suportam SNMP para determinados dados
        public Dictionary<string, HttpDataConfig> HttpDataConfigs { get; set; }

        public MonitoredPrinter()
        {
            // Defaults give empty, non-null maps, although JSON holding an explicit null can still
            // set them to null.
            OidOverrides = new Dictionary<string, string>();
            HttpDataConfigs = new Dictionary<string, HttpDataConfig>();
        }
    }
}
