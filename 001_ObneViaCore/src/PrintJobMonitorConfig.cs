/*
 * Settings for print job monitoring: enable flag, API URL, client identifier, and printers to
 * bill.
 */
using System.Collections.Generic;

namespace ObneVia.Core
{
    public class PrintJobMonitorConfig
    {
        public bool IsEnabled { get; set; }
        public string ApiUrl { get; set; }
        public string ClientIdentifier { get; set; }
        public List<BilledPrinter> PrintersToBill { get; set; } = new List<BilledPrinter>();
    }
}
