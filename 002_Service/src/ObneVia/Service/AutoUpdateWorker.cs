/*
 * Runs a background loop that asks AutoUpdateClient whether a newer version exists and, if one
 * does, downloads it, checks its hash and applies it silently. At startup, after a two-minute
 * delay, it compares the pending-update value stored by RegistryConfig with the running version
 * and clears old update files once. Each cycle then reads the registry switch, makes up to
 * MaxRetries attempts, saves the check time and sleeps for _checkInterval. Failures travel as
 * exceptions from the download and apply step up through the attempt and retry methods. Every
 * message goes both to the injected logger and to the Windows event log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ObneVia.Core;
using ObneVia.Core.AutoUpdate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObneVia.Service;

public class AutoUpdateWorker : BackgroundService
{
    private readonly ILogger<AutoUpdateWorker> _logger;
    /// <summary>
    /// This wait follows every cycle that reaches the end of the try block, whether or not its
    /// attempts succeeded, because the retry wrapper returns normally after its last failure.
    /// </summary>
    private readonly TimeSpan _checkInterval = TimeSpan.FromHours(2); // Verifica a cada 2 horas
    /// <summary>
    /// Used both between attempts inside one cycle and after an unexpected error in the outer loop;
    /// with MaxRetries of 3, a cycle where every attempt fails waits twice, 60 minutes in all,
    /// before _checkInterval starts.
    /// </summary>
    private readonly TimeSpan _retryInterval = TimeSpan.FromMinutes(30); // Tenta novamente em 30 min se falhar
    /// <summary>
    /// Set to the current client at the start of CheckAndApplyUpdateAsync and reset to null in its
    /// finally block, so it is non-null only while an attempt is running.
    /// </summary>
    private AutoUpdateClient? _updateClient;
    private const int MaxRetries = 3;

    /// <summary>
    /// The logger may be null, and each Log helper calls it through ?., so without a logger
    /// messages reach only the event log.
    /// </summary>
    public AutoUpdateWorker(ILogger<AutoUpdateWorker> logger = null!)
    {
        _logger = logger!;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The startup delay, the pending-update check and the cleanup run once per service start,
        // before the first cycle; cancellation during that delay ends the method before the loop
        // is entered.
        LogInfo("Serviço de atualização automática iniciado");
        
        // Aguarda um pouco antes de verificar para não sobrecarregar o boot
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);

        // Verifica se há atualização pendente (aplicada mas não confirmada)
        CheckPendingUpdate();
        
        // Limpeza inicial
        CleanupOldUpdates();

        // On each pass, if auto-update is disabled the loop sleeps one hour and checks again.
        // Otherwise it runs the retried check, saves DateTime.Now as the last check and sleeps for
        // _checkInterval.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Verifica se atualização automática está habilitada
                if (!RegistryConfig.IsAutoUpdateEnabled())
                {
                    LogInfo("Atualização automática está desabilitada. Verificando novamente em 1 hora...");
                    await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
                    // continue skips SaveLastUpdateCheck, so the stored timestamp only moves
                    // forward on passes where auto-update was enabled.
                    continue;
                }

                // Failed attempts do not make this call throw; it logs and returns, so the
                // timestamp below is saved even when every attempt failed.
                await CheckAndApplyUpdateWithRetryAsync(stoppingToken);
                
                // Atualiza o timestamp da última verificação
                RegistryConfig.SaveLastUpdateCheck(DateTime.Now);

                // Aguarda até a próxima verificação
                LogInfo($"Próxima verificação em {_checkInterval.TotalHours} horas");
                await Task.Delay(_checkInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a delay or a check ends the loop, so the final log line
                // still runs.
                break;
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from the registry calls, is logged and followed
                // by one _retryInterval wait before the next pass.
                LogError("Erro no ciclo de atualização: " + ex.Message);
                // Espera antes de tentar novamente em caso de erro
                await Task.Delay(_retryInterval, stoppingToken);
            }
        }

        LogInfo("Serviço de atualização automática finalizado");
    }

    private async Task CheckAndApplyUpdateWithRetryAsync(CancellationToken stoppingToken)
    {
        // Only failures are counted; for example, two failures and then a success make three
        // calls, with two 30-minute waits between them.
        int retryCount = 0;
        
        while (retryCount < MaxRetries && !stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAndApplyUpdateAsync(stoppingToken);
                return; // Sucesso, sai do loop
            }
            catch (Exception ex)
            {
                retryCount++;
                LogWarning($"Tentativa {retryCount}/{MaxRetries} falhou: {ex.Message}");
                
                // No wait follows the last failed attempt, so the caller moves straight on.
                if (retryCount < MaxRetries)
                {
                    LogInfo($"Aguardando {_retryInterval.TotalMinutes} minutos antes de tentar novamente...");
                    await Task.Delay(_retryInterval, stoppingToken);
                }
            }
        }
        
        // retryCount reaches MaxRetries only when every attempt failed; if cancellation ends the
        // loop with fewer failures, this error is not logged.
        if (retryCount >= MaxRetries)
        {
            LogError($"Falha ao verificar/aplicar atualização após {MaxRetries} tentativas");
        }
    }

    /// <summary>
    /// Returns true both when no update exists and when one was applied. Every failure, including a
    /// check result with Success false, is thrown so the retry wrapper counts it.
    /// </summary>
    private async Task<bool> CheckAndApplyUpdateAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A new client is created and disposed on each attempt, so the StatusChanged handler
            // attached below lasts only for this attempt.
            using var updateClient = new AutoUpdateClient();
            _updateClient = updateClient;
            
            // Assina eventos de status
            updateClient.StatusChanged += (s, e) => LogInfo(e.Status);

            LogInfo("Verificando atualizações disponíveis...");
            LogInfo("Versão atual: " + AutoUpdateClient.GetCurrentVersion());

            // Verifica se há atualizações
            var result = await updateClient.CheckForUpdatesAsync(stoppingToken);

            if (!result.Success)
            {
                LogWarning("Falha ao verificar atualizações: " + result.ErrorMessage);
                throw new Exception(result.ErrorMessage);
            }

            // A result marked UpdateAvailable but with no NewVersion is handled the same as no
            // update.
            if (!result.UpdateAvailable || result.NewVersion == null)
            {
                LogInfo("Nenhuma atualização disponível. Versão atual: " + result.CurrentVersion);
                return true;
            }

            LogInfo($"========================================");
            LogInfo($"NOVA VERSÃO DISPONÍVEL!");
            LogInfo($"Versão atual: {result.CurrentVersion}");
            LogInfo($"Nova versão: {result.NewVersion.Version}");
            LogInfo($"========================================");

            // Aplica atualização imediatamente sem esperar horário
            LogInfo("Iniciando atualização silenciosa imediatamente...");
            await DownloadAndApplyUpdateAsync(updateClient, result.NewVersion, stoppingToken);
            return true;
        }
        catch (Exception ex)
        {
            LogError("Erro ao verificar/aplicar atualização: " + ex.Message);
            // The exception is logged here and rethrown, so each failed attempt logs this error
            // and also the wrapper's warning.
            throw;
        }
        finally
        {
            _updateClient = null;
        }
    }

    /// <summary>
    /// Downloads the package, requires a validated hash only when updateInfo has a Sha256Hash, then
    /// passes the file to ApplyUpdateAsync; every failed stage throws, so the attempt is retried.
    /// </summary>
    private async Task DownloadAndApplyUpdateAsync(AutoUpdateClient updateClient, UpdateInfo updateInfo, CancellationToken stoppingToken)
    {
        LogInfo("Iniciando download da atualização...");

        // Baixa a atualização
        var downloadResult = await updateClient.DownloadUpdateAsync(updateInfo, stoppingToken);

        // A download reported as successful but with no file path still counts as a failure.
        if (!downloadResult.Success || string.IsNullOrEmpty(downloadResult.FilePath))
        {
            LogError("Falha no download: " + downloadResult.ErrorMessage);
            throw new Exception("Falha no download: " + downloadResult.ErrorMessage);
        }

        LogInfo($"Download concluído: {downloadResult.FilePath}");
        
        // Verifica hash se disponível
        if (!string.IsNullOrEmpty(updateInfo.Sha256Hash))
        {
            // HashValidated is only checked when a hash was supplied; when Sha256Hash is empty the
            // file is applied without this check.
            LogInfo($"Hash validado: {downloadResult.HashValidated}");
            if (!downloadResult.HashValidated)
            {
                throw new Exception("Validação de hash falhou - arquivo pode estar corrompido");
            }
        }
        
        LogInfo("Aplicando atualização silenciosa...");
        LogInfo("O serviço será reiniciado automaticamente após a instalação.");

        // Aplica a atualização silenciosamente (sem interação do usuário)
        var success = await updateClient.ApplyUpdateAsync(downloadResult.FilePath, updateInfo);

        // A true result only means the update process was started; nothing here waits for it to
        // finish.
        if (success)
        {
            LogInfo("========================================");
            LogInfo("ATUALIZAÇÃO INICIADA COM SUCESSO!");
            LogInfo("O serviço será reiniciado em alguns segundos...");
            LogInfo("========================================");
        }
        else
        {
            throw new Exception("Falha ao iniciar o processo de atualização");
        }
    }
    
    /// <summary>
    /// Verifica se houve atualização pendente que falhou
    /// </summary>
    private void CheckPendingUpdate()
    {
        try
        {
            // Three outcomes: a pending version equal to the running one is logged as applied,
            // cleared and saved as installed. A different pending version is only warned about and
            // kept for the next start. With no pending version, the running version is saved only
            // if none is recorded yet. The comparison is an exact string match, so pending 1.2.0
            // while running 1.1.0 keeps the value.
            var pendingVersion = RegistryConfig.GetPendingUpdate();
            var currentVersion = AutoUpdateClient.GetCurrentVersion();
            
            LogInfo($"Versão atual do serviço: {currentVersion}");
            
            if (!string.IsNullOrEmpty(pendingVersion))
            {
                if (pendingVersion == currentVersion)
                {
                    // Atualização foi bem sucedida
                    LogInfo($"========================================");
                    LogInfo($"Atualização para versão {pendingVersion} foi aplicada com sucesso!");
                    LogInfo($"========================================");
                    RegistryConfig.ClearPendingUpdate();
                    RegistryConfig.SaveInstalledVersion(currentVersion);
                }
                else
                {
                    // Atualização falhou ou estava pendente
                    LogWarning($"Atualização pendente para versão {pendingVersion} não foi concluída.");
                    // Nothing more is done here; the retry happens only through the normal update
                    // cycle.
                    LogWarning($"Versão atual: {currentVersion}. Tentando novamente...");
                }
            }
            else
            {
                // Verifica se a versão atual está registrada
                var registeredVersion = RegistryConfig.GetInstalledVersion();
                if (string.IsNullOrEmpty(registeredVersion))
                {
                    RegistryConfig.SaveInstalledVersion(currentVersion);
                    LogInfo($"Versão {currentVersion} registrada");
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a registry failure here does not stop the
            // worker from reaching its loop.
            LogError($"Erro ao verificar atualização pendente: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Limpa arquivos antigos de atualização
    /// </summary>
    private void CleanupOldUpdates()
    {
        try
        {
            // A separate short-lived client is used only for cleanup, and any failure is logged as
            // a warning rather than rethrown.
            using var updateClient = new AutoUpdateClient();
            updateClient.CleanupOldUpdates();
            LogInfo("Limpeza de arquivos antigos de atualização concluída");
        }
        catch (Exception ex)
        {
            LogWarning($"Erro ao limpar arquivos antigos: {ex.Message}");
        }
    }

    /// <summary>
    /// Each log helper adds the [AutoUpdate] prefix and writes to the optional logger, then to the
    /// event log under the ObneViaService source; errors from the event log write are swallowed.
    /// </summary>
    private void LogInfo(string message)
    {
        var logMessage = $"[AutoUpdate] {message}";
        _logger?.LogInformation(logMessage);
        
        // Também escreve no EventLog para garantir registro
        try
        {
            System.Diagnostics.EventLog.WriteEntry(
                "ObneViaService", 
                logMessage, 
                System.Diagnostics.EventLogEntryType.Information
            );
        }
        catch { }
    }

    /// <summary>
    /// Writes to the same two outputs as LogInfo, using warning severity.
    /// </summary>
    private void LogWarning(string message)
    {
        var logMessage = $"[AutoUpdate] {message}";
        _logger?.LogWarning(logMessage);
        
        try
        {
            System.Diagnostics.EventLog.WriteEntry(
                "ObneViaService", 
                logMessage, 
                System.Diagnostics.EventLogEntryType.Warning
            );
        }
        catch { }
    }

    /// <summary>
    /// Writes to the same two outputs as LogInfo, using error severity.
    /// </summary>
    private void LogError(string message)
    {
        var logMessage = $"[AutoUpdate] {message}";
        _logger?.LogError(logMessage);
        
        try
        {
            System.Diagnostics.EventLog.WriteEntry(
                "ObneViaService", 
                logMessage, 
                System.Diagnostics.EventLogEntryType.Error
            );
        }
        catch { }
    }
}
