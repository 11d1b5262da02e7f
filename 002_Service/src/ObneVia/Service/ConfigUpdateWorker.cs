/*
 * A hosted background service that, after a short startup wait and then about once a minute, asks
 * a remote API whether this machine has a pending printer configuration change, applies it to the
 * persisted printer list, and announces it to other workers. ExecuteAsync drives the loop, and
 * CheckForConfigurationUpdates builds the request from the registry-held API URL and the machine
 * name, deserializes the reply and dispatches on its "tipo" to one of three handlers. Each handler
 * loads the full list through PersistenceManager, changes one printer and saves the whole list
 * back. A printer returned by a handler is then probed (ping, then an SNMP sysDescr query), and if
 * it has no serial number, a chain of HTTP and SNMP strategies looks for one and saves it. Only
 * after that probe is WorkerEvents.RaisePrinterConfigurationUpdated fired with the printer and the
 * kind of change. Errors are logged and absorbed at each level, so one failed poll only delays the
 * next one.
 */
using ObneVia.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObneVia.Service
{
    /// <summary>
    /// Polls the API for one configuration change per cycle and applies it; all printer state lives
    /// in PersistenceManager's stored list, not in this class.
    /// </summary>
    public class ConfigUpdateWorker : BackgroundService
    {
        private readonly ILogger<ConfigUpdateWorker> _logger;
        /// <summary>
        /// One HttpClient is created per worker and reused for every poll; when its 30-second
        /// timeout expires, the call ends in a TaskCanceledException that
        /// CheckForConfigurationUpdates reports as a timeout.
        /// </summary>
        private readonly HttpClient _httpClient;
        
        /// <summary>
        /// Shape of the API reply: NovasConfiguracoes must equal "sim" (any case) for anything to
        /// happen, Tipo picks the handler, and Dados carries the fields that handler reads.
        /// </summary>
        private class ConfigUpdateResponse
        {
            [JsonProperty("novas_configuracoes")]
            public string NovasConfiguracoes { get; set; }
            
            [JsonProperty("tipo")]
            public string Tipo { get; set; }
            
            /// <summary>
            /// May be absent from the JSON; each handler starts by returning null when Dados is
            /// null.
            /// </summary>
            [JsonProperty("dados")]
            public ConfigUpdateData Dados { get; set; }
        }
        
        /// <summary>
        /// Union of the fields of all update kinds: add_new reads IpPrinter and Modelname,
        /// change_ip reads SerialNumber and NewIP, change_model reads SerialNumber and NewModel;
        /// the remaining fields are ignored by each kind.
        /// </summary>
        private class ConfigUpdateData
        {
            [JsonProperty("ip_printer")]
            public string IpPrinter { get; set; }
            
            [JsonProperty("modelname")]
            public string Modelname { get; set; }
            
            [JsonProperty("serialNumber")]
            public string SerialNumber { get; set; }
            
            [JsonProperty("newIP")]
            public string NewIP { get; set; }
            
            [JsonProperty("newModel")]
            public string NewModel { get; set; }
        }
        
        /// <summary>
        /// Only the logger is injected; the HttpClient is built here and held for the worker's
        /// whole lifetime.
        /// </summary>
        public ConfigUpdateWorker(ILogger<ConfigUpdateWorker> logger)
        {
            _logger = logger;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        protected override async Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
        {
            _logger.LogInformation("Serviço de atualização de configurações iniciado às: {time}", DateTimeOffset.Now);
            
            // Aguarda 15s para dar tempo ao serviço principal inicializar
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            
            // Each cycle runs one check and then waits one minute, so the real period is one
            // minute plus however long the check took.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A shutdown during the HTTP call comes out of here as an
                    // OperationCanceledException, because CheckForConfigurationUpdates does not
                    // catch cancellations caused by stoppingToken.
                    await CheckForConfigurationUpdates(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Exceção esperada durante o desligamento do serviço
                    _logger.LogInformation("Verificação de atualizações cancelada.");
                    // Leaves the loop so the final "finalizado" log line still runs.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged; the loop continues and the next attempt
                    // comes after the one-minute delay.
                    _logger.LogError(ex, "Erro ao verificar atualizações de configuração");
                }
                
                _logger.LogInformation("Próxima verificação de configurações em 1 minuto");
                try 
                {
                    // Passing stoppingToken makes shutdown interrupt the wait at once instead of
                    // waiting out the full minute.
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Serviço de atualização de configuração interrompido durante o delay");
                    // Cancellation of the delay ends the loop the same way as a cancelled check.
                    break;
                }
            }
            
            // Reached after either break or when the while condition sees the cancellation.
            _logger.LogInformation("Serviço de atualização de configurações finalizado às: {time}", DateTimeOffset.Now);
        }

        /// <summary>
        /// Runs one poll: it validates configuration, performs the GET, interprets the reply and,
        /// when a handler returns a printer, probes it and raises the update event. Validation
        /// problems and non-success replies return quietly and are retried on the next cycle.
        /// </summary>
        private async Task CheckForConfigurationUpdates(System.Threading.CancellationToken stoppingToken)
        {
            _logger.LogInformation("Verificando atualizações de configuração às: {time}", DateTimeOffset.Now);
            
            // A null or empty URL means no API is configured, so this cycle is skipped without
            // raising an error.
            string apiUrl = RegistryConfig.GetApiUrl();
            if (string.IsNullOrEmpty(apiUrl))
            {
                _logger.LogWarning("URL da API não configurada. Pulando verificação de configurações.");
                return;
            }
            
            // Acts as a validity gate: if no slug can be derived from the URL, the poll is
            // skipped.
            string slug = RegistryConfig.ExtractSlugFromUrl(apiUrl);
            if (string.IsNullOrEmpty(slug))
            {
                _logger.LogWarning("Não foi possível extrair o slug da URL da API. Pulando verificação.");
                return;
            }
            
            // Formata e envia a requisição para verificar atualizações
            string machineName = Environment.MachineName;
            // The machine name identifies this PC to the API; for a machine named PC01 the text
            // "/verificar_pc?nome_pc=PC01" is appended to the base URL.
            string requestUrl = $"{apiUrl}/verificar_pc?nome_pc={machineName}";
            
            _logger.LogInformation("Consultando API para atualizações: {url}", requestUrl);
            
            // Catches transport errors and client timeouts; a TaskCanceledException caused by
            // stoppingToken is filtered out below and reaches ExecuteAsync, which stops the loop.
            try
            {
                using HttpResponseMessage response = await _httpClient.GetAsync(requestUrl, stoppingToken);
                
                // For a non-2xx status the body is never read, and the cycle ends with just a
                // warning.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("API retornou código de status: {status}", response.StatusCode);
                    return;
                }
                
                // The raw body is kept in a string so it can be included in both the debug log and
                // any deserialization error.
                string responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("Resposta da API: {content}", responseContent);
                
                try
                {
                    // Newtonsoft returns null rather than throwing for a body such as the literal
                    // null, which the next check handles; malformed JSON throws instead and is
                    // caught below.
                    ConfigUpdateResponse updateResponse = JsonConvert.DeserializeObject<ConfigUpdateResponse>(responseContent);
                    
                    if (updateResponse == null)
                    {
                        _logger.LogWarning("Não foi possível deserializar a resposta da API: {content}", responseContent);
                        return;
                    }
                    
                    // The null-conditional makes a missing field count as "no update"; "SIM" and
                    // "Sim" are accepted because of ToLower.
                    if (updateResponse.NovasConfiguracoes?.ToLower() != "sim")
                    {
                        _logger.LogInformation("Nenhuma atualização disponível");
                        return;
                    }
                    
                    _logger.LogInformation("Atualização detectada. Tipo: {tipo}", updateResponse.Tipo);
                    MonitoredPrinter updatedPrinter = null;
                    // This default only matters when no case assigns it, and in that case
                    // updatedPrinter stays null, so the value is never used.
                    PrinterUpdateType updateType = PrinterUpdateType.Added;
                    
                    // Processa cada tipo de atualização
                    switch (updateResponse.Tipo?.ToLower())
                    {
                        // Tipo is lowercased before matching, so "ADD_NEW" also matches; a null
                        // Tipo goes to the default branch.
                        case "add_new":
                            // Every handler returns null for invalid data, an unknown printer or
                            // an exception, and a null result skips the probe and the event.
                            updatedPrinter = await ProcessAddNewPrinter(updateResponse.Dados);
                            updateType = PrinterUpdateType.Added;
                            break;
                            
                        case "change_ip":
                            updatedPrinter = await ProcessChangeIP(updateResponse.Dados);
                            updateType = PrinterUpdateType.IpChanged;
                            break;
                            
                        case "change_model":
                            updatedPrinter = await ProcessChangeModel(updateResponse.Dados);
                            updateType = PrinterUpdateType.ModelChanged;
                            break;
                            
                        // An unrecognized type leaves updatedPrinter null, so nothing is probed or
                        // announced.
                        default:
                            _logger.LogWarning("Tipo de atualização desconhecido: {tipo}", updateResponse.Tipo);
                            break;
                    }
                    
                    // Se houve alteração em uma impressora, notifica os workers
                    if (updatedPrinter != null)
                    {
                        // Faz uma verificação SNMP imediata para confirmar alterações
                        await PerformSingleSnmpCheck(updatedPrinter);
                        
                        _logger.LogInformation("Notificando outros workers sobre a atualização da impressora: {ip}", updatedPrinter.IpAddress);
                        // Raised after the SNMP probe, so if a serial was found there, it is
                        // already set on updatedPrinter when subscribers receive it. Handlers also
                        // return the printer when nothing actually changed, so the event can fire
                        // for a no-op update.
                        WorkerEvents.RaisePrinterConfigurationUpdated(this, new PrinterUpdateEventArgs(updatedPrinter, updateType));
                    }
                }
                catch (JsonException jsonEx)
                {
                    // This is Newtonsoft's JsonException, the base of its reader and serialization
                    // errors, so a malformed body is logged with its content and the cycle ends.
                    _logger.LogError(jsonEx, "Erro ao deserializar resposta da API: {content}", responseContent);
                }
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "Erro ao consultar API para atualizações");
            }
            catch (TaskCanceledException tcEx) when (!stoppingToken.IsCancellationRequested)
            {
                // The filter limits this to the HttpClient's own 30-second timeout; a
                // shutdown-triggered cancellation skips this catch and propagates.
                _logger.LogWarning(tcEx, "Timeout ao consultar API para atualizações");
            }
        }
        
        /// <summary>
        /// Adds a printer, or updates it if one with the same IP already exists, keyed by exact
        /// string equality of IpAddress; it returns the affected printer, or null when the input is
        /// rejected or anything throws.
        /// </summary>
        private async Task<MonitoredPrinter> ProcessAddNewPrinter(ConfigUpdateData data)
        {
            if (data == null)
            {
                _logger.LogWarning("Dados de 'add_new' inválidos");
                return null;
            }
            
            // Both IP and model are required; whitespace-only values count as missing, and the
            // "null" substitutes only keep the log readable.
            if (string.IsNullOrWhiteSpace(data.IpPrinter) || string.IsNullOrWhiteSpace(data.Modelname))
            {
                _logger.LogWarning("Dados insuficientes para adicionar nova impressora. IP: {ip}, Modelo: {model}", 
                    data.IpPrinter ?? "null", data.Modelname ?? "null");
                return null;
            }
            
            _logger.LogInformation("Adicionando nova impressora - IP: {ip}, Modelo: {model}", 
                data.IpPrinter, data.Modelname);
            
            try
            {
                // Carrega lista atual de impressoras
                List<MonitoredPrinter> currentPrinters = PersistenceManager.LoadPrinters();
                
                // Verifica se já existe uma impressora com este IP
                var existingPrinter = currentPrinters.Find(p => p.IpAddress == data.IpPrinter);
                // With a duplicate IP, only the model and brand are overwritten; IpHistory and
                // SerialNumber stay as they were, and the event type is still Added.
                if (existingPrinter != null)
                {
                    _logger.LogInformation("Já existe uma impressora com o IP {ip}. Atualizando modelo para {model}", 
                        data.IpPrinter, data.Modelname);
                    
                    existingPrinter.ModelName = data.Modelname;
                    // Brand is always re-derived from the model name, so the two fields never
                    // disagree after an update.
                    existingPrinter.Brand = PrinterModelDetector.ExtractBrand(data.Modelname);
                    
                    // Salva a lista atualizada de impressoras
                    PersistenceManager.SavePrinters(currentPrinters);
                    _logger.LogInformation("Configuração de impressoras salva com sucesso após atualizar impressora existente");
                    return existingPrinter;
                }
                
                // Cria nova impressora
                var newPrinter = new MonitoredPrinter
                {
                    IpAddress = data.IpPrinter,
                    ModelName = data.Modelname,
                    Brand = PrinterModelDetector.ExtractBrand(data.Modelname),
                    IpHistory = new List<string> { data.IpPrinter },
                    SerialNumber = "N/A" // Será preenchido na próxima verificação SNMP
                };
                
                // Adiciona à lista
                currentPrinters.Add(newPrinter);
                // The new entry carries the placeholder serial "N/A" and a history holding only
                // its own IP.
                _logger.LogInformation("Nova impressora adicionada: {ip} - {model}", 
                    data.IpPrinter, data.Modelname);
                
                // Salva a lista atualizada
                PersistenceManager.SavePrinters(currentPrinters);
                _logger.LogInformation("Configuração de impressoras salva com sucesso após adicionar impressora");
                
                // Returning the new printer leads the caller into PerformSingleSnmpCheck, which
                // treats the "N/A" serial as missing and tries to read the real one.
                return newPrinter;
            }
            catch (Exception ex)
            {
                // A failure in load or save yields null, so the caller neither probes nor
                // announces the printer.
                _logger.LogError(ex, "Erro ao adicionar nova impressora");
                return null;
            }
        }
        
        /// <summary>
        /// Moves the printer identified by serial number to a new IP, keeping every address it has
        /// had in IpHistory, then saves the list and records the change. Find returns the first
        /// match, so with duplicate serials only the first printer is changed.
        /// </summary>
        private async Task<MonitoredPrinter> ProcessChangeIP(ConfigUpdateData data)
        {
            if (data == null)
            {
                _logger.LogWarning("Dados de 'change_ip' inválidos");
                return null;
            }
            
            // The serial number and the new IP are both required; whitespace-only values are
            // rejected.
            if (string.IsNullOrWhiteSpace(data.SerialNumber) || string.IsNullOrWhiteSpace(data.NewIP))
            {
                _logger.LogWarning("Dados insuficientes para mudar IP. Serial: {serial}, Novo IP: {ip}", 
                    data.SerialNumber ?? "null", data.NewIP ?? "null");
                return null;
            }
            
            _logger.LogInformation("Alterando IP da impressora com número de série {serial} para {ip}", 
                data.SerialNumber, data.NewIP);
            
            try
            {
                // Carrega lista atual de impressoras
                List<MonitoredPrinter> currentPrinters = PersistenceManager.LoadPrinters();
                
                // Busca a impressora pelo número de série
                var printer = currentPrinters.Find(p => p.SerialNumber == data.SerialNumber);
                
                // An unknown serial returns null, so nothing is saved and no event is raised.
                if (printer == null)
                {
                    _logger.LogWarning("Impressora com número de série {serial} não encontrada", data.SerialNumber);
                    return null;
                }
                
                // When the IP already matches, the method returns before saving or recording
                // anything, but the printer is still returned, so the caller probes it and raises
                // an IpChanged event.
                if (printer.IpAddress == data.NewIP)
                {
                    _logger.LogInformation("A impressora {serial} já está com o IP {ip}", 
                        data.SerialNumber, data.NewIP);
                    return printer;
                }
                
                // Adiciona o IP antigo ao histórico
                if (printer.IpHistory == null)
                {
                    // A record stored without a history gets an empty list here so the Contains
                    // and Add calls below can run.
                    printer.IpHistory = new List<string>();
                }
                
                // Addresses are added only if absent, so each appears once: history [A] moving
                // from A to B becomes [A, B], and a later move back to A leaves it [A, B].
                if (!printer.IpHistory.Contains(printer.IpAddress))
                {
                    printer.IpHistory.Add(printer.IpAddress);
                }
                
                _logger.LogInformation("Alterando IP da impressora {serial}: {oldIp} -> {newIp}", 
                    data.SerialNumber, printer.IpAddress, data.NewIP);
                
                // Atualiza o IP
                string oldIp = printer.IpAddress;
                // The old address was saved in oldIp first because this assignment overwrites the
                // only other copy.
                printer.IpAddress = data.NewIP;
                
                // Adiciona o novo IP ao histórico
                if (!printer.IpHistory.Contains(data.NewIP))
                {
                    printer.IpHistory.Add(data.NewIP);
                }
                
                // Salva a lista atualizada
                PersistenceManager.SavePrinters(currentPrinters);
                // Logged only after SavePrinters returns; if the save throws, the catch returns
                // null instead.
                _logger.LogInformation("IP da impressora {serial} atualizado com sucesso", data.SerialNumber);
                
                // Registra que o IP foi alterado
                await NotifyIpChange(data.SerialNumber, oldIp, data.NewIP, printer.ModelName);
                
                // The same in-memory instance that was just saved is returned, so the probe and
                // the event see the new IP.
                return printer;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the save, returns null and suppresses the
                // probe and the event.
                _logger.LogError(ex, "Erro ao atualizar IP da impressora");
                return null;
            }
        }
        
        /// <summary>
        /// Changes the model, and therefore the brand, of the printer found by serial number, then
        /// saves the list and records the change; it follows the same structure as ProcessChangeIP.
        /// </summary>
        private async Task<MonitoredPrinter> ProcessChangeModel(ConfigUpdateData data)
        {
            if (data == null)
            {
                _logger.LogWarning("Dados de 'change_model' inválidos");
                return null;
            }
            
            // The serial number and the new model are both required; whitespace-only values are
            // rejected.
            if (string.IsNullOrWhiteSpace(data.SerialNumber) || string.IsNullOrWhiteSpace(data.NewModel))
            {
                _logger.LogWarning("Dados insuficientes para mudar modelo. Serial: {serial}, Novo Modelo: {model}", 
                    data.SerialNumber ?? "null", data.NewModel ?? "null");
                return null;
            }
            
            _logger.LogInformation("Alterando modelo da impressora com número de série {serial} para {model}", 
                data.SerialNumber, data.NewModel);
            
            try
            {
                // Carrega lista atual de impressoras
                List<MonitoredPrinter> currentPrinters = PersistenceManager.LoadPrinters();
                
                // Busca a impressora pelo número de série
                var printer = currentPrinters.Find(p => p.SerialNumber == data.SerialNumber);
                
                if (printer == null)
                {
                    _logger.LogWarning("Impressora com número de série {serial} não encontrada", data.SerialNumber);
                    return null;
                }
                
                // The comparison is exact and case-sensitive, so "x100" versus "X100" counts as a
                // change; an identical model returns the printer without saving.
                if (printer.ModelName == data.NewModel)
                {
                    _logger.LogInformation("A impressora {serial} já está com o modelo {model}", 
                        data.SerialNumber, data.NewModel);
                    return printer;
                }
                
                _logger.LogInformation("Alterando modelo da impressora {serial}: {oldModel} -> {newModel}", 
                    data.SerialNumber, printer.ModelName, data.NewModel);
                
                // Atualiza o modelo
                string oldModel = printer.ModelName;
                printer.ModelName = data.NewModel;
                // The brand is recomputed from the new model name so it stays consistent with
                // ModelName.
                printer.Brand = PrinterModelDetector.ExtractBrand(data.NewModel);
                
                // Salva a lista atualizada
                PersistenceManager.SavePrinters(currentPrinters);
                _logger.LogInformation("Modelo da impressora {serial} atualizado com sucesso", data.SerialNumber);
                
                // Registra que o modelo foi alterado
                await NotifyModelChange(data.SerialNumber, oldModel, data.NewModel, printer.IpAddress);
                
                // The returned printer still has its old serial number, so the caller's probe
                // looks up a serial only if that value is empty or "N/A".
                return printer;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao atualizar modelo da impressora");
                return null;
            }
        }
        
        /// <summary>
        /// Executa uma única verificação SNMP para uma impressora específica
        /// </summary>
        private async Task PerformSingleSnmpCheck(MonitoredPrinter printer)
        {
            // The caller only passes non-null printers, and this guard returns early for any other
            // null input.
            if (printer == null)
            {
                return;
            }

            _logger.LogInformation("Executando verificação SNMP para a impressora atualizada: {ip} - {model}", 
                printer.IpAddress, printer.ModelName);
            
            try
            {
                // Verificar se a impressora está online
                bool online = await IsPrinterOnline(printer.IpAddress);
                
                // An offline printer skips the serial lookup; the caller still raises the update
                // event afterwards.
                if (!online)
                {
                    _logger.LogWarning("Impressora {ip} não está online após a atualização", printer.IpAddress);
                    return;
                }
                
                // Se a impressora tem SN "N/A" ou está vazio, tenta obtê-lo
                if (string.IsNullOrEmpty(printer.SerialNumber) || printer.SerialNumber == "N/A")
                {
                    // A lookup runs only when no real serial is known, so a printer with a valid
                    // serial is never queried again.
                    await TryGetPrinterSerialNumber(printer);
                }
                
                _logger.LogInformation("Verificação SNMP para impressora {ip} concluída", printer.IpAddress);
            }
            catch (Exception ex)
            {
                // Exceptions are absorbed here so a failed probe never stops the event that
                // follows in CheckForConfigurationUpdates.
                _logger.LogError(ex, "Erro ao executar verificação SNMP para impressora {ip}", printer.IpAddress);
            }
        }
        
        /// <summary>
        /// Tenta obter o número de série de uma impressora
        /// </summary>
        private async Task TryGetPrinterSerialNumber(MonitoredPrinter printer)
        {
            // Repeats the caller's condition, so the method returns at once for a printer that
            // already has a serial other than "N/A".
            if (printer == null || (!string.IsNullOrEmpty(printer.SerialNumber) && printer.SerialNumber != "N/A"))
            {
                return;
            }
            
            _logger.LogInformation("Tentando obter número de série para impressora {ip} - {model}", 
                printer.IpAddress, printer.ModelName);
            
            try
            {
                // Busca o modelo para obter o OID correto
                var models = await ModelManager.GetAllModelsAsync();
                // The model catalogue is matched on NomeModelo, ignoring case, and the first match
                // wins.
                var model = models.FirstOrDefault(m => m.NomeModelo.Equals(printer.ModelName, StringComparison.OrdinalIgnoreCase));
                
                // Without a matching catalogue entry the lookup ends here, before any of
                // GetSerialNumberAsync's strategies run.
                if (model == null)
                {
                    _logger.LogWarning("Modelo não encontrado para impressora {ip} - {model}", 
                        printer.IpAddress, printer.ModelName);
                    return;
                }
                
                // Verifica conectividade
                bool online = await IsPrinterOnline(printer.IpAddress);
                if (!online)
                {
                    _logger.LogWarning("Impressora {ip} não está online. Não é possível obter seu número de série.", printer.IpAddress);
                    return;
                }
                
                // Tenta obter número de série com várias estratégias
                string serialOid = null;
                // The catalogue's "NumeroSerie" entry supplies the model-level OID; if it is
                // absent, serialOid stays null and GetSerialNumberAsync checks model.Oids itself.
                if (model.Oids != null && model.Oids.TryGetValue("NumeroSerie", out string oidValue))
                {
                    serialOid = oidValue;
                }
                
                string serialNumber = await GetSerialNumberAsync(printer, serialOid, model);
                
                // Applies the same rejection rules as the SNMP steps in GetSerialNumberAsync,
                // which also rejects that method's final "N/A" result. A value such as "Timeout
                // (3000)" is rejected here.
                if (!string.IsNullOrEmpty(serialNumber) && serialNumber != "N/A" && 
                    !serialNumber.Contains("Erro") && 
                    !serialNumber.Contains("Timeout") &&
                    !serialNumber.Contains("NoSuchInstance") && 
                    !serialNumber.Contains("NoSuchObject"))
                {
                    _logger.LogInformation("Obtido número de série para {ip}: {serial}", 
                        printer.IpAddress, serialNumber);
                    
                    // Atualiza a impressora
                    printer.SerialNumber = serialNumber;
                    
                    // Salva a alteração no arquivo de configuração
                    var allPrinters = PersistenceManager.LoadPrinters();
                    // The stored record is found by IP, because its serial is the missing value;
                    // the in-memory printer was already updated above, so the event carries the
                    // serial even if no stored record matches.
                    var printerToUpdate = allPrinters.FirstOrDefault(p => p.IpAddress == printer.IpAddress);
                    
                    // When no stored printer has this IP, only the in-memory object holds the new
                    // serial.
                    if (printerToUpdate != null)
                    {
                        printerToUpdate.SerialNumber = serialNumber;
                        PersistenceManager.SavePrinters(allPrinters);
                    }
                }
                else
                {
                    // Rejected or missing values leave both the in-memory and the stored serial
                    // unchanged.
                    _logger.LogWarning("Não foi possível obter número de série para {ip}", printer.IpAddress);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao tentar obter número de série para {ip}", printer.IpAddress);
            }
        }
        
        /// <summary>
        /// Verifica se a impressora está online via ping seguido de consulta SNMP
        /// </summary>
        private async Task<bool> IsPrinterOnline(string ipAddress)
        {
            // Returns true when the printer answers the SNMP sysDescr query, i.e. when the result
            // is anything other than the exact string "Timeout".
            try
            {
                // Primeiro tenta ping
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    // The ping waits at most 1000 ms.
                    var reply = await ping.SendPingAsync(ipAddress, 1000);
                    // After a successful ping, the same sysDescr query decides the result, with a
                    // timeout argument of 3000.
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        string snmpResult = await SnmpHelper.GetAsync(ipAddress, "1.3.6.1.2.1.1.1.0", 3000);
                        return snmpResult != "Timeout";
                    }
                }
                
                // Consulta SNMP simples (sysDescr)
                string result = await SnmpHelper.GetAsync(ipAddress, "1.3.6.1.2.1.1.1.0", 3000);
                // Only the exact string "Timeout" means offline; any other returned text counts as
                // a reply.
                return result != "Timeout";
            }
            catch
            {
                // Any exception, such as one thrown by SendPingAsync for an unusable address, is
                // reported as offline.
                return false;
            }
        }
        
        /// <summary>
        /// Obtém o número de série de uma impressora
        /// </summary>
        private async Task<string> GetSerialNumberAsync(MonitoredPrinter printer, string modelSerialOid = null, 
            PrinterModel model = null)
        {
            // Returns "N/A" for a null printer, the same value used below when every strategy
            // fails.
            if (printer == null)
            {
                _logger.LogWarning("Objeto de impressora nulo ao tentar obter número de série");
                return "N/A";
            }
            
            // Tries up to five sources in order and returns the first accepted value: per-printer
            // HTTP config, otherwise model-wide HTTP, then a per-printer OID override, then the
            // model OID, then a fixed list of generic OIDs. Every failure or exception falls
            // through to the next step.
            _logger.LogDebug("Obtendo número de série para IP {ip}, marca {brand}, modelo {model}", 
                printer.IpAddress, printer.Brand ?? "desconhecida", printer.ModelName ?? "desconhecido");
            
            // 1. Verificar se há configuração de HTTP customizada para este OID
            if (printer.HttpDataConfigs != null && printer.HttpDataConfigs.TryGetValue("NumeroSerie", out var httpConfig))
            {
                _logger.LogInformation("Usando configuração HTTP customizada para obter número de série para {ip}", 
                    printer.IpAddress);
                    
                try
                {
                    // The per-printer HTTP settings are passed as the fourth argument, unlike the
                    // model-wide call below.
                    string result = await HttpPrinterHelper.GetValueViaHttpAsync(
                        printer.ModelName, 
                        printer.IpAddress, 
                        "NumeroSerie", 
                        httpConfig);
                        
                    // HTTP results are rejected by prefix: "Error: 404" or "N/A - sem dados" fail,
                    // while an empty result also fails.
                    if (!string.IsNullOrEmpty(result) && !result.StartsWith("N/A") && !result.StartsWith("Error"))
                    {
                        _logger.LogInformation("Número de série obtido via HTTP customizado: {serial}", result);
                        return result;
                    }
                    
                    _logger.LogWarning("Falha ao obter número de série via HTTP customizado: {result}", result);
                    // Se falhar, continua para próximos métodos
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao obter número de série via HTTP customizado");
                    // Se falhar com exceção, continua para próximos métodos
                }
            }
            
            // 2. Verificar se o modelo tem configuração HTTP predefinida para este OID
            else if (!string.IsNullOrEmpty(printer.ModelName) && 
                     HttpPrinterHelper.ShouldUseHttpForOid(printer.ModelName, "NumeroSerie"))
            {
                // Because this is an else-if, it runs only when the printer has no "NumeroSerie"
                // HTTP config; a failed per-printer HTTP attempt goes straight to the SNMP steps.
                _logger.LogInformation("Usando HTTP global para obter número de série para modelo {model}", 
                    printer.ModelName);
                    
                try
                {
                    // No config argument is passed here, unlike the per-printer HTTP call above.
                    string result = await HttpPrinterHelper.GetValueViaHttpAsync(
                        printer.ModelName, 
                        printer.IpAddress, 
                        "NumeroSerie");
                        
                    if (!string.IsNullOrEmpty(result) && !result.StartsWith("N/A") && !result.StartsWith("Error"))
                    {
                        _logger.LogInformation("Número de série obtido via HTTP global: {serial}", result);
                        return result;
                    }
                    
                    _logger.LogWarning("Falha ao obter número de série via HTTP global: {result}", result);
                    // Se falhar, continua para próximos métodos
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao obter número de série via HTTP global");
                    // Se falhar com exceção, continua para próximos métodos
                }
            }
            
            // 3. Verificar se há um OID customizado para esta impressora
            if (printer.OidOverrides != null && printer.OidOverrides.TryGetValue("NumeroSerie", out string customOid))
            {
                // Printer-specific OID overrides take priority over the catalogue OID tried in
                // step 4.
                _logger.LogInformation("Usando OID customizado para número de série: {oid}", customOid);
                try
                {
                    string result = await SnmpHelper.GetAsync(printer.IpAddress, customOid, 3000);
                    // SNMP results are rejected if empty, exactly "N/A", or containing "Erro",
                    // "Timeout", "NoSuchInstance" or "NoSuchObject". Because the check uses
                    // Contains, "Error" is caught by "Erro", and so would be a genuine serial
                    // containing that text.
                    if (!string.IsNullOrEmpty(result) && result != "N/A" && 
                        !result.Contains("Erro") && !result.Contains("Timeout") && 
                        !result.Contains("NoSuchInstance") && !result.Contains("NoSuchObject"))
                    {
                        _logger.LogInformation("Número de série obtido com OID customizado: {serial}", result);
                        return result;
                    }
                    _logger.LogWarning("Falha ao obter número de série com OID customizado: {result}", result);
                    // Se falhar, continua para próximos métodos
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao obter número de série com OID customizado");
                    // Se falhar, continua para próximos métodos
                }
            }
            
            // 4. Tentar com o OID do modelo
            string serialNumberOid = modelSerialOid;
            
            // Se não foi passado OID, tenta encontrar no modelo
            if (string.IsNullOrEmpty(serialNumberOid))
            {
                // If the caller passed no OID, the model's own "NumeroSerie" entry is used, when
                // both the model and its OID map exist.
                if (model?.Oids != null && model.Oids.TryGetValue("NumeroSerie", out string oidValue))
                {
                    serialNumberOid = oidValue;
                }
            }

            // Se conseguiu determinar algum OID, tenta obter o número de série
            if (!string.IsNullOrEmpty(serialNumberOid))
            {
                // Skipped entirely when no OID could be determined from either the argument or the
                // model.
                _logger.LogInformation("Usando OID do modelo para número de série: {oid}", serialNumberOid);
                try
                {
                    string result = await SnmpHelper.GetAsync(printer.IpAddress, serialNumberOid, 3000);
                    if (!string.IsNullOrEmpty(result) && result != "N/A" && 
                        !result.Contains("Erro") && !result.Contains("Timeout") && 
                        !result.Contains("NoSuchInstance") && !result.Contains("NoSuchObject"))
                    {
                        _logger.LogInformation("Número de série obtido com OID do modelo: {serial}", result);
                        return result;
                    }
                    _logger.LogWarning("Falha ao obter número de série com OID do modelo: {result}", result);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao obter número de série com OID do modelo");
                }
            }

            // 5. Tentar com OIDs genéricos como última opção
            string[] commonSerialOIDs = {
                "1.3.6.1.2.1.43.5.1.1.17.1",  // Número de série padrão (RFC)
                "1.3.6.1.4.1.367.3.2.1.2.1.4.0", // Ricoh
                "1.3.6.1.4.1.641.6.3.1.1.7.1.1", // Lexmark
                "1.3.6.1.4.1.2435.2.4.3.2.1.5.0", // Brother
                "1.3.6.1.4.1.1248.1.2.2.1.1.1.5.1", // Epson
                "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0", // HP
                "1.3.6.1.4.1.40093.1.1.1.5"
            };
            
            // The generic OIDs are queried one after another in array order, and the first
            // accepted answer wins. In the worst case that means seven queries, each given the
            // 3000 timeout argument, after the earlier steps.
            foreach (string oid in commonSerialOIDs)
            {
                try
                {
                    _logger.LogDebug("Tentando OID genérico para número de série: {oid}", oid);
                    // Uses the same 3000 timeout argument as the other SNMP steps.
                    string result = await SnmpHelper.GetAsync(printer.IpAddress, oid, 3000);
                    if (!string.IsNullOrEmpty(result) && result != "N/A" && 
                        !result.Contains("Erro") && !result.Contains("Timeout") && 
                        !result.Contains("NoSuchInstance") && !result.Contains("NoSuchObject"))
                    {
                        _logger.LogInformation("Número de série obtido com OID genérico: {serial}", result);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Failures of individual generic OIDs are logged only at Debug level, and the
                    // loop moves on to the next OID.
                    _logger.LogDebug(ex, "Erro ao tentar OID genérico {oid}", oid);
                    // Continua tentando outros OIDs
                }
            }
            
            _logger.LogWarning("Não foi possível obter o número de série para {ip} usando nenhum método", printer.IpAddress);
            // Returns the sentinel "N/A", which TryGetPrinterSerialNumber treats as "not found".
            return "N/A";
        }
        
        /// <summary>
        /// Records an IP change by serializing the serial number, old and new IP, model and local
        /// timestamp to JSON and writing it to the log at Information level.
        /// </summary>
        private async Task NotifyIpChange(string serialNumber, string oldIp, string newIp, string modelName)
        {
            try
            {
                // Newtonsoft keeps the declared property names and order, giving
                // {"Action":"IpChanged","SerialNumber":"X1","OldIp":...,"Timestamp":...}.
                var data = new
                {
                    Action = "IpChanged",
                    SerialNumber = serialNumber,
                    OldIp = oldIp,
                    NewIp = newIp,
                    ModelName = modelName,
                    Timestamp = DateTime.Now
                };
                
                string json = JsonConvert.SerializeObject(data);
                _logger.LogInformation("Alteração de IP detectada via API: {json}", json);
                
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Runs after SavePrinters has succeeded, so a failure here is only logged and
                // never undoes the saved change.
                _logger.LogError(ex, "Erro ao enviar notificação de alteração de IP");
            }
        }
        
        /// <summary>
        /// Same pattern as NotifyIpChange, recording the old and new model together with the
        /// printer's current IP.
        /// </summary>
        private async Task NotifyModelChange(string serialNumber, string oldModel, string newModel, string ipAddress)
        {
            try
            {
                // Timestamp comes from DateTime.Now, so it is local time without an offset.
                var data = new
                {
                    Action = "ModelChanged",
                    SerialNumber = serialNumber,
                    OldModel = oldModel,
                    NewModel = newModel,
                    IpAddress = ipAddress,
                    Timestamp = DateTime.Now
                };
                
                string json = JsonConvert.SerializeObject(data);
                _logger.LogInformation("Alteração de modelo detectada via API: {json}", json);
                
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // As with the IP notice, an error here leaves the saved model change in place.
                _logger.LogError(ex, "Erro ao enviar notificação de alteração de modelo");
            }
        }
    }
}
