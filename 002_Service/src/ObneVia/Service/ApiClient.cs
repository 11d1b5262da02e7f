using ObneVia.Core;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ObneVia.Service
{
    /// <summary>
    /// Envia os dados coletados para a API da plataforma. Os envios devolvem true só com status de
    /// sucesso; qualquer falha (rede, timeout, status de erro) devolve false.
    /// </summary>
    public static class ApiClient
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public static Task<bool> SendData(PrinterDataPayload payload)
        {
            return PostJsonAsync(RegistryConfig.GetApiUrl(), payload);
        }

        public static Task<bool> SendPrintJobData(string url, PrintJobPayload payload)
        {
            return PostJsonAsync(url, payload);
        }

        private static async Task<bool> PostJsonAsync(string url, object payload)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Primeiro IPv4 de uma interface ativa que não seja loopback, ou "N/A".
        /// </summary>
        public static string GetLocalIpAddress()
        {
            try
            {
                var ip = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                return ip?.Address.ToString() ?? "N/A";
            }
            catch
            {
                return "N/A";
            }
        }
    }
}
