using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ObneVia.Core;
using ObneVia.Core.Printing;

namespace ObneVia.Service
{
    /// <summary>
    /// Worker responsável por monitorar e contar impressões para bilhetagem.
    /// </summary>
    public class PrintJobWorker : BackgroundService
    {
        private readonly ILogger<PrintJobWorker> _logger;
        private const string OidContadorGeral = "1.3.6.1.2.1.43.10.2.1.4.1.1";

        // Armazena os monitores ativos para poder pará-los no shutdown
        private readonly List<PrintJobMonitor> _monitors = new List<PrintJobMonitor>();
        // Armazena informações dos jobs ativos (chave: JobId)
        private readonly ConcurrentDictionary<uint, JobState> _activeJobs = new ConcurrentDictionary<uint, JobState>();


        public PrintJobWorker(ILogger<PrintJobWorker> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Worker de Bilhetagem de Impressão (PrintJobWorker) iniciado.");
            // Cancellation during this delay throws and ends ExecuteAsync before any monitor is
            // created.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); // Delay para o sistema estabilizar

            var config = RegistryConfig.GetPrintJobConfig();

            if (!config.IsEnabled || config.PrintersToBill.Count == 0)
            {
                _logger.LogWarning("Bilhetagem de impressão está desabilitada ou nenhuma impressora foi configurada. Worker ficará inativo.");
                return;
            }

            _logger.LogInformation("Configurando {count} monitores de impressão para bilhetagem.", config.PrintersToBill.Count);

            foreach (var printerInfo in config.PrintersToBill)
            {
                // Stops creating monitors once shutdown begins; monitors already started stay in
                // _monitors so StopAsync can stop them.
                if (stoppingToken.IsCancellationRequested) break;

                _logger.LogInformation("Iniciando monitor para a impressora: {printer}", printerInfo.QueueName);

                var monitor = new PrintJobMonitor(printerInfo.QueueName, _logger);
                monitor.OnJobAdded += Monitor_OnJobAdded;
                monitor.OnJobCompleted += Monitor_OnJobCompleted;
                // Passa o BilledPrinter completo para a monitor, para podermos acessar o IP depois
                monitor.Tag = printerInfo;
                _monitors.Add(monitor);
                monitor.Start();
            }

            // Mantém o serviço vivo
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(1000, stoppingToken);
            }
        }

        /// <summary>
        /// async void event handler: exceptions thrown after the first await are not observed by
        /// the monitor, and several jobs can be handled concurrently, which is why job state lives
        /// in a ConcurrentDictionary.
        /// </summary>
        private async void Monitor_OnJobAdded(object? sender, PrintJobPayload payload)
        {
            var monitor = sender as PrintJobMonitor;
            var printerInfo = monitor?.Tag as BilledPrinter;

            if (printerInfo == null || string.IsNullOrWhiteSpace(printerInfo.IpAddress))
            {
                _logger.LogWarning("Não foi possível obter informações da impressora (IP) para o Job #{jobId}.", payload.JobId);
                return;
            }

            _logger.LogInformation("Job #{jobId} INICIADO na impressora {ip}. Consultando contador SNMP...", payload.JobId, printerInfo.IpAddress);

            // Consulta o contador ANTES de o job ser completamente processado.
            var leituraAntes = SnmpHelper.GetAsync(printerInfo.IpAddress, OidContadorGeral, 4000);
            // Guarda o estado antes de aguardar a leitura: um job curto que termine durante ela
            // ainda é encontrado na conclusão, que aguarda a mesma leitura.
            // The indexer overwrites any earlier state for the same JobId, so a repeated add
            // event replaces the "before" reading with the newer one.
            _activeJobs[payload.JobId] = new JobState { Payload = payload, CountBefore = leituraAntes, PrinterInfo = printerInfo };
            var responseStr = await leituraAntes;

            if (long.TryParse(responseStr, out long countBefore))
            {
                _logger.LogInformation("Contador ANTES do job #{jobId} é: {count}", payload.JobId, countBefore);
            }
            else
            {
                _logger.LogWarning("Não foi possível obter o contador SNMP ANTES do job #{jobId}. A contagem pode falhar. Valor recebido: {value}", payload.JobId, responseStr);
            }
        }

