using System.Collections.Generic;

namespace ObneVia.Core
{
    // Esta classe será usada pela deserialização do JSON.
    // As propriedades devem ter os mesmos nomes das chaves no JSON para o mapeamento automático.
    public class PrinterModel
    {
        /// <summary>
        /// Newtonsoft maps properties by name without regard to case, so the JSON keys must carry
        /// these names.
        /// </summary>
        public string NomeModelo { get; set; }
        public string Fonte { get; set; }
        /// <summary>
        /// Maps a field name such as "NumeroSerie" to an OID; it may be null when the JSON omits
        /// it.
        /// </summary>
        public Dictionary<string, string> Oids { get; set; }
    }
}
