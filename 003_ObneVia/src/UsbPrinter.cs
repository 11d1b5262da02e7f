using System;

namespace ObneVia
{
    /// <summary>
    /// Impressora USB cadastrada manualmente (nome, série e contador)
    /// </summary>
    public class UsbPrinter
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public long PageCount { get; set; }
        public DateTime LastReadDate { get; set; }
        public string Notes { get; set; }
    }
}
