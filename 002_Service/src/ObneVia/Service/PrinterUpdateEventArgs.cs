/*
 * Carries the monitored printer and the kind of update, both fixed at construction, for
 * WorkerEvents.PrinterConfigurationUpdated.
 */
using ObneVia.Core;
using System;

namespace ObneVia.Service
{
    public class PrinterUpdateEventArgs : EventArgs
    {
        public MonitoredPrinter Printer { get; }
        public PrinterUpdateType UpdateType { get; }

        public PrinterUpdateEventArgs(MonitoredPrinter printer, PrinterUpdateType updateType)
        {
            Printer = printer;
            UpdateType = updateType;
        }
    }
}
