using System;

namespace ObneVia.Core
{
    public class PrintJobPayload
    {
        // O ID único do trabalho de impressão no spooler do Windows
        public uint JobId { get; set; }

        // O usuário que enviou o trabalho. Útil para auditoria.
        public string UserName { get; set; }

        // A contagem final de páginas, geralmente é o dado mais importante para cobrança.
        public int PageCount { get; set; }

        // O nome do computador de origem da impressão.
        public string MachineName { get; set; }

        // O driver (modelo) da impressora que processou o trabalho.
        public string PrinterName { get; set; }

        // O nome do documento impresso.
        public string DocumentName { get; set; }

        // Data e hora do evento de conclusão.
        public DateTime SubmissionTime { get; set; }

        // Identificador único do cliente para faturamento
        public string ClientIdentifier { get; set; }

        /// <summary>
        /// O número de série físico da impressora que processou o trabalho.
        /// ESTE É O CAMPO MAIS IMPORTANTE PARA A CHAVE ESTRANGEIRA.
        /// </summary>
        public string SerialNumber { get; set; }
    }
}
