using ObneVia.Core;
using System;

namespace ObneVia.Service
{
    /// <summary>
    /// Avisos entre os workers do serviço: o ConfigUpdateWorker informa o SnmpWorker de uma
    /// impressora alterada pela API.
    /// </summary>
    public static class WorkerEvents
    {
        public static event EventHandler<PrinterUpdateEventArgs> PrinterConfigurationUpdated;

        public static void RaisePrinterConfigurationUpdated(object sender, PrinterUpdateEventArgs args)
        {
            PrinterConfigurationUpdated?.Invoke(sender, args);
        }
    }
}