        /// <summary>
        /// Concurrent jobs on the same printer share one counter, so each job's difference can
        /// include pages from the others.
        /// </summary>
        private async void Monitor_OnJobCompleted(object? sender, (uint jobId, PrintJobPayload payload) jobData)
        {
            // A job whose "before" count could not be read is removed and ignored here, so no
            // billing is sent for it.
            if (_activeJobs.TryRemove(jobData.jobId, out var state) && long.TryParse(await state.CountBefore, out long countBefore))
            {
                _logger.LogInformation("Job #{jobId} CONCLUÍDO. Aguardando 3 segundos para consultar SNMP...", jobData.jobId);

                // The page counter on the printer can lag behind job completion, so reading
                // immediately could return the pre-job value and bill 0 pages.
                await Task.Delay(3000); // Delay para o contador da impressora ser atualizado

                var responseStr = await SnmpHelper.GetAsync(state.PrinterInfo.IpAddress, OidContadorGeral, 4000);

                if (long.TryParse(responseStr, out long countAfter))
                {
                    _logger.LogInformation("Contador DEPOIS do job #{jobId} é: {count}", jobData.jobId, countAfter);

                    long pageCount = countAfter - countBefore;
                    // A counter that reset or wrapped between the two reads gives a negative
                    // difference; it is billed as 0 pages instead of a negative amount.
                    if (pageCount < 0) // Trata rollover do contador da impressora
                    {
                        _logger.LogWarning("Contagem de páginas negativa ({pages}) detectada para o job #{jobId}. Enviando como 0.", pageCount, jobData.jobId);
                        pageCount = 0;
                    }

                    // Preenche a contagem no objeto de payload
                    var finalPayload = state.Payload;
                    // The int cast truncates silently if the difference exceeds int.MaxValue; with
                    // a non-negative difference below that, e.g. 15230 - 15218 = 12, the value is
                    // kept as is.
                    finalPayload.PageCount = (int)pageCount;
                    // Adiciona informações que a API pode precisar
                    finalPayload.SerialNumber = state.PrinterInfo.SerialNumber;

                    // Envia o timestamp completo em vez de apenas a data
                    finalPayload.SubmissionTime = DateTime.Now;

                    // O serviço decide o cliente: usa o que está no Registro do Serviço
                    var config = RegistryConfig.GetPrintJobConfig();
                    finalPayload.ClientIdentifier = config.ClientIdentifier;

                    _logger.LogInformation(">>> Enviando job #{jobId} para a API com contagem final de {pages} páginas.", jobData.jobId, pageCount);

                    var apiSuccess = await ApiClient.SendPrintJobData(config.ApiUrl, finalPayload);
                    if (apiSuccess)
                    {
                        _logger.LogInformation("Dados de bilhetagem para o job #{jobId} enviados com sucesso.", jobData.jobId);
                    }
                    else
                    {
                        _logger.LogWarning("Falha ao enviar dados de bilhetagem para o job #{jobId}.", jobData.jobId);
                    }
                }
                else
                {
                    _logger.LogError("Não foi possível obter o contador SNMP DEPOIS do job #{jobId}. O envio foi cancelado. Valor recebido: {value}", jobData.jobId, responseStr);
                }
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Parando todos os monitores de impressão.");
            // The base call cancels stoppingToken and waits for ExecuteAsync to end, so no monitor
            // is added to _monitors while it is being stopped below; handlers already awaiting
            // SNMP or the API can still finish afterwards.
            await base.StopAsync(cancellationToken);
            foreach (var monitor in _monitors)
            {
                monitor.Stop();
            }
        }

        // Classe auxiliar para guardar o estado de um job
        private class JobState
        {
            public required PrintJobPayload Payload { get; set; }
            public required Task<string> CountBefore { get; set; }
            public required BilledPrinter PrinterInfo { get; set; }
        }
    }
}
