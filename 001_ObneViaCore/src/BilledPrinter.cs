namespace ObneVia.Core
{
    /// <summary>
    /// Impressora cuja fila de impressão é monitorada para tarifação de jobs.
    /// </summary>
    public class BilledPrinter
    {
        // Nome da fila no spooler do Windows
        public string QueueName { get; set; }
        // IP usado para ler o contador de páginas via SNMP
        public string IpAddress { get; set; }
        public string SerialNumber { get; set; }
    }
}
