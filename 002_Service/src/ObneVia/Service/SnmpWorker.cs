/*
 * Runs a hosted background loop that, each cycle, refreshes printer models, reads the stored list
 * of monitored printers, queries each printer over SNMP or HTTP, and sends one PrinterDataPayload
 * per printer through ApiClient. Before polling, InitializeSerialNumberMapping rebuilds an
 * in-memory map from serial number to IP address. An optional auto-scan pings the local
 * three-octet network or configured ranges and adds devices that answer the model query.
 * ProcessPrinter is the per-printer path: when a printer does not answer,
 * FindPrinterBySerialNumber looks for the same serial at past addresses, at the cached address and
 * finally across the subnet, and the stored record is moved to the new IP. Shared state is the
 * concurrent serial map and two semaphores, one limiting probe tasks to 20 and one serialising
 * ProcessPrinter's load-change-save of the printer list.
 */
using ObneVia.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using System;
using System.Linq;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace ObneVia.Service
{
    /// <summary>
    /// Runs as a hosted service: the host calls ExecuteAsync once and StopAsync on shutdown. Within
    /// a cycle, printers are handled on parallel thread-pool tasks. The configuration event handler
    /// runs independently of the cycle and can fire at any time. Each call builds its own payload
    /// and locals, so only the fields below are shared between those paths.
    /// </summary>
    public class SnmpWorker : BackgroundService
    {
        private readonly ILogger<SnmpWorker> _logger;
        /// <summary>
        /// SNMP OID whose string reply serves two purposes. IsPrinterOnline treats any reply other
        /// than the exact text "Timeout" as proof that the device is up. ProcessPrinter reads it as
        /// a second source for the model text.
        /// </summary>
        private const string UniversalModelOid = "1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// First OID queried for the model text, in both ProcessPrinter and
        /// CheckIfPrinterAndCreate. During auto-scan, an address counts as a printer only when the
        /// reply to this OID is non-empty, is not "N/A", and contains neither "Erro" nor "Timeout".
        /// </summary>
        private const string DeviceModelOid = "1.3.6.1.2.1.25.3.2.1.3.1";
        /// <summary>
        /// Generic serial OID. It is also placed first in _serialNumberOids, so it is the first
        /// fallback tried in GetSerialNumberForNewPrinter and GetSerialNumberAsync.
        /// </summary>
        private const string SerialNumberOid = "1.3.6.1.2.1.43.5.1.1.17.1";
        
        // OIDs comuns para número de série adicionais
        private readonly string[] _serialNumberOids = new string[] {
            SerialNumberOid,  // OID padrão da maioria das impressoras
            "1.3.6.1.4.1.367.3.2.1.2.1.4.0", // Ricoh
            "1.3.6.1.4.1.641.6.3.1.1.7.1.1", // Lexmark
            "1.3.6.1.4.1.2435.2.4.3.2.1.5.0", // Brother
            "1.3.6.1.4.1.1248.1.2.2.1.1.1.5.1", // Epson
            "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0", // HP
            "1.3.6.1.4.1.40093.1.1.1.5"
        };
        
        /// <summary>
        /// Limits probe work to 20 slots, shared by two users: CheckIfPrinterAndCreate during
        /// auto-scan and the serial-check tasks in FindPrinterBySerialNumber. Both count against
        /// the same 20 slots. Each holder releases its slot in a finally block, so an exception
        /// while probing still frees the slot.
        /// </summary>
        private readonly SemaphoreSlim _ipScanSemaphore = new SemaphoreSlim(20); // Limitar a 20 tarefas concorrentes
        // Uma tarefa por vez carrega, altera e salva a lista de impressoras
        private readonly SemaphoreSlim _printersSaveSemaphore = new SemaphoreSlim(1, 1);
        
        /// <summary>
        /// Outer wait placed around SNMP calls that are themselves given 4000 ms. Whichever
        /// finishes first decides the outcome. A call that loses the race is not cancelled and
        /// keeps running in the background.
        /// </summary>
        private static readonly TimeSpan SnmpTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Per-attempt limit for each HTTP field read in ProcessPrinter. When it expires, the retry
        /// loop stops at once instead of making a second attempt.
        /// </summary>
        private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan IpScanTimeout = TimeSpan.FromSeconds(2);

        // Mapeamento de números de série para OIDs específicos
        private Dictionary<string, (string serialOid, HttpDataConfig httpConfig)> _printerSerialConfigs 
            = new Dictionary<string, (string, HttpDataConfig)>();
            
        // Cache de mapeamento para número de série -> IP (para uso rápido); concorrente porque as
        // impressoras são processadas em tarefas paralelas
        private ConcurrentDictionary<string, string> _sessionSerialNumberToIpMap = new ConcurrentDictionary<string, string>();

        public SnmpWorker(ILogger<SnmpWorker> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Drives the monitoring cycle until the host cancels stoppingToken. Each cycle runs in
        /// this order: force-reload models, load printers, fetch all models, rebuild the serial
        /// map, optionally auto-scan, start one task per printer and wait for them or for 15
        /// minutes, then pause 5 minutes. The serial map must be rebuilt before printers are
        /// processed, because the offline path in ProcessPrinter looks up serials and cached
        /// addresses in it.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Serviço de Monitoramento de Impressoras iniciado e pronto às: {time}", DateTimeOffset.Now);
            
            // Registrar para receber atualizações em tempo real de configuração
            WorkerEvents.PrinterConfigurationUpdated += WorkerEvents_PrinterConfigurationUpdated;

            // Cancellation is checked here. It also surfaces as OperationCanceledException from
            // the delays, and those exceptions end the loop through the catch blocks below.
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("Iniciando ciclo de verificação às: {time}", DateTimeOffset.Now);

                // Any failure in a cycle other than shutdown cancellation is logged by the general
                // catch. The loop still goes on to the 5-minute pause, so one failed cycle does
                // not stop the service.
                try
                {
                    // Forçar a atualização cega dos modelos de impressora ao iniciar o ciclo
                    await ModelManager.LoadModelsAsync(true);
                    _logger.LogInformation("Modelos de impressora atualizados.");
                    
                    // This list is what the parallel pass below polls in this cycle. Printers that
                    // PerformAutoScan discovers are saved and processed inside PerformAutoScan
                    // right away.
                    var printersToMonitor = PersistenceManager.LoadPrinters();
                    _logger.LogInformation("Encontradas {count} impressoras para monitorar.", printersToMonitor.Count);

                    // allModels is fetched once per cycle and passed down to every helper, so all
                    // printers in the cycle are matched against the same model list.
                    var allModels = await ModelManager.GetAllModelsAsync();
                    
                    // Fase de pré-processamento - Mapear números de série para IPs
                    await InitializeSerialNumberMapping(printersToMonitor, allModels, stoppingToken);

                    // Varredura automática para encontrar novas impressoras
                    if (RegistryConfig.IsAutoScanEnabled())
                    {
                        _logger.LogInformation("Varredura automática está habilitada. Executando busca por novas impressoras...");
                        await PerformAutoScan(printersToMonitor, allModels, stoppingToken);
                    }
                    else
                    {
                        _logger.LogDebug("Varredura automática está desabilitada.");
                    }

                    // Processa todas as impressoras em paralelo
                    var printerTasks = new List<Task<bool>>();
                    
                    // Tasks are started one at a time with a 500 ms gap. With 10 printers, the
                    // last task starts about 4.5 s after the first, and the loop spends about 5 s
                    // before the wait below begins. Cancellation during a gap throws out of the
                    // delay and ends the cycle.
                    foreach (var printer in printersToMonitor)
                    {
                        if (stoppingToken.IsCancellationRequested)
                            break;
                        
                        // Inicia uma tarefa para cada impressora
                        printerTasks.Add(Task.Run(async () => {
                            // Each task catches its own exceptions and returns true or false. A
                            // failure in one printer therefore ends as a result value, not as an
                            // exception rethrown through Task.WhenAll.
                            try
                            {
                                await ProcessPrinter(printer, allModels, stoppingToken);
                                return true;
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Erro ao processar a impressora {ip} - {model}. Continuando com as demais impressoras.", printer.IpAddress, printer.ModelName);
                                
                                try
                                {
                                    // Even on failure, a minimal payload is sent so the receiver
                                    // still records the attempt. Modelo is marked as an error and
                                    // the exception message is carried in DetectedDeviceModel. A
                                    // failure while sending it is caught and logged on its own.
                                    var errorPayload = new PrinterDataPayload { 
                                        IpAddress = printer.IpAddress, 
                                        SenderIpAddress = ApiClient.GetLocalIpAddress(), 
                                        SenderMachineName = Environment.MachineName, 
                                        ModelName = printer.ModelName, 
                                        Brand = printer.Brand ?? "N/A", 
                                        Modelo = "N/A - Erro", 
                                        DetectedDeviceModel = $"Erro: {ex.Message}",
                                        ReadDate = DateTime.Now
                                    };
                                    var success = await ApiClient.SendData(errorPayload);
                                    if (success)
                                        _logger.LogInformation("Dados da impressora {ip} enviados com erro.", printer.IpAddress);
                                    else
                                        _logger.LogWarning("Falha ao enviar dados da impressora {ip} após erro.", printer.IpAddress);
                                }
                                catch (Exception sendEx)
                                {
                                    _logger.LogError(sendEx, "Erro ao enviar payload de falha da impressora {ip}.", printer.IpAddress);
                                }
                                return false;
                            }
                        }, stoppingToken));
                        
                        // Pequena pausa entre o início de cada impressora para evitar picos de rede
                        await Task.Delay(TimeSpan.FromMilliseconds(500), stoppingToken);
                    }
                    
                    // Aguarda o término de todas as impressoras ou timeout
                    var allPrintersTask = Task.WhenAll(printerTasks);
                    // Caps how long the cycle waits for its printer tasks. WhenAny does not cancel
                    // anything, so tasks still running after 15 minutes continue in the background
                    // while the cycle moves on to its pause.
                    var delayTask = Task.Delay(TimeSpan.FromMinutes(15), stoppingToken); // Tempo máximo para checar todas
                    var completedTask = await Task.WhenAny(allPrintersTask, delayTask);
                    
                    if (completedTask != allPrintersTask)
                    {
                        _logger.LogWarning("Timeout global atingido ao processar todas as impressoras.");
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // The filter means only cancellation caused by service shutdown ends the loop.
                    // An OperationCanceledException from any other source falls to the general
                    // catch, and the loop continues.
                    _logger.LogInformation("Operação cancelada durante o ciclo de verificação.");
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ocorreu um erro inesperado durante o ciclo de verificação.");
                }

                _logger.LogInformation("Ciclo de verificação concluído. Próxima verificação em 5 minutos.");
                
                // A cancelled delay throws OperationCanceledException. That is how the loop exits
                // while it is idle between cycles.
                try {
                    await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                }
                catch (OperationCanceledException) {
                    _logger.LogInformation("Serviço de monitoramento interrompido durante o delay.");
                    break;
                }
            }
            
            // Desregistrar do evento quando encerrar
            WorkerEvents.PrinterConfigurationUpdated -= WorkerEvents_PrinterConfigurationUpdated;
            
            _logger.LogInformation("Serviço de Monitoramento de Impressoras finalizado às: {time}", DateTimeOffset.Now);
        }
        
        /// <summary>
        /// Executa varredura automática na rede para encontrar novas impressoras
        /// </summary>
        private async Task PerformAutoScan(List<MonitoredPrinter> existingPrinters, List<PrinterModel> allModels, CancellationToken cancellationToken)
        {
            // The whole scan sits inside one try, so a failure during discovery is logged and the
            // cycle continues with the printers it already has.
            try
            {
                _logger.LogInformation("Iniciando varredura automática de novas impressoras na rede");

                // Verificar se há configurações de varredura específicas
                var scanConfig = PersistenceManager.LoadNetworkScanConfig();
                // Addresses already monitored are collected here and excluded from pinging, so
                // only unmonitored addresses are probed. The set compares case-insensitively.
                var existingIPs = new HashSet<string>(existingPrinters.Select(p => p.IpAddress), StringComparer.OrdinalIgnoreCase);
                var allActiveIPs = new List<string>();

                // Custom ranges are used only when UseCustomRanges is set and at least one range
                // is both enabled and valid. Otherwise the scan covers .1 to .254 under the prefix
                // from GetLocalIpPrefix.
                if (scanConfig.UseCustomRanges && scanConfig.CustomRanges.Any(r => r.Enabled && r.IsValid()))
                {
                    _logger.LogInformation("Usando configuração de redes customizadas para varredura automática");
                    
                    // Ranges are scanned one after another, and each may wait up to 60 s for its
                    // pings. Total scan time therefore grows with the number of enabled ranges.
                    var rangesEnabled = scanConfig.GetEnabledRanges().ToList();
                    _logger.LogInformation("Encontrados {count} ranges de rede configurados", rangesEnabled.Count);
                    
                    foreach (var range in rangesEnabled)
                    {
                        if (cancellationToken.IsCancellationRequested) break;
                        
                        _logger.LogInformation("Escaneando range {start} até {end}", range.StartIP, range.EndIP);
                        
                        // Gerar lista de IPs no range (excluindo os já existentes)
                        var rangeIPs = range.GenerateIPs().Where(ip => !existingIPs.Contains(ip)).ToList();
                        var activeIPsInRange = await FindActiveDevicesInRange(rangeIPs, cancellationToken);
                        
                        allActiveIPs.AddRange(activeIPsInRange);
                        _logger.LogInformation("Range {start}-{end}: {active} dispositivos ativos de {total} IPs", 
                            range.StartIP, range.EndIP, activeIPsInRange.Count, rangeIPs.Count);
                    }
                }
                else
                {
                    // Varredura da rede local
                    string localIpPrefix = GetLocalIpPrefix();
                    if (string.IsNullOrEmpty(localIpPrefix))
                    {
                        _logger.LogWarning("Não foi possível determinar o prefixo de IP local para varredura");
                        return;
                    }

                    _logger.LogInformation("Escaneando rede {prefix}.1 até {prefix}.254 em busca de novas impressoras", localIpPrefix, localIpPrefix);
                    // The already-monitored addresses are passed as the exclusion set, so the
                    // sweep pings only addresses that are not yet in the list.
                    allActiveIPs = await FindActiveDevices(localIpPrefix, existingIPs, cancellationToken);
                }
                
                if (allActiveIPs.Count == 0)
                {
                    _logger.LogInformation("Nenhum dispositivo ativo novo encontrado na rede");
                    return;
                }

                _logger.LogInformation("Encontrados {count} dispositivos ativos novos. Verificando se são impressoras...", allActiveIPs.Count);
                var newPrinters = new List<MonitoredPrinter>();

                // Para cada dispositivo ativo, verifica se é uma impressora
                var checkTasks = allActiveIPs.Select(ip => CheckIfPrinterAndCreate(ip, allModels, cancellationToken)).ToList();
                // All checks start together, but the semaphore inside CheckIfPrinterAndCreate lets
                // only 20 probe at a time. Task.WhenAll returns results in the same order as
                // allActiveIPs. A null entry means that address was not taken to be a printer.
                var printerResults = await Task.WhenAll(checkTasks);

                // A serial of "N/A" is never stored as a key in the session map. A newly found
                // printer whose serial could not be read is therefore always treated as new here.
                foreach (var newPrinter in printerResults.Where(p => p != null))
                {
                    // Uma impressora já monitorada que mudou de endereço (mesmo número de série) não é
                    // nova: o mapeamento guarda o endereço novo e o ciclo a realoca pelo número de série.
                    if (_sessionSerialNumberToIpMap.ContainsKey(newPrinter!.SerialNumber))
                    {
                        // Only the session map changes; the stored printer list is not written for
                        // such a device in this method.
                        _sessionSerialNumberToIpMap[newPrinter.SerialNumber] = newPrinter.IpAddress;
                        continue;
                    }
                    newPrinters.Add(newPrinter!);
                }

                // Se encontrou novas impressoras, adiciona à lista de monitoramento
                if (newPrinters.Count > 0)
                {
                    _logger.LogInformation("Encontradas {count} novas impressoras. Adicionando à lista de monitoramento...", newPrinters.Count);
                    
                    // The list is reloaded from storage just before appending, so the save writes
                    // the latest stored entries plus the new ones.
                    var currentPrinters = PersistenceManager.LoadPrinters();
                    // Printers whose serial number is already monitored were left out above.
                    currentPrinters.AddRange(newPrinters);
                    PersistenceManager.SavePrinters(currentPrinters);

                    // Processa as novas impressoras imediatamente
                    foreach (var printer in newPrinters)
                    {
                        _logger.LogInformation("Nova impressora adicionada automaticamente: IP {ip}, Modelo {model}, Marca {brand}, Série {serial}", 
                            printer.IpAddress, printer.ModelName, printer.Brand, printer.SerialNumber ?? "N/A");
                        
                        try
                        {
                            // New printers are processed one at a time, before the cycle's
                            // parallel pass starts. An exception for one is logged and the next
                            // one is still tried.
                            await ProcessPrinter(printer, allModels, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Erro ao processar nova impressora {ip} encontrada na varredura automática", printer.IpAddress);
                        }
                    }
                }
                else
                {
                    _logger.LogInformation("Nenhuma nova impressora encontrada na varredura automática");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro durante a varredura automática de impressoras");
            }
        }

        /// <summary>
        /// Encontra dispositivos ativos em uma lista específica de IPs (para ranges customizados)
        /// </summary>
        private async Task<List<string>> FindActiveDevicesInRange(List<string> ipAddresses, CancellationToken cancellationToken)
        {
            // Pings every address in the list in parallel, using a 1 s ping timeout, and returns
            // those that replied, in list order. The whole sweep waits at most 60 s. An empty list
            // returns an empty result at once.
            var activeIPs = new List<string>();
            var pingTasks = new List<Task<(string ip, bool isActive)>>();

            foreach (var ip in ipAddresses)
            {
                if (cancellationToken.IsCancellationRequested) break;

                // All pings start at once with no concurrency limit. Each task turns a ping
                // exception into (ip, false), so an unreachable or malformed address yields an
                // inactive entry instead of a faulted task.
                pingTasks.Add(Task.Run(async () => {
                    try
                    {
                        using var ping = new Ping();
                        var reply = await ping.SendPingAsync(ip, 1000); // 1 segundo
                        return (ip, reply.Status == IPStatus.Success);
                    }
                    catch
                    {
                        return (ip, false);
                    }
                }, cancellationToken));
            }

            // If the token is cancelled, this delay completes as cancelled and WhenAny returns it.
            // Cancellation is then logged as a timeout, and whatever results have arrived are
            // still returned.
            var pingTimeout = Task.Delay(TimeSpan.FromSeconds(60), cancellationToken);
            var completed = await Task.WhenAny(Task.WhenAll(pingTasks), pingTimeout);

            if (completed == pingTimeout)
            {
                _logger.LogWarning("Timeout atingido durante varredura de ping do range");
            }

            // Coleta resultados
            foreach (var task in pingTasks.Where(t => t.IsCompleted && !t.IsFaulted))
            {
                // A task cancelled before it started counts as completed and not faulted, so
                // awaiting it throws. The empty catch absorbs that, and such an address is simply
                // left out.
                try
                {
                    var (ip, isActive) = await task;
                    if (isActive)
                    {
                        activeIPs.Add(ip);
                    }
                }
                catch { /* Ignora erros */ }
            }

            return activeIPs;
        }

        /// <summary>
        /// Encontra todos os dispositivos ativos na rede local usando ping
        /// </summary>
        private async Task<List<string>> FindActiveDevices(string ipPrefix, HashSet<string> excludeIPs, CancellationToken cancellationToken)
        {
            // Same sweep as FindActiveDevicesInRange, but over prefix.1 to prefix.254 with a 30 s
            // overall limit. For prefix "10.0.5" with one excluded address, 253 pings are started.
            var activeIPs = new List<string>();
            var pingTasks = new List<Task<(string ip, bool isActive)>>();

            for (int i = 1; i <= 254; i++)
            {
                // currentIP is declared inside the loop body, so each lambda captures its own
                // address rather than the loop's final value.
                string currentIP = $"{ipPrefix}.{i}";
                
                if (excludeIPs.Contains(currentIP))
                    continue;

                pingTasks.Add(Task.Run(async () => {
                    try
                    {
                        using var ping = new Ping();
                        var reply = await ping.SendPingAsync(currentIP, 1000); // 1 segundo para varredura mais rápida
                        return (currentIP, reply.Status == IPStatus.Success);
                    }
                    catch
                    {
                        return (currentIP, false);
                    }
                }, cancellationToken));
            }

            // Pings still pending after 30 s are ignored. Only tasks already completed when the
            // wait ends are read below.
            var pingTimeout = Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            var completed = await Task.WhenAny(Task.WhenAll(pingTasks), pingTimeout);

            if (completed == pingTimeout)
            {
                _logger.LogWarning("Timeout atingido durante varredura de ping da rede");
            }

            // Coleta resultados
            foreach (var task in pingTasks.Where(t => t.IsCompleted && !t.IsFaulted))
            {
                try
                {
                    var (ip, isActive) = await task;
                    if (isActive)
                    {
                        activeIPs.Add(ip);
                    }
                }
                catch { /* Ignora erros */ }
            }

            return activeIPs;
        }

        /// <summary>
        /// Verifica se um IP corresponde a uma impressora e cria um MonitoredPrinter se for
        /// </summary>
        private async Task<MonitoredPrinter?> CheckIfPrinterAndCreate(string ip, List<PrinterModel> allModels, CancellationToken cancellationToken)
        {
            // Returns a new MonitoredPrinter only when the device answers the DeviceModelOid query
            // with usable text. Any exception, including cancellation while waiting for the
            // semaphore, results in null.
            try
            {
                // Takes one of the 20 shared probe slots. The finally block at the end releases it
                // on every way out of the method.
                await _ipScanSemaphore.WaitAsync(cancellationToken);
                
                // Tenta obter o modelo da impressora via SNMP
                var deviceModelTask = Task.Run(async () => await SnmpHelper.GetAsync(ip, DeviceModelOid, 4000));
                
                string deviceModel = "N/A";
                // The 4000 ms SNMP call races a 5 s delay. If the delay wins, deviceModel stays
                // "N/A" and the address is rejected just below.
                var modelCompleted = await Task.WhenAny(deviceModelTask, Task.Delay(SnmpTimeout));
                
                if (modelCompleted == deviceModelTask)
                {
                    deviceModel = await deviceModelTask;
                }

                // Se não conseguiu obter o modelo, não é uma impressora compatível
                if (string.IsNullOrEmpty(deviceModel) || deviceModel == "N/A" || 
                    deviceModel.Contains("Erro") || deviceModel.Contains("Timeout"))
                {
                    // Error texts are recognised by substring. A reply containing "Erro",
                    // "Timeout" or an English "Error" (which contains "Erro") therefore counts as
                    // no printer.
                    return null;
                }

                _logger.LogInformation("Nova impressora detectada em {ip}: {model}", ip, deviceModel);

                // Detecta a marca a partir do modelo
                string detectedBrand = PrinterModelDetector.ExtractBrand(deviceModel);

                // Tenta detectar o modelo no banco de dados
                var detectedModels = await PrinterModelDetector.DetectModelAsync(ip, allModels);
                
                // If DetectModelAsync yields nothing, the name stays "Modelo Desconhecido".
                // ProcessPrinter then finds a model only if allModels has one with exactly that
                // name; otherwise it returns without sending data.
                string modelName = "Modelo Desconhecido";
                if (detectedModels != null && detectedModels.Any())
                {
                    // When several candidates come back, the first one in the returned order is
                    // used.
                    modelName = detectedModels.First().NomeModelo;
                }

                // Tenta obter o número de série
                string serialNumber = await GetSerialNumberForNewPrinter(ip, detectedBrand);

                // Cria o objeto MonitoredPrinter
                var newPrinter = new MonitoredPrinter
                {
                    IpAddress = ip,
                    ModelName = modelName,
                    Brand = detectedBrand,
                    SerialNumber = serialNumber,
                    IpHistory = new List<string> { ip }
                };

                // IpHistory starts with the discovery address. Later moves found by ProcessPrinter
                // and FindPrinterBySerialNumber append to it.
                return newPrinter;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Erro ao verificar se {ip} é uma impressora", ip);
                return null;
            }
            finally
            {
                _ipScanSemaphore.Release();
            }
        }

        /// <summary>
        /// Obtém o número de série de uma impressora recém-descoberta
        /// </summary>
        private async Task<string> GetSerialNumberForNewPrinter(string ipAddress, string brand)
        {
            // Tenta diferentes OIDs conhecidos para número de série
            foreach (var oid in _serialNumberOids)
            {
                // OIDs are tried in array order, each with a 3000 ms limit, and the first
                // acceptable reply wins. A reply such as "NoSuchObject", or any text containing
                // "Timeout", moves on to the next OID. "N/A" is returned if all seven fail or
                // throw.
                try
                {
                    var result = await SnmpHelper.GetAsync(ipAddress, oid, 3000);
                    if (!string.IsNullOrEmpty(result) && result != "N/A" && 
                        !result.Contains("Erro") && !result.Contains("Timeout") &&
                        !result.Contains("NoSuchInstance") && !result.Contains("NoSuchObject"))
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Erro ao tentar OID {oid} para número de série em {ip}", oid, ipAddress);
                }
            }

            return "N/A";
        }

        /// <summary>
        /// Determina o prefixo de IP da rede local
        /// </summary>
        private string GetLocalIpPrefix()
        {
            try
            {
                var localIP = ApiClient.GetLocalIpAddress();
                if (localIP != "N/A")
                {
                    var parts = localIP.Split('.');
                    if (parts.Length == 4)
                    {
                        // Retorna os 3 primeiros octetos (ex: 192.168.1)
                        return $"{parts[0]}.{parts[1]}.{parts[2]}";
                    }
                }
                
                // Fallback para redes comuns
                return "192.168.1";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao determinar o prefixo de IP local");
                return "192.168.1"; // Fallback seguro
            }
        }

        /// <summary>
        /// Manipulador de eventos para atualizações de configuração de impressoras
        /// </summary>
        private async void WorkerEvents_PrinterConfigurationUpdated(object? sender, PrinterUpdateEventArgs e)
        {
            // Runs on whichever thread raises the event, independent of the cycle, and processes
            // the printer carried by the event at once. It passes CancellationToken.None, so
            // shutdown does not cut the processing short. Every failure is caught and logged,
            // because nothing awaits this handler.
            try
            {
                _logger.LogInformation("Recebido evento de atualização de impressora: {type} para IP {ip}", e.UpdateType, e.Printer.IpAddress);
                
                // Obtém todos os modelos de impressora
                var allModels = await ModelManager.GetAllModelsAsync();
                
                // Processa a impressora imediatamente com as novas configurações
                await ProcessPrinter(e.Printer, allModels, CancellationToken.None);
                
                _logger.LogInformation("Processamento imediato da impressora {ip} concluído após evento {type}", 
                    e.Printer.IpAddress, e.UpdateType);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao processar evento de atualização para impressora {ip}", e.Printer.IpAddress);
            }
        }

        /// <summary>
        /// Fase de inicialização: Mapeia números de série para endereços IP
        /// </summary>
        private async Task InitializeSerialNumberMapping(
            List<MonitoredPrinter> printers, 
            List<PrinterModel> allModels,
            CancellationToken cancellationToken)
        {
            // Rebuilds the session serial map from scratch each cycle, in two passes: stored
            // serials are copied in first, then printers lacking a serial are asked for it live.
            // Newly read serials are written back to storage at the end, matched by IP address.
            _logger.LogInformation("Inicializando mapeamento de números de série para {count} impressoras", printers.Count);
            
            // Limpa o mapeamento anterior
            _sessionSerialNumberToIpMap.Clear();
            
            // Primeiro carrega os mapeamentos já existentes no banco de dados
            foreach (var printer in printers)
            {
                // Empty and "N/A" serials are skipped, so neither appears as a key. If two
                // printers share a serial, the later one in the list overwrites the earlier
                // address.
                if (!string.IsNullOrEmpty(printer.SerialNumber) && printer.SerialNumber != "N/A")
                {
                    // Adiciona ao mapeamento de sessão
                    _sessionSerialNumberToIpMap[printer.SerialNumber] = printer.IpAddress;
                    _logger.LogDebug("Carregado do banco de dados: {serial} -> {ip}", 
                        printer.SerialNumber, printer.IpAddress);
                }
            }
            
            // Agora tenta obter números de série para impressoras que não têm
            var printersToUpdate = new List<MonitoredPrinter>();
            
            // The loop is sequential: each printer gets an online check and a serial read before
            // the next one starts. A 200 ms pause follows every printer that was online; offline
            // printers skip the pause through continue. Cancellation during a pause throws out to
            // ExecuteAsync.
            foreach (var printer in printers.Where(p => string.IsNullOrEmpty(p.SerialNumber) || p.SerialNumber == "N/A"))
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                    
                try
                {
                    // Verifica se a impressora está online
                    bool isOnline = await IsPrinterOnline(printer.IpAddress);
                    if (!isOnline)
                    {
                        _logger.LogWarning("Impressora {ip} não está online. Não é possível obter seu número de série.", 
                            printer.IpAddress);
                        continue;
                    }

                    // Encontra o modelo para configurações específicas
                    var model = allModels.FirstOrDefault(m => m.NomeModelo.Equals(printer.ModelName, StringComparison.OrdinalIgnoreCase));
                    
                    // Prepara a configuração específica para o OID de número de série
                    string? serialNumberOid = null;
                    HttpDataConfig? serialHttpConfig = null;
                    
                    // Primeiro, tenta encontrar configuração específica do modelo
                    if (model?.Oids != null && model.Oids.TryGetValue("NumeroSerie", out string? modelSerialOid))
                    {
                        _logger.LogDebug("Impressora {ip} tem OID de número de série do modelo: {oid}", 
                            printer.IpAddress, modelSerialOid);
                        // A printer-level HTTP config does not clear the model OID chosen here.
                        // Only a custom OidOverride replaces it, and that override check is
                        // skipped when an HTTP config for NumeroSerie exists.
                        serialNumberOid = modelSerialOid;
                    }
                    
                    // Agora verifica se a impressora tem configuração HTTP específica para número de série
                    if (printer.HttpDataConfigs != null && 
                        printer.HttpDataConfigs.TryGetValue("NumeroSerie", out var httpConfig))
                    {
                        _logger.LogDebug("Impressora {ip} tem configuração HTTP para número de série", 
                            printer.IpAddress);
                            
                        serialHttpConfig = httpConfig;
                    }
                    // Ou se a impressora tem OID customizado para número de série
                    else if (printer.OidOverrides != null && 
                             printer.OidOverrides.TryGetValue("NumeroSerie", out string? customSerialOid))
                    {
                        _logger.LogDebug("Impressora {ip} tem OID customizado para número de série: {oid}", 
                            printer.IpAddress, customSerialOid);
                        serialNumberOid = customSerialOid;
                    }
                    
                    // Armazena os parâmetros de número de série para uso futuro
                    _printerSerialConfigs[printer.IpAddress] = (serialNumberOid!, serialHttpConfig!);
                    
                    // Obtém o número de série
                    var serialNumber = await GetSerialNumberAsync(printer, serialNumberOid, model);
                    
                    // Discards an empty reply, "N/A", or anything containing "Erro", "Timeout",
                    // "NoSuchInstance" or "NoSuchObject". In that case the printer stays without a
                    // serial for this cycle.
                    if (!string.IsNullOrEmpty(serialNumber) && 
                        serialNumber != "N/A" && 
                        !serialNumber.Contains("Erro") && 
                        !serialNumber.Contains("Timeout") &&
                        !serialNumber.Contains("NoSuchInstance") && 
                        !serialNumber.Contains("NoSuchObject"))
                    {
                        // Adiciona ao mapeamento de sessão
                        _sessionSerialNumberToIpMap[serialNumber] = printer.IpAddress;
                        _logger.LogDebug("Adicionado ao mapeamento: {serial} -> {ip}", serialNumber, printer.IpAddress);
                        
                        // Atualiza o número de série na impressora
                        printer.SerialNumber = serialNumber;
                        
                        // Garante que a lista de histórico existe
                        if (printer.IpHistory == null)
                            printer.IpHistory = new List<string>();
                        
                        // Changes go onto the printer objects from the list passed in. Storage is
                        // touched only once, after the loop.
                        printersToUpdate.Add(printer);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Erro ao obter número de série para {ip} durante inicialização", 
                        printer.IpAddress);
                }
                
                // Intervalo entre consultas para evitar sobrecarga
                await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken);
            }
            
            // Salva as impressoras atualizadas
            if (printersToUpdate.Any())
            {
                try
                {
                    // Each updated printer is matched to the reloaded list by exact IpAddress. If
                    // no address matches, updated stays false and nothing is saved.
                    var allPrinters = PersistenceManager.LoadPrinters();
                    var updated = false;
                    
                    foreach (var updatedPrinter in printersToUpdate)
                    {
                        var existingPrinter = allPrinters.FirstOrDefault(p => p.IpAddress == updatedPrinter.IpAddress);
                        if (existingPrinter != null)
                        {
                            existingPrinter.SerialNumber = updatedPrinter.SerialNumber;
                            existingPrinter.IpHistory = updatedPrinter.IpHistory;
                            updated = true;
                        }
                    }
                    
                    if (updated)
                    {
                        PersistenceManager.SavePrinters(allPrinters);
                        _logger.LogInformation("Atualizados números de série para {count} impressoras", 
                            printersToUpdate.Count);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao salvar impressoras com números de série atualizados");
                }
            }
            
            _logger.LogInformation("Mapeamento de números de série inicializado com {count} entradas", 
                _sessionSerialNumberToIpMap.Count);
        }

        /// <summary>
        /// Processa uma impressora individualmente com resiliência a falhas
        /// </summary>
        private async Task ProcessPrinter(MonitoredPrinter printer, List<PrinterModel> allModels, CancellationToken stoppingToken)
        {
            // Builds one PrinterDataPayload and ends by sending it through ApiClient.SendData.
            // Steps run in order: model lookup, reachability and relocation, model text, serial
            // number and its persistence, other fields over SNMP or HTTP, IP-change persistence,
            // then the send. The caller's printer object gets SerialNumber and IpHistory updated
            // in memory, but its IpAddress is not changed; the new address goes only into the
            // payload and storage.
            _logger.LogInformation("Processando impressora: {ip} - Modelo: {modelo}", printer.IpAddress, printer.ModelName);

            // The model is matched by name, ignoring case. Without a match, nothing is sent for
            // this printer in this pass.
            var model = allModels.FirstOrDefault(m => m.NomeModelo.Equals(printer.ModelName, StringComparison.OrdinalIgnoreCase));
            if (model == null) { 
                _logger.LogWarning("Modelo '{modelo}' não encontrado para a impressora {ip}.", printer.ModelName, printer.IpAddress);
                return; 
            }

            var payload = new PrinterDataPayload {
                IpAddress = printer.IpAddress,
                SenderIpAddress = ApiClient.GetLocalIpAddress(), 
                SenderMachineName = Environment.MachineName, 
                ModelName = printer.ModelName,
                Brand = printer.Brand ?? "N/A",
                ReadDate = DateTime.Now
            };

            // Verifica se a impressora está online
            bool isOnline = await IsPrinterOnline(printer.IpAddress);
            // currentIp is the address all later queries use. It starts as the stored address and
            // switches to the relocated one when the printer is found elsewhere.
            string currentIp = printer.IpAddress;
            bool ipChanged = false;
            
            // Se a impressora não estiver online, tentar localizá-la pelo número de série
            if (!isOnline)
            {
                _logger.LogWarning("Impressora {ip} - {model} não está respondendo. Tentando localizar novo IP...", 
                    printer.IpAddress, printer.ModelName);
                
                // Relocation can include a full subnet sweep: up to 10 s of pings, then up to a
                // minute of serial checks.
                var newIp = await FindPrinterBySerialNumber(printer, model, stoppingToken);
                
                if (!string.IsNullOrEmpty(newIp))
                {
                    _logger.LogInformation("Impressora {oldIp} localizada em novo IP: {newIp}", 
                        printer.IpAddress, newIp);
                    
                    // Atualiza o registro da impressora com o novo IP
                    payload.IpWasChanged = true;
                    payload.OriginalIpAddress = printer.IpAddress;
                    payload.IpAddress = newIp;
                    currentIp = newIp;
                    ipChanged = true;
                }
                else
                {
                    _logger.LogWarning("Não foi possível localizar a impressora {ip} - {model} na rede.", 
                        printer.IpAddress, printer.ModelName);
                    
                    // When the printer cannot be found, a payload marked offline is sent right
                    // away and no fields are read.
                    payload.Modelo = "N/A - Impressora Offline";
                    await ApiClient.SendData(payload);
                    return;
                }
            }

            // Prepara os OIDs com overrides da impressora individual
            var effectiveOids = new Dictionary<string, string>(model.Oids);
            // effectiveOids is a new dictionary built from the model's OIDs, so overrides affect
            // only this printer's queries. Blank override values are ignored and keep the model's
            // OID. Override keys that are absent from the model are added.
            if (printer.OidOverrides != null && printer.OidOverrides.Any())
            {
                _logger.LogInformation("Aplicando OIDs customizados para a impressora {ip}.", currentIp);
                foreach (var oidOverride in printer.OidOverrides)
                {
                    if (!string.IsNullOrWhiteSpace(oidOverride.Value))
                    {
                        effectiveOids[oidOverride.Key] = oidOverride.Value;
                    }
                }
            }

            // Consultas SNMP para informações básicas da impressora
            var deviceModelTask = Task.Run(async () => await SnmpHelper.GetAsync(currentIp, DeviceModelOid, 4000));
            string deviceModel = "N/A";
            // Same 4000 ms call inside a 5 s race as in CheckIfPrinterAndCreate. On timeout,
            // DetectedDeviceModel is set to "N/A - Timeout" and Modelo is left unchanged.
            var modelCompleted = await Task.WhenAny(deviceModelTask, Task.Delay(SnmpTimeout));
            if (modelCompleted == deviceModelTask)
            {
                deviceModel = await deviceModelTask;
                payload.DetectedDeviceModel = deviceModel;
                
                if (!string.IsNullOrEmpty(deviceModel) && deviceModel != "N/A" && !deviceModel.Contains("Erro") && !deviceModel.Contains("Timeout"))
                {
                    var brand = PrinterModelDetector.ExtractBrand(deviceModel);
                    payload.Brand = brand;
                    
                    // The brand prefix is stripped from the model text. For example, if
                    // ExtractBrand returns "Xy" for "Xy Laser 500", Modelo becomes "Laser 500".
                    // When the text does not start with the brand, the whole text is kept.
                    if (!string.IsNullOrEmpty(brand) && deviceModel.StartsWith(brand, StringComparison.OrdinalIgnoreCase))
                    {
                        payload.Modelo = deviceModel.Substring(brand.Length).TrimStart();
                    }
                    else 
                    { 
                        payload.Modelo = deviceModel; 
                    }
                }
            }
            else
            {
                _logger.LogWarning("Timeout ao obter modelo via SNMP para {ip}", currentIp);
                payload.DetectedDeviceModel = "N/A - Timeout";
            }

            // Se o modelo ainda não foi identificado, tenta o OID universal
            if (payload.Modelo == "N/A" || payload.Modelo == payload.DetectedDeviceModel)
            {
                // This second query runs when Modelo is still "N/A", or when it equals the full
                // detected text because no brand prefix could be stripped above. The description
                // replaces Modelo whatever it contains. The brand prefix is removed only when
                // Brand is known and the description starts with it.
                var modelTask = Task.Run(async () => await SnmpHelper.GetAsync(currentIp, UniversalModelOid, 4000));
                var otherModelCompleted = await Task.WhenAny(modelTask, Task.Delay(SnmpTimeout));
                if (otherModelCompleted == modelTask)
                {
                    var systemDescription = await modelTask;
                    if (!string.IsNullOrEmpty(payload.Brand) && payload.Brand != "N/A" && !string.IsNullOrEmpty(systemDescription) && systemDescription != "N/A" 
                        && !systemDescription.Contains("Erro") && !systemDescription.Contains("Timeout")
                        && systemDescription.StartsWith(payload.Brand, StringComparison.OrdinalIgnoreCase))
                    {
                        payload.Modelo = systemDescription.Substring(payload.Brand.Length).TrimStart();
                    }
                    else
                    {
                        payload.Modelo = systemDescription;
                    }
                }
                else
                {
                    _logger.LogWarning("Timeout ao obter descrição do sistema via SNMP para {ip}", currentIp);
                    // A timeout here marks Modelo only when it is still exactly "N/A", so text
                    // found by the first query is kept.
                    if (payload.Modelo == "N/A")
                        payload.Modelo = "N/A - Timeout";
                }
            }

            // Obtém o número de série da impressora
            effectiveOids.TryGetValue("NumeroSerie", out string? modelSerialOid);
            
            // The temporary printer carries currentIp, so after a relocation the serial is read
            // from the new address while the printer's HTTP configs and overrides still apply. The
            // OID passed in comes from effectiveOids, so it already reflects any NumeroSerie
            // override.
            var tempPrinter = new MonitoredPrinter { 
                IpAddress = currentIp, 
                ModelName = printer.ModelName,
                Brand = payload.Brand,
                HttpDataConfigs = printer.HttpDataConfigs,
                OidOverrides = printer.OidOverrides
            };

            var serialNumber = await GetSerialNumberAsync(tempPrinter, modelSerialOid, model);
            // NumeroSerie is set to whatever came back, so "N/A" is sent when no method found a
            // serial.
            payload.NumeroSerie = serialNumber;
            
            // Com um número de série válido, atualiza o mapeamento e salva o número de série e histórico
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber != "N/A" && 
                !serialNumber.Contains("Erro") && !serialNumber.Contains("Timeout") &&
                !serialNumber.Contains("NoSuchInstance") && !serialNumber.Contains("NoSuchObject"))
            {
                // Atualiza o mapeamento de sessão
                _sessionSerialNumberToIpMap[serialNumber] = currentIp;
                
                // Atualiza o número de série na impressora se for um novo número de série
                bool printerUpdated = false;
                // Changes are tracked so storage is written only when the serial or history
                // actually changed, or the printer moved.
                if (printer.SerialNumber != serialNumber)
                {
                    printer.SerialNumber = serialNumber;
                    printerUpdated = true;
                }
                
                // Garante que a lista de histórico existe e adiciona o IP atual
                if (printer.IpHistory == null) 
                    printer.IpHistory = new List<string>();
                
                if (!printer.IpHistory.Contains(currentIp))
                {
                    printer.IpHistory.Add(currentIp);
                    printerUpdated = true;
                }
                
                // Salva as mudanças no banco de dados imediatamente
                if (printerUpdated || ipChanged)
                {
                    // Makes this load-change-save run for one ProcessPrinter call at a time.
                    // Parallel printer tasks therefore do not write over each other's edits to the
                    // stored list.
                    await _printersSaveSemaphore.WaitAsync();
                    try
                    {
                        var allPrinters = PersistenceManager.LoadPrinters();
                        // The stored entry is found by the old address. When the printer moved,
                        // its stored address is switched to currentIp here, so the later IP-change
                        // step can no longer find it under the old address.
                        var printerToUpdate = allPrinters.FirstOrDefault(p => p.IpAddress == printer.IpAddress);
                        
                        if (printerToUpdate != null)
                        {
                            // Se mudou o IP, atualiza também o IP principal
                            if (ipChanged)
                                printerToUpdate.IpAddress = currentIp;
                                
                            printerToUpdate.SerialNumber = serialNumber;
                            
                            if (printerToUpdate.IpHistory == null) 
                                printerToUpdate.IpHistory = new List<string>();
                                
                            if (!printerToUpdate.IpHistory.Contains(currentIp))
                                printerToUpdate.IpHistory.Add(currentIp);
                            
                            PersistenceManager.SavePrinters(allPrinters);
                            _logger.LogInformation("Dados da impressora atualizados no banco de dados");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Erro ao atualizar impressora no banco de dados");
                    }
                    finally { _printersSaveSemaphore.Release(); }
                }
            }

            // Consulta outros OIDs do modelo com timeouts específicos
            var oidTasks = new Dictionary<string, Task<string>>();
            var httpFields = new List<string>();
            
            // Each remaining field is read either over HTTP or over SNMP. A printer-level HTTP
            // config for the key comes first, then the model-wide HTTP rule from
            // HttpPrinterHelper; otherwise an SNMP read starts at once. All SNMP reads therefore
            // run concurrently, while HTTP fields are read one by one further down.
            foreach (var oidPair in effectiveOids)
            {
                // The serial number was already read above, so its key is not queried again.
                if (oidPair.Key == "NumeroSerie")
                    continue;

                // Verifica se deve usar configuração HTTP
                bool shouldUseHttp = false;
                
                // 1. Prioridade para configuração HTTP específica da impressora
                if (printer.HttpDataConfigs != null && printer.HttpDataConfigs.ContainsKey(oidPair.Key))
                {
                    shouldUseHttp = true;
                    _logger.LogDebug("Campo {field} usará configuração HTTP customizada da impressora", oidPair.Key);
                }
                // 2. Depois usa configuração HTTP global do modelo
                else if (HttpPrinterHelper.ShouldUseHttpForOid(printer.ModelName, oidPair.Key))
                {
                    shouldUseHttp = true;
                    _logger.LogDebug("Campo {field} usará configuração HTTP global do modelo", oidPair.Key);
                }
                if (shouldUseHttp)
                {
                    httpFields.Add(oidPair.Key);
                }
                else
                {
                    oidTasks.Add(oidPair.Key, GetSnmpValueWithTimeoutAsync(currentIp, oidPair.Value, oidPair.Key));
                }
            }
            
            // Aguarda todas as consultas SNMP com timeout geral
            if (oidTasks.Any())
            {
                var allSnmpTask = Task.WhenAll(oidTasks.Values);
                // Each SNMP read has its own 5 s limit, and the group waits at most 15 s. The wait
                // also ends early if stoppingToken is cancelled, because the delay then completes
                // first.
                var snmpCompleted = await Task.WhenAny(allSnmpTask, Task.Delay(TimeSpan.FromSeconds(15), stoppingToken));
                
                if (snmpCompleted == allSnmpTask)
                {
                    _logger.LogInformation("Obtidos todos os valores SNMP para {ip}", currentIp);
                }
                else
                {
                    _logger.LogWarning("Timeout global ao obter valores SNMP para {ip}", currentIp);
                }
                
                // Processa os resultados das tarefas SNMP que foram concluídas
                foreach (var oidPair in oidTasks)
                {
                    // Results are written by reflection. A field key must match a writable
                    // PrinterDataPayload property name exactly, including case, or its value is
                    // dropped. Reads not finished in time are written as "N/A - Timeout".
                    if (oidPair.Value.IsCompleted && !oidPair.Value.IsFaulted)
                    {
                        var value = await oidPair.Value;
                        var prop = typeof(PrinterDataPayload).GetProperty(oidPair.Key);
                        if (prop != null && prop.CanWrite) 
                            prop.SetValue(payload, value);
                    }
                    else
                    {
                        var prop = typeof(PrinterDataPayload).GetProperty(oidPair.Key);
                        if (prop != null && prop.CanWrite) 
                            prop.SetValue(payload, "N/A - Timeout");
                    }
                }
            }

            // Processa campos que usam HTTP com retry para garantir valores reais
            bool hasHttpValues = false;
            // HTTP fields are read one after another, each with up to two attempts. A value that
            // parses as an integer ends the loop, and a 5 s timeout ends it without a retry. Any
            // other answer is kept and retried after a one-second pause. The last value is stored
            // even when it is error text, such as "Error: 404" after both attempts.
            foreach (var fieldName in httpFields)
            {
                _logger.LogInformation("Obtendo {field} via HTTP para {model} em {ip}", 
                    fieldName, printer.ModelName, currentIp);

                string? value = null;
                Exception? lastException = null;
                HttpDataConfig? httpConfig = null;
                
                // Definir a configuração HTTP a ser usada
                if (printer.HttpDataConfigs != null && printer.HttpDataConfigs.TryGetValue(fieldName, out var customHttpConfig))
                {
                    httpConfig = customHttpConfig;
                    _logger.LogDebug("Usando configuração HTTP customizada da impressora para {field}", fieldName);
                }
                else
                {
                    // When this returns no config (null), the request below uses the overload
                    // without a config.
                    httpConfig = HttpPrinterHelper.GetHttpConfigForOid(printer.ModelName, fieldName);
                    _logger.LogDebug("Usando configuração HTTP global do modelo para {field}", fieldName);
                }
                
                // Tentar obter valor via HTTP com até 2 tentativas
                for (int retry = 0; retry < 2; retry++)
                {
                    try 
                    {
                        // If stopping is requested before the first attempt, value stays null and
                        // null is written to the payload field.
                        if (stoppingToken.IsCancellationRequested)
                            break;
                            
                        _logger.LogDebug("Tentativa {retry} para obter {field} via HTTP de {ip}", 
                            retry + 1, fieldName, currentIp);
                            
                        var httpTask = Task.Run(async () => 
                        {
                            if (httpConfig != null) 
                            {
                                return await HttpPrinterHelper.GetValueViaHttpAsync(
                                    printer.ModelName, currentIp, fieldName, httpConfig);
                            }
                            else
                            {
                                return await HttpPrinterHelper.GetValueViaHttpAsync(
                                    printer.ModelName, currentIp, fieldName);
                            }
                        }, stoppingToken);
                        
                        // The delay shares stoppingToken, so a shutdown ends this wait the same
                        // way a timeout does.
                        var httpCompleted = await Task.WhenAny(httpTask, Task.Delay(HttpTimeout, stoppingToken));
                        if (httpCompleted == httpTask)
                        {
                            value = await httpTask;
                        }
                        else
                        {
                            value = "Error: HTTP request timeout";
                            _logger.LogWarning("Timeout ao obter {field} via HTTP de {ip}", fieldName, currentIp);
                            lastException = new TimeoutException("HTTP request timeout");
                            break; // Interrompe tentativas se houver timeout
                        }
                        
                        // Se tivermos um valor numérico concreto, sai do loop
                        if (int.TryParse(value, out _))
                        {
                            _logger.LogInformation("Obtido valor {value} para {field} na tentativa {retry}",
                                value, fieldName, retry + 1);
                            break;
                        }
                        
                        // Se obtivemos um erro, guarda para logging
                        if (value?.StartsWith("Error:") == true)
                        {
                            // Strips the 7-character "Error: " prefix, so "Error: 404" gives an
                            // exception message of "404".
                            lastException = new Exception(value.Substring(7));
                        }
                        
                        _logger.LogWarning("Tentativa {retry} para obter {field} falhou com: {value}. Tentando novamente...",
                            retry + 1, fieldName, value);
                            
                        // Espera um pouco antes de tentar novamente
                        await Task.Delay(1000, stoppingToken);
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                        _logger.LogError(ex, "Erro ao obter {field} via HTTP (tentativa {retry})", 
                            fieldName, retry + 1);
                        
                        // The exception text becomes the value in the same "Error: ..." form. The
                        // pause before the next attempt is taken only after the first attempt.
                        value = $"Error: {ex.Message}";
                        
                        if (retry < 1) // Se não for a última tentativa
                            await Task.Delay(1000, stoppingToken);
                    }
                }
                
                // Se após todas as tentativas ainda não temos um valor válido
                if (!int.TryParse(value, out _) && lastException != null)
                {
                    _logger.LogError(lastException, 
                        "Falha permanente ao obter {field} via HTTP após tentativas", fieldName);
                }
                
                // Armazena o valor obtido
                var prop = typeof(PrinterDataPayload).GetProperty(fieldName);
                // hasHttpValues becomes true as soon as any HTTP field is written, even if the
                // written value is error text or null.
                if (prop != null && prop.CanWrite) 
                {
                    prop.SetValue(payload, value);
                    hasHttpValues = true;
                }
                
                // Limpa a variável antes da próxima iteração
                value = null;
                lastException = null;
            }
            
            payload.HasHttpValues = hasHttpValues;
            
            // Log do payload completo antes de enviar
            try
            {
                // The full payload is logged as indented JSON before sending. A serialisation
                // failure affects only this log entry, not the send.
                string jsonPayload = JsonConvert.SerializeObject(payload, Formatting.Indented);
                _logger.LogInformation("--> Enviando Payload para a impressora {ip}:\n{json}", currentIp, jsonPayload);
            }
            catch (Exception logEx)
            {
                _logger.LogError(logEx, "Erro ao serializar o payload para log da impressora {ip}.", currentIp);
            }
            
            // Atualiza o IP da impressora no arquivo local se foi alterado
            if (ipChanged)
            {
                // Second persistence step for a move, under the same semaphore. It ensures the
                // stored address and history end on currentIp even when the serial step above did
                // not save, for example when no valid serial was read.
                await _printersSaveSemaphore.WaitAsync();
                try
                {
                    _logger.LogInformation("Atualizando IP da impressora no banco de dados: {oldIp} -> {newIp}", 
                        printer.IpAddress, currentIp);
                    
                    var currentPrinters = PersistenceManager.LoadPrinters();
                    // This lookup uses the old IP, or the new one when the earlier serial update
                    // already changed the stored IP, so NotifyIpChange still runs.
                    var printerToUpdate = currentPrinters.FirstOrDefault(p => p.IpAddress == printer.IpAddress) ?? currentPrinters.FirstOrDefault(p => p.IpAddress == currentIp);
                    
                    if (printerToUpdate != null)
                    {
                        printerToUpdate.IpAddress = currentIp;
                        
                        if (printerToUpdate.IpHistory == null)
                            printerToUpdate.IpHistory = new List<string>();
                        
                        if (!printerToUpdate.IpHistory.Contains(currentIp))
                            printerToUpdate.IpHistory.Add(currentIp);
                        
                        PersistenceManager.SavePrinters(currentPrinters);
                        _logger.LogInformation("IP da impressora atualizado com sucesso no banco de dados");
                        
                        // Registra em log a alteração de IP
                        await NotifyIpChange(payload.NumeroSerie!, printer.IpAddress, currentIp, printer.ModelName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao atualizar IP da impressora no banco de dados");
                }
                finally { _printersSaveSemaphore.Release(); }
            }
            
            // Envia os dados coletados
            var success = await ApiClient.SendData(payload);
            // SendData reports success as a bool. A false result is only logged and is not retried
            // in this method.
            if (success)
            {
                _logger.LogInformation("Dados da impressora {ip} enviados com sucesso.", currentIp);
            }
            else 
            {
                _logger.LogWarning("Falha ao enviar dados da impressora {ip}.", currentIp);
            }
        }
        
        /// <summary>
        /// Registra em log alterações de IP para monitoramento
        /// </summary>
        private async Task NotifyIpChange(string serialNumber, string oldIp, string newIp, string modelName)
        {
            // Writes a single structured log line holding the serial, old and new address, model
            // name and local time; nothing is sent elsewhere. The serial can be "N/A" when none
            // was read during the move.
            try
            {
                var changeInfo = new
                {
                    EventType = "IpChanged",
                    SerialNumber = serialNumber,
                    OldIp = oldIp,
                    NewIp = newIp,
                    ModelName = modelName,
                    Timestamp = DateTime.Now
                };
                
                string json = JsonConvert.SerializeObject(changeInfo);
                _logger.LogInformation("Alteração de IP detectada: {json}", json);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao enviar notificação de alteração de IP");
            }
        }
        
        /// <summary>
        /// Verifica se uma impressora está online
        /// </summary>
        private async Task<bool> IsPrinterOnline(string ipAddress)
        {
            // A device counts as online when its SNMP reply to UniversalModelOid is anything but
            // the exact string "Timeout". Both branches run the same SNMP check, so the 1 s ping
            // result does not change the outcome. A device that blocks ping but answers SNMP is
            // online; one that answers ping but not SNMP is not. Any exception gives false.
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(ipAddress, 1000);
                
                if (reply.Status == IPStatus.Success)
                {
                    var modelCheck = await SnmpHelper.GetAsync(ipAddress, UniversalModelOid, 3000);
                    return modelCheck != "Timeout";
                }
                
                var snmpResult = await SnmpHelper.GetAsync(ipAddress, UniversalModelOid, 3000);
                return snmpResult != "Timeout";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Busca uma impressora na rede pelo número de série
        /// </summary>
        private async Task<string?> FindPrinterBySerialNumber(
            MonitoredPrinter printer, 
            PrinterModel model,
            CancellationToken cancellationToken)
        {
            // Verifica se temos o número de série da impressora
            string? serialNumber = printer.SerialNumber;
            // Without a stored serial, the session map is searched by value for the printer's
            // current address, and the first matching entry supplies the serial. If there is no
            // match, the search stops and returns null.
            if (string.IsNullOrEmpty(serialNumber) || serialNumber == "N/A")
            {
                // Tenta obter do mapeamento de sessão
                foreach (var mapping in _sessionSerialNumberToIpMap)
                {
                    if (mapping.Value == printer.IpAddress)
                    {
                        serialNumber = mapping.Key;
                        _logger.LogInformation("Número de série encontrado no mapeamento temporário para {ip}: {serial}", 
                            printer.IpAddress, serialNumber);
                        break;
                    }
                }
            }
            
            if (string.IsNullOrEmpty(serialNumber) || serialNumber == "N/A")
            {
                _logger.LogWarning("Não foi possível encontrar um número de série para {ip}", printer.IpAddress);
                return null;
            }

            // Verificar histórico de IPs da impressora primeiro
            if (printer.IpHistory != null && printer.IpHistory.Any())
            {
                _logger.LogInformation("Verificando {count} IPs históricos para a impressora", printer.IpHistory.Count);
                
                // History is tried in stored order, skipping the current address. The first online
                // address whose live serial equals the known one exactly (case-sensitive) is
                // returned at once, without updating the map or the history.
                foreach (var historicIp in printer.IpHistory.Where(ip => ip != printer.IpAddress))
                {
                    bool isOnline = await IsPrinterOnline(historicIp);
                    if (isOnline)
                    {
                        // Verifica se a impressora neste IP é a mesma (por número de série)
                        _logger.LogInformation("IP histórico {ip} está online. Verificando número de série...", historicIp);
                        
                        // Passing null as the OID still lets GetSerialNumberAsync use the HTTP
                        // configs and OidOverrides carried on the temporary object. It also uses
                        // the model's NumeroSerie OID through the model argument.
                        var historicSerial = await GetSerialNumberAsync(
                            new MonitoredPrinter { 
                                IpAddress = historicIp, 
                                ModelName = printer.ModelName,
                                Brand = printer.Brand,
                                HttpDataConfigs = printer.HttpDataConfigs,
                                OidOverrides = printer.OidOverrides
                            },
                            null, // Não usa OID customizado para IPs históricos
                            model);
                        
                        if (historicSerial == serialNumber)
                        {
                            _logger.LogInformation("Confirmado que o IP histórico {ip} tem o número de série {serial}", 
                                historicIp, serialNumber);
                            return historicIp;
                        }
                    }
                }
            }
            
            // Verificar o mapeamento atual da sessão
            if (_sessionSerialNumberToIpMap.TryGetValue(serialNumber, out var cachedIp) && 
                cachedIp != printer.IpAddress)
            {
                // The cached address is tried only when it differs from the current one. It must
                // pass both the online check and a live serial match before it is returned.
                bool isOnline = await IsPrinterOnline(cachedIp);
                if (isOnline)
                {
                    _logger.LogInformation("Encontrado IP alternativo para {serial} no mapeamento: {ip}", 
                        serialNumber, cachedIp);
                    
                    // Confirma se o dispositivo tem o mesmo número de série
                    var verifySerial = await GetSerialNumberAsync(
                        new MonitoredPrinter { 
                            IpAddress = cachedIp, 
                            ModelName = printer.ModelName,
                            Brand = printer.Brand,
                            HttpDataConfigs = printer.HttpDataConfigs,
                            OidOverrides = printer.OidOverrides
                        },
                        null,
                        model);
                    
                    if (verifySerial == serialNumber)
                    {
                        _logger.LogInformation("Confirmado que o IP {ip} tem o número de série {serial}", 
                            cachedIp, serialNumber);
                        return cachedIp;
                    }
                }
            }

            // Prossegue com a varredura geral de IP apenas se as tentativas anteriores falharam
            _logger.LogInformation("Iniciando busca na rede local para impressora com número de série: {serial}", serialNumber);
            
            // Analisa a rede local para obter todos os IPs ativos
            string localIpPrefix = GetLocalIpPrefix();
            if (string.IsNullOrEmpty(localIpPrefix))
            {
                _logger.LogWarning("Não foi possível determinar o prefixo de IP local");
                return null;
            }

            _logger.LogInformation("Escaneando a rede {prefix}.1 até {prefix}.254 para localizar a impressora", 
                localIpPrefix, localIpPrefix);
            
            // Lista para armazenar IPs ativos com dispositivos
            var activeIPs = new List<string>();
            
            // Realiza ping em toda a faixa de IPs possíveis
            var pingTasks = new List<Task<(string ip, bool isActive)>>();
            
            // Sweeps .1 to .254 of the host's own network, taken from GetLocalIpPrefix, not the
            // printer's old network. Pings use a 500 ms timeout, and the sweep waits at most 10 s
            // for them.
            for (int i = 1; i <= 254; i++)
            {
                // Declared inside the loop so each ping lambda captures its own address.
                string currentIP = $"{localIpPrefix}.{i}";
                
                // Pula o próprio IP da impressora original
                if (currentIP == printer.IpAddress)
                    continue;
                
                // These ping tasks are started without the token, so cancellation ends only the 10
                // s wait, not the pings themselves.
                pingTasks.Add(Task.Run(async () => {
                    try
                    {
                        using var ping = new Ping();
                        var reply = await ping.SendPingAsync(currentIP, 500); // Timeout menor para scan rápido
                        return (currentIP, reply.Status == IPStatus.Success);
                    }
                    catch
                    {
                        return (currentIP, false);
                    }
                }));
            }
            
            // Espera os pings completarem ou timeout
            var pingTimeout = Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            var pingCompleted = await Task.WhenAny(Task.WhenAll(pingTasks), pingTimeout);
            
            if (pingCompleted == pingTimeout)
            {
                _logger.LogWarning("Timeout atingido durante varredura de ping. Processando apenas os resultados disponíveis.");
            }
            
            // Coleta resultados dos pings
            foreach (var task in pingTasks.Where(t => t.IsCompleted && !t.IsFaulted))
            {
                var (ip, isActive) = await task;
                if (isActive)
                {
                    activeIPs.Add(ip);
                }
            }
            
            _logger.LogInformation("Encontrados {count} dispositivos ativos. Verificando impressoras...", activeIPs.Count);
            
            // Para cada dispositivo ativo, verifica se é uma impressora compatível
            var checkTasks = new List<Task<string?>>();
            
            foreach (var ip in activeIPs)
            {
                // Every active address gets a check task at once, and the shared semaphore lets 20
                // run at a time. Each task reads the serial at that address using the model OID
                // and returns the address on an exact match, otherwise null.
                checkTasks.Add(Task.Run(async () => {
                    try
                    {
                        await _ipScanSemaphore.WaitAsync(cancellationToken);
                        
                        // Cria um objeto temporário apenas para consulta
                        var queryPrinter = new MonitoredPrinter { 
                            IpAddress = ip, 
                            ModelName = printer.ModelName,
                            Brand = printer.Brand,
                            HttpDataConfigs = printer.HttpDataConfigs,
                            OidOverrides = printer.OidOverrides
                        };
                        
                        // Obtém o OID de número de série
                        string? serialNumberOid = null;
                        if (model?.Oids != null && model.Oids.TryGetValue("NumeroSerie", out string? modelSerialOid))
                        {
                            serialNumberOid = modelSerialOid;
                        }
                        
                        // Busca o número de série neste IP
                        string? foundSerial = await GetSerialNumberAsync(queryPrinter, serialNumberOid, model);
                        
                        // Se encontrou uma impressora com o mesmo número de série, retorna o IP
                        if (foundSerial == serialNumber)
                        {
                            _logger.LogInformation("Encontrada impressora com número de série {serial} no IP {ip}", serialNumber, ip);
                            return ip;
                        }
                        
                        return null;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Erro ao verificar dispositivo {ip}", ip);
                        return null;
                    }
                    finally
                    {
                        _ipScanSemaphore.Release();
                    }
                }));
            }
            
            // Aguarda resultados ou timeout
            var scanTimeout = Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
            // Results are taken in completion order. The inner WhenAny yields the first finished
            // check, and the outer one races it against a single 1-minute limit that spans the
            // whole loop, not each pass. The first match wins and the remaining checks are left
            // running. Null is returned when every check returns null, on timeout, or on
            // cancellation.
            while (checkTasks.Any() && !cancellationToken.IsCancellationRequested)
            {
                var completedTask = await Task.WhenAny(Task.WhenAny(checkTasks), scanTimeout);
                
                if (completedTask == scanTimeout)
                {
                    _logger.LogWarning("Timeout atingido durante a varredura. Nenhuma impressora encontrada.");
                    return null;
                }
                
                // The outer WhenAny returns the inner WhenAny's task, whose result is the finished
                // check task, hence the cast and the double await. That check task is removed from
                // the list so the next pass waits only on the ones still pending.
                var result = await (Task<Task<string?>>)completedTask;
                checkTasks.Remove(result);
                
                var foundIp = await result;
                if (!string.IsNullOrEmpty(foundIp))
                {
                    _logger.LogInformation("Impressora com número de série {serial} encontrada no IP {ip}", serialNumber, foundIp);
                    
                    // Atualiza o mapeamento de sessão
                    _sessionSerialNumberToIpMap[serialNumber] = foundIp;
                    
                    // Atualiza o histórico de IPs da impressora
                    if (printer.IpHistory == null) 
                        printer.IpHistory = new List<string>();
                    
                    // Only the in-memory history is extended here. ProcessPrinter then adds the
                    // same address to the stored history when it persists the move.
                    if (!printer.IpHistory.Contains(foundIp))
                        printer.IpHistory.Add(foundIp);
                    
                    return foundIp;
                }
            }
            
            _logger.LogWarning("Nenhuma impressora com número de série {serial} encontrada na rede", serialNumber);
            return null;
        }
        
        /// <summary>
        /// Busca o número de série de uma impressora.
        /// Sempre obtém o valor ao vivo, nunca usa cache.
        /// </summary>
        private async Task<string> GetSerialNumberAsync(
            MonitoredPrinter printer, 
            string? modelSerialOid = null,
            PrinterModel? model = null)
        {
            // Tries sources in a fixed order and returns the first usable value. First comes the
            // printer's HTTP config, or else the model-wide HTTP rule; then the printer's
            // OidOverrides entry; then modelSerialOid or the model's NumeroSerie OID; finally each
            // generic OID. A source that fails or throws falls through to the next, and "N/A" is
            // returned when all fail.
            if (printer == null)
            {
                _logger.LogWarning("Objeto de impressora nulo ao tentar obter número de série");
                return "N/A";
            }

            _logger.LogDebug("Obtendo número de série para IP {ip}, marca {brand}, modelo {model}", 
                printer.IpAddress, printer.Brand ?? "desconhecida", printer.ModelName ?? "desconhecido");
            
            // Verifica se a impressora tem configuração HTTP customizada para número de série
            if (printer.HttpDataConfigs != null && 
                printer.HttpDataConfigs.TryGetValue("NumeroSerie", out var customHttpConfig))
            {
                _logger.LogInformation("Usando configuração HTTP customizada para obter número de série para {ip}", 
                    printer.IpAddress);
                    
                try
                {
                    var httpResult = await HttpPrinterHelper.GetValueViaHttpAsync(
                        printer.ModelName, printer.IpAddress, "NumeroSerie", customHttpConfig);
                    
                    // HTTP results use a prefix test: anything starting with "N/A" or "Error" is
                    // rejected. The SNMP steps below use the substring test instead.
                    if (!string.IsNullOrEmpty(httpResult) && 
                        !httpResult.StartsWith("N/A") && 
                        !httpResult.StartsWith("Error"))
                    {
                        _logger.LogInformation("Número de série obtido via HTTP customizado: {serial}", httpResult);
                        return httpResult;
                    }
                    
                    _logger.LogWarning("Falha ao obter número de série via HTTP customizado: {result}", httpResult);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao obter número de série via HTTP customizado");
                }
            }
            // Verifica se o serviço web global deve ser usado para este modelo
            else if (!string.IsNullOrEmpty(printer.ModelName) && 
                     HttpPrinterHelper.ShouldUseHttpForOid(printer.ModelName, "NumeroSerie"))
            {
                _logger.LogInformation("Usando HTTP global para obter número de série para modelo {model}", 
                    printer.ModelName);
                    
                try
                {
                    var httpResult = await HttpPrinterHelper.GetValueViaHttpAsync(
                        printer.ModelName, printer.IpAddress, "NumeroSerie");
                    
                    if (!string.IsNullOrEmpty(httpResult) && 
                        !httpResult.StartsWith("N/A") && 
                        !httpResult.StartsWith("Error"))
                    {
                        _logger.LogInformation("Número de série obtido via HTTP global: {serial}", httpResult);
                        return httpResult;
                    }
                    
                    _logger.LogWarning("Falha ao obter número de série via HTTP global: {result}", httpResult);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao obter número de série via HTTP global");
                }
            }
            
            // Verifica se há um OID customizado na impressora
            if (printer.OidOverrides != null && 
                printer.OidOverrides.TryGetValue("NumeroSerie", out string? customSerialOid))
            {
                _logger.LogInformation("Usando OID customizado para número de série: {oid}", customSerialOid);
                
                try
                {
                    var result = await SnmpHelper.GetAsync(printer.IpAddress, customSerialOid, 3000);
                    if (!string.IsNullOrEmpty(result) && 
                        result != "N/A" && 
                        !result.Contains("Erro") && 
                        !result.Contains("Timeout") &&
                        !result.Contains("NoSuchInstance") && 
                        !result.Contains("NoSuchObject"))
                    {
                        _logger.LogInformation("Número de série obtido com OID customizado: {serial}", result);
                        return result;
                    }
                    
                    _logger.LogWarning("Falha ao obter número de série com OID customizado: {result}", result);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao obter número de série com OID customizado");
                }
            }
            
            // Tenta com OID do modelo
            string? serialOidToUse = modelSerialOid;
            // An explicit modelSerialOid takes precedence. The model's own NumeroSerie entry is
            // used only when the argument is null or empty.
            if (string.IsNullOrEmpty(serialOidToUse) && 
                model?.Oids != null && 
                model.Oids.TryGetValue("NumeroSerie", out var serialOid))
            {
                serialOidToUse = serialOid;
            }
            
            if (!string.IsNullOrEmpty(serialOidToUse))
            {
                _logger.LogInformation("Usando OID do modelo para número de série: {oid}", serialOidToUse);
                
                try
                {
                    var result = await SnmpHelper.GetAsync(printer.IpAddress, serialOidToUse, 3000);
                    if (!string.IsNullOrEmpty(result) && 
                        result != "N/A" && 
                        !result.Contains("Erro") && 
                        !result.Contains("Timeout") &&
                        !result.Contains("NoSuchInstance") && 
                        !result.Contains("NoSuchObject"))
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
            
            // Tenta com os OIDs padrão como último recurso
            foreach (var genericOid in _serialNumberOids)
            {
                // Each generic attempt passes 3000 ms to SnmpHelper, so the seven fallbacks
                // together allow up to 21 s per device when none answers in time.
                try
                {
                    _logger.LogDebug("Tentando OID genérico: {oid}", genericOid);
                    var result = await SnmpHelper.GetAsync(printer.IpAddress, genericOid, 3000);
                    if (!string.IsNullOrEmpty(result) && 
                        result != "N/A" && 
                        !result.Contains("Erro") && 
                        !result.Contains("Timeout") &&
                        !result.Contains("NoSuchInstance") && 
                        !result.Contains("NoSuchObject"))
                    {
                        _logger.LogInformation("Número de série obtido com OID genérico: {serial}", result);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Erro ao tentar OID genérico {oid}", genericOid);
                }
            }
            
            _logger.LogWarning("Não foi possível obter o número de série para {ip} usando nenhum método", printer.IpAddress);
            return "N/A";
        }
        
        /// <summary>
        /// Obtém valor SNMP com timeout apropriado
        /// </summary>
        private async Task<string> GetSnmpValueWithTimeoutAsync(string ipAddress, string oid, string oidName)
        {
            // Returns one of three things: the SNMP reply text, "N/A - Timeout" when the 5 s race
            // is lost, or "Error: " plus the message when the call throws. Failures come back as
            // text instead of an exception, so the result can go straight onto the payload.
            try
            {
                var snmpTask = Task.Run(async () => 
                    await SnmpHelper.GetAsync(ipAddress, oid, 4000));
                var snmpCompleted = await Task.WhenAny(snmpTask, Task.Delay(SnmpTimeout));
                
                if (snmpCompleted == snmpTask)
                {
                    return await snmpTask;
                }
                else
                {
                    _logger.LogWarning("Timeout ao obter {oidName} via SNMP para {ip}", oidName, ipAddress);
                    return "N/A - Timeout";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao obter {oidName} via SNMP para {ip}", oidName, ipAddress);
                return $"Error: {ex.Message}";
            }
        }

        // Método auxiliar para encerrar atualizações ao parar o serviço
        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Also unsubscribing here detaches the handler as soon as the host stops, even before
            // ExecuteAsync reaches its own unsubscribe. Removing a handler that is no longer
            // attached has no effect. base.StopAsync then cancels the stopping token and waits for
            // ExecuteAsync to finish or for the given token.
            WorkerEvents.PrinterConfigurationUpdated -= WorkerEvents_PrinterConfigurationUpdated;
            return base.StopAsync(cancellationToken);
        }
    }
}
