/*
 * Loads the printer model catalog once as JSON over HTTP and keeps it in a static list that both
 * getters share. Either getter triggers the load lazily. GetModelAsync then returns the first
 * model whose NomeModelo equals the given name, ignoring case, or null if none matches.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObneVia.Core
{
    public static class ModelManager
    {
        private static List<PrinterModel>? _models;
        private static readonly HttpClient httpClient;
        internal const string StaticJsonUrl = "https://models.example/modelos.json";

        static ModelManager()
        {
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public static async Task LoadModelsAsync(bool forceRefresh = false)
        {
            // Any non-null list counts as loaded, including the empty one left by a failed load,
            // so only forceRefresh fetches again.
            if (_models != null && !forceRefresh) return;

            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(RegistryConfig.GetModelsUrl());
                response.EnsureSuccessStatusCode();

                string jsonContent = await response.Content.ReadAsStringAsync();
                // A JSON body of null deserializes to null, which is replaced by an empty list.
                _models = JsonConvert.DeserializeObject<List<PrinterModel>>(jsonContent) ?? new List<PrinterModel>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro ao carregar ou processar os modelos do JSON: {ex.Message}");
                _models = new List<PrinterModel>();
            }
        }

        public static async Task<List<PrinterModel>> GetAllModelsAsync()
        {
            if (_models == null) await LoadModelsAsync();
            return _models ?? new List<PrinterModel>();
        }

        public static async Task<PrinterModel?> GetModelAsync(string modelName)
        {
            if (_models == null) await LoadModelsAsync();
            return _models?.FirstOrDefault(m => m.NomeModelo.Equals(modelName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
