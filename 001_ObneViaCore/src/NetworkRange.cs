using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneVia.Core
{
    /// <summary>
    /// Representa um range de endereços IP para escaneamento de rede
    /// </summary>
    public class NetworkRange
    {
        /// <summary>
        /// IP inicial do range (ex: 10.100.100.2)
        /// </summary>
        public string StartIP { get; set; }
        
        /// <summary>
        /// IP final do range (ex: 10.100.100.255)
        /// </summary>
        public string EndIP { get; set; }
        
        /// <summary>
        /// Descrição opcional do range (ex: "Departamento Vendas", "Laboratório 1")
        /// </summary>
        public string Description { get; set; }
        
        /// <summary>
        /// Indica se este range está ativo para descobrimento
        /// </summary>
        public bool Enabled { get; set; } = true;
        
        /// <summary>
        /// Data de criação do range
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Valida se o range é válido (IPs válidos e inicial <= final)
        /// </summary>
        public bool IsValid()
        {
            // A range is valid only when both ends parse as four octets from 0 to 255 and start <=
            // end.
            if (string.IsNullOrWhiteSpace(StartIP) || string.IsNullOrWhiteSpace(EndIP))
                return false;

            // Each octet is parsed on its own, so forms such as "010" or " 1" that int.TryParse
            // accepts are let through.
            if (!TryParseIP(StartIP, out int[] startParts) || 
                !TryParseIP(EndIP, out int[] endParts))
                return false;

            // Verifica se inicial <= final
            for (int i = 0; i < 4; i++)
            {
                // The comparison is lexicographic, octet by octet, from the most significant; the
                // first octet that differs decides.
                if (startParts[i] > endParts[i])
                    return false;
                if (startParts[i] < endParts[i])
                    break;
            }

            return true;
        }

        /// <summary>
        /// Obtém o número total de IPs neste range
        /// </summary>
        public long GetTotalIPs()
        {
            if (!TryParseIP(StartIP, out int[] start) || 
                !TryParseIP(EndIP, out int[] end))
                return 0;

            // The first octet is widened to long so that values of 128 and above do not overflow
            // int; the other shifts fit in int.
            long startValue = ((long)start[0] << 24) + (start[1] << 16) + (start[2] << 8) + start[3];
            long endValue = ((long)end[0] << 24) + (end[1] << 16) + (end[2] << 8) + end[3];

            return endValue - startValue + 1;
        }

        /// <summary>
        /// Gera todos os IPs dentro do range
        /// </summary>
        public IEnumerable<string> GenerateIPs()
        {
            if (!TryParseIP(StartIP, out int[] start) || 
                !TryParseIP(EndIP, out int[] end))
                yield break;

            // A reversed range produces nothing, because the loop condition is false from the
            // start.
            long startValue = ((long)start[0] << 24) + (start[1] << 16) + (start[2] << 8) + start[3];
            long endValue = ((long)end[0] << 24) + (end[1] << 16) + (end[2] << 8) + end[3];

            // Lazy enumeration that includes both ends; a /8-sized range yields over 16 million
            // strings.
            for (long ip = startValue; ip <= endValue; ip++)
            {
                int o1 = (int)((ip >> 24) & 0xFF);
                int o2 = (int)((ip >> 16) & 0xFF);
                int o3 = (int)((ip >> 8) & 0xFF);
                int o4 = (int)(ip & 0xFF);

                yield return $"{o1}.{o2}.{o3}.{o4}";
            }
        }

        /// <summary>
        /// On failure, parts still holds a four-element array that may be partly filled.
        /// </summary>
        private bool TryParseIP(string ip, out int[] parts)
        {
            parts = new int[4];
            
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            string[] ipParts = ip.Split('.');
            if (ipParts.Length != 4)
                return false;

            for (int i = 0; i < 4; i++)
            {
                if (!int.TryParse(ipParts[i], out parts[i]))
                    return false;
                if (parts[i] < 0 || parts[i] > 255)
                    return false;
            }

            return true;
        }

        public override string ToString()
        {
            return $"{StartIP} - {EndIP}";
        }
    }

    /// <summary>
    /// Configuração de ranges de rede para escaneamento
    /// </summary>
    public class NetworkScanConfig
    {
        /// <summary>
        /// Lista de ranges personalizados para escaneamento
        /// </summary>
        public List<NetworkRange> CustomRanges { get; set; } = new List<NetworkRange>();
        
        /// <summary>
        /// Se true, usa ranges personalizados. Se false, usa rede local detectada.
        /// </summary>
        public bool UseCustomRanges { get; set; } = false;
        
        /// <summary>
        /// Se true, descobre automaticamente novos dispositivos periodicamente
        /// </summary>
        public bool AutoScanEnabled { get; set; } = true;
        
        /// <summary>
        /// Intervalo em minutos entre escaneamentos automáticos (padrão: 60 minutos)
        /// </summary>
        public int AutoScanIntervalMinutes { get; set; } = 60;
        
        /// <summary>
        /// Última data/hora em que foi executado um escaneamento automático
        /// </summary>
        public DateTime? LastAutoScan { get; set; }

        /// <summary>
        /// Obtém todos os ranges ativos e válidos
        /// </summary>
        public IEnumerable<NetworkRange> GetEnabledRanges()
        {
            // Re-validates every range on each call, and the result is deferred, so it reflects
            // the current list when enumerated.
            return CustomRanges.Where(r => r.Enabled && r.IsValid());
        }

        /// <summary>
        /// Obtém o total de IPs que serão escaneados com base nos ranges configurados
        /// </summary>
        public long GetTotalIPsToScan()
        {
            // Sums across ranges without removing overlaps, so an IP in two ranges is counted
            // twice.
            return GetEnabledRanges().Sum(r => r.GetTotalIPs());
        }
    }
}
