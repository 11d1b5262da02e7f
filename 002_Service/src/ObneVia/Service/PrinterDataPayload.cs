using System;

namespace ObneVia.Service
{
    /// <summary>
    /// Dados de uma impressora enviados à API a cada ciclo. Os campos de leitura têm o mesmo nome das
    /// chaves de OID do modelo, pois o SnmpWorker os preenche por reflexão.
    /// </summary>
    public class PrinterDataPayload
    {
        public string IpAddress { get; set; }
        public string SenderIpAddress { get; set; }
        public string SenderMachineName { get; set; }
        public string ModelName { get; set; }
        public string Brand { get; set; }
        public string Modelo { get; set; } = "N/A";
        public string DetectedDeviceModel { get; set; }
        public DateTime ReadDate { get; set; }
        public bool IpWasChanged { get; set; }
        public string OriginalIpAddress { get; set; }
        public bool HasHttpValues { get; set; }

        // Campos principais
        public string NumeroSerie { get; set; }
        public string ContadorPaginasGeral { get; set; }
        public string ContadorPaginasPB { get; set; }
        public string ContadorPaginasColor { get; set; }
        public string ContadorImpressoesPB { get; set; }
        public string ContadorImpressoesColor { get; set; }
        public string ContadorCopiasPB { get; set; }
        public string ContadorCopiasColor { get; set; }

        // Campos A3
        public string ContadorA3Geral { get; set; }
        public string ContadorA3PB { get; set; }
        public string ContadorA3Color { get; set; }

        // Níveis de toner
        public string NivelTonerPB { get; set; }
        public string NivelTonerCyan { get; set; }
        public string NivelTonerMage { get; set; }
        public string NivelTonerYell { get; set; }

        // Campos de scan
        public string ScanTotal { get; set; }
        public string ScanPb { get; set; }
        public string ScanColor { get; set; }
        public string ScanVidro { get; set; }
        public string ScanADF { get; set; }

        // Campos custom
        public string custom1 { get; set; }
        public string custom2 { get; set; }
        public string custom3 { get; set; }
        public string custom4 { get; set; }
        public string custom5 { get; set; }
    }
}
