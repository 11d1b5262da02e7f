/*
 * Checks a JSON endpoint for a newer release, streams the installer into a local folder,
 * optionally checks its SHA-256, and hands installation to a detached batch script that stops the
 * service, runs the installer silently and starts the service again. CheckForUpdatesAsync yields
 * the UpdateInfo that DownloadUpdateAsync needs, and DownloadUpdateAsync yields the file path that
 * ApplyUpdateAsync needs; CheckAndApplyUpdateAsync runs the three in that order and stops at the
 * first failure. All of them share one HttpClient and the download folder fixed at construction,
 * and report progress through the StatusChanged and DownloadProgress events. Failures in these
 * steps come back as result objects or false rather than exceptions.
 */
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace ObneVia.Core.AutoUpdate;

/// <summary>
/// Cliente para verificação e aplicação de atualizações automáticas
/// </summary>
public class AutoUpdateClient : IDisposable
{
    /// <summary>
    /// Created in the constructor and shared by the version check and the installer download;
    /// released only by Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _updateInfoUrl;
    /// <summary>
    /// Holds the downloaded installers and also the batch script and its log, so all update
    /// artifacts sit in one folder.
    /// </summary>
    private readonly string _downloadFolder;
    /// <summary>
    /// Guards Dispose so the HttpClient is released only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// URL padrão do servidor de atualizações
    /// </summary>
    public const string DefaultUpdateInfoUrl = "https://priroria.example/downloads/update-info.json";

    /// <summary>
    /// Evento disparado durante o download de uma atualização
    /// </summary>
    public event EventHandler<DownloadProgressEventArgs>? DownloadProgress;

    /// <summary>
    /// Evento disparado quando o status muda
    /// </summary>
    public event EventHandler<UpdateStatusEventArgs>? StatusChanged;

    /// <summary>
    /// Null arguments fall back to the registry or to built-in defaults. The folder is created
    /// right away, so a path that cannot be created makes construction throw.
    /// </summary>
    public AutoUpdateClient(string? updateInfoUrl = null, string? downloadFolder = null)
    {
        // Precedence is the argument, then the registry value, then DefaultUpdateInfoUrl; a null
        // registry value moves on to the constant.
        _updateInfoUrl = updateInfoUrl ?? RegistryConfig.GetUpdateUrl() ?? DefaultUpdateInfoUrl;
        _downloadFolder = downloadFolder ?? Path.Combine(Path.GetTempPath(), "ObneViaUpdate");
        
        // One 10-minute timeout covers both the small JSON request and the installer download,
        // because both use this client.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "ObneVia/" + GetCurrentVersion());

        // Garante que a pasta de download existe
        Directory.CreateDirectory(_downloadFolder);
    }

    /// <summary>
    /// Obtém a versão atual da aplicação
    /// </summary>
    public static string GetCurrentVersion()
    {
        try
        {
            // Prefers the host executable's assembly; where no entry assembly exists, the
            // library's own assembly is used.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            if (version != null)
                return $"{version.Major}.{version.Minor}.{version.Build}";
        }
        catch
        {
            // Usa a versão registrada como alternativa
        }

        // Reached when the assembly has no version or reading it threw; the registry value wins,
        // and "1.0.0" is the last resort.
        return RegistryConfig.GetInstalledVersion() ?? "1.0.0";
    }

    /// <summary>
    /// Verifica se existe uma nova versão disponível
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // Read before the try, so every result, failures included, reports the version in use.
        var currentVersion = GetCurrentVersion();
        
        try
        {
            OnStatusChanged("Verificando atualizações...");

            // GetStringAsync throws HttpRequestException both for network errors and for a
            // non-success status, so both reach the first catch.
            var response = await _httpClient.GetStringAsync(_updateInfoUrl, cancellationToken);
            // Malformed JSON throws and reaches the general catch; a body that is the literal null
            // yields null and is handled just below.
            var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(response);

            if (updateInfo == null)
            {
                return UpdateCheckResult.Failed(currentVersion, "Resposta de atualização inválida");
            }

            // Compara versões
            if (IsNewerVersion(updateInfo.Version, currentVersion))
            {
                OnStatusChanged($"Nova versão disponível: {updateInfo.Version}");
                // The fetched UpdateInfo travels in the result so the download step can use its
                // URL, size, hash and silent arguments.
                return UpdateCheckResult.HasUpdate(currentVersion, updateInfo);
            }

            OnStatusChanged("Você está usando a versão mais recente");
            // Equal versions also end here, since IsNewerVersion returns false when all three
            // parts match.
            return UpdateCheckResult.NoUpdateAvailable(currentVersion);
        }
        catch (HttpRequestException httpEx)
        {
            var message = $"Erro de conexão ao verificar atualizações: {httpEx.Message}";
            OnStatusChanged(message);
            return UpdateCheckResult.Failed(currentVersion, message);
        }
        catch (TaskCanceledException)
        {
            // Covers caller cancellation and the HttpClient timeout, which also surfaces as
            // TaskCanceledException; unlike the other failures, no status event is raised.
            return UpdateCheckResult.Failed(currentVersion, "Verificação de atualização cancelada");
        }
        catch (Exception ex)
        {
            var message = $"Erro ao verificar atualizações: {ex.Message}";
            OnStatusChanged(message);
            return UpdateCheckResult.Failed(currentVersion, message);
        }
    }

    /// <summary>
    /// Faz download da atualização
    /// </summary>
    public async Task<DownloadResult> DownloadUpdateAsync(UpdateInfo updateInfo, CancellationToken cancellationToken = default)
    {
        try
        {
            OnStatusChanged("Iniciando download da atualização...");

            // The name depends only on the version, so downloading the same version again replaces
            // the earlier file.
            var fileName = $"Setup-Monitor-PriroRia-{updateInfo.Version}.exe";
            var filePath = Path.Combine(_downloadFolder, fileName);

            // Remove arquivo anterior se existir
            if (File.Exists(filePath))
                File.Delete(filePath);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in chunks instead of being buffered in memory. EnsureSuccessStatusCode turns an
            // error status into an exception for the general catch.
            using var response = await _httpClient.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // Content-Length takes precedence, and the manifest's FileSize is used when the header
            // is absent. If both are 0, the percentage stays 0 inside the loop.
            var totalBytes = response.Content.Headers.ContentLength ?? updateInfo.FileSize;
            
            using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // FileShare.None keeps the file exclusive while it is written; the final argument
            // turns on asynchronous I/O.
            using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            long totalBytesRead = 0;
            // Starting at DateTime.MinValue makes the first chunk always produce a progress
            // report.
            var lastProgressReport = DateTime.MinValue;

            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalBytesRead += bytesRead;

                // Reporta progresso a cada 500ms para não sobrecarregar
                if ((DateTime.Now - lastProgressReport).TotalMilliseconds > 500)
                {
                    // Multiplying by 100 before dividing, in long, keeps whole percents: 3,000,000
                    // of 12,000,000 bytes gives 300,000,000 / 12,000,000 = 25.
                    var percentage = totalBytes > 0 ? (int)((totalBytesRead * 100) / totalBytes) : 0;
                    OnDownloadProgress(totalBytesRead, totalBytes, percentage);
                    OnStatusChanged($"Baixando atualização: {percentage}%");
                    lastProgressReport = DateTime.Now;
                }
            }

            // Fecha o arquivo antes de conferir o hash (o buffer ainda não gravado mudaria o hash)
            await fileStream.DisposeAsync();

            // Reporta 100% no final
            OnDownloadProgress(totalBytesRead, totalBytes, 100);
            OnStatusChanged("Download concluído. Verificando integridade...");

            // Valida hash do arquivo (sem hash informado, nada foi validado)
            var hashValid = false;
            // With an empty Sha256Hash the check is skipped and the result reports HashValidated
            // false. A mismatch deletes the file and fails the download.
            if (!string.IsNullOrEmpty(updateInfo.Sha256Hash))
            {
                // Runs only after the write stream was disposed. While it stayed open,
                // FileShare.None would make File.OpenRead fail, and the check would report a
                // mismatch.
                hashValid = await ValidateFileHashAsync(filePath, updateInfo.Sha256Hash);
                if (!hashValid)
                {
                    File.Delete(filePath);
                    OnStatusChanged("Falha na verificação de integridade do arquivo");
                    return DownloadResult.Failed("Hash do arquivo não corresponde. Download corrompido.");
                }
            }

            OnStatusChanged("Download e verificação concluídos com sucesso");
            // hashValid is true only when a hash was supplied and matched.
            return DownloadResult.Succeeded(filePath, hashValid);
        }
        catch (TaskCanceledException)
        {
            // No status event is raised, and the partly written file stays in the folder until
            // this version is downloaded again or CleanupOldUpdates removes it.
            return DownloadResult.Failed("Download cancelado");
        }
        catch (Exception ex)
        {
            OnStatusChanged($"Erro no download: {ex.Message}");
            return DownloadResult.Failed($"Erro ao baixar atualização: {ex.Message}");
        }
    }

    /// <summary>
    /// Aplica a atualização baixada
    /// </summary>
    public async Task<bool> ApplyUpdateAsync(string installerPath, UpdateInfo updateInfo, bool waitForExit = false)
    {
        try
        {
            // Checked before any script is written, so a missing installer leaves no batch file
            // behind.
            if (!File.Exists(installerPath))
            {
                OnStatusChanged("Arquivo do instalador não encontrado");
                return false;
            }

            OnStatusChanged("Preparando para aplicar atualização...");

            // Cria script de atualização que irá rodar após o serviço parar
            var batchPath = Path.Combine(_downloadFolder, "apply_update.bat");
            // Each script step appends its output here, the only record of how the detached update
            // went. The %date% and %time% in the script are cmd variables expanded when it runs,
            // not C# interpolation.
            var logPath = Path.Combine(_downloadFolder, "update_log.txt");
            
            // Script que:
            // 1. Espera o serviço atual parar
            // 2. Executa o instalador silenciosamente
            // 3. Inicia o novo serviço
            // 4. Limpa arquivos temporários
            var batchContent = $@"@echo off
echo [%date% %time%] Iniciando atualização... >> ""{logPath}""
timeout /t 5 /nobreak > nul

echo [%date% %time%] Parando serviço... >> ""{logPath}""
net stop ""ObneViaService"" >> ""{logPath}"" 2>&1
timeout /t 3 /nobreak > nul

echo [%date% %time%] Executando instalador... >> ""{logPath}""
""{installerPath}"" {updateInfo.SilentArgs} >> ""{logPath}"" 2>&1

echo [%date% %time%] Aguardando instalação... >> ""{logPath}""
timeout /t 10 /nobreak > nul

echo [%date% %time%] Iniciando serviço... >> ""{logPath}""
net start ""ObneViaService"" >> ""{logPath}"" 2>&1

echo [%date% %time%] Atualização concluída! >> ""{logPath}""

rem Limpa arquivos temporários após 60 segundos
timeout /t 60 /nobreak > nul
del /q ""{installerPath}"" > nul 2>&1
del /q ""%~f0"" > nul 2>&1
";
            // O cmd lê o .bat na página de código OEM, não em UTF-8 (caminhos com acentos)
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Getting the current culture's OEM code page needs the CodePagesEncodingProvider
            // registered just above on .NET Core and later. The script is overwritten on each
            // call.
            await File.WriteAllTextAsync(batchPath, batchContent, System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

            OnStatusChanged("Iniciando processo de atualização...");

            // Inicia o processo de atualização de forma independente
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{batchPath}\"",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };

            // Disposing the Process object only releases its handle, so the cmd script keeps
            // running on its own after this method returns.
            using var process = System.Diagnostics.Process.Start(processInfo);

            // With the default false the method returns at once. Waiting would block for the
            // script's whole run: 5 + 3 + 10 + 60 = 78 seconds of timeouts, plus the installer's
            // own time.
            if (waitForExit && process != null)
            {
                await process.WaitForExitAsync();
            }

            // Atualiza registro com a nova versão
            RegistryConfig.SavePendingUpdate(updateInfo.Version);

            // The pending version was recorded as soon as the script launched, before the
            // installer ran, so true means the update was started, not that it succeeded.
            OnStatusChanged("Processo de atualização iniciado. O serviço será reiniciado automaticamente.");
            return true;
        }
        catch (Exception ex)
        {
            OnStatusChanged($"Erro ao aplicar atualização: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Verifica, baixa e aplica atualização em uma única operação
    /// </summary>
    public async Task<bool> CheckAndApplyUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Each stage returns false on failure, so nothing is downloaded without a confirmed newer
        // version, and nothing is installed without a completed download.
        var checkResult = await CheckForUpdatesAsync(cancellationToken);
        
        if (!checkResult.Success || !checkResult.UpdateAvailable || checkResult.NewVersion == null)
        {
            return false;
        }

        var downloadResult = await DownloadUpdateAsync(checkResult.NewVersion, cancellationToken);
        
        if (!downloadResult.Success || string.IsNullOrEmpty(downloadResult.FilePath))
        {
            return false;
        }

        // ApplyUpdateAsync takes no token and is called without waiting, so this returns true once
        // the script has started.
        return await ApplyUpdateAsync(downloadResult.FilePath, checkResult.NewVersion);
    }

    /// <summary>
    /// Compares the first three numeric parts in order, e.g. "4.10.0" against "4.9.5": 4 equals 4,
    /// then 10 &gt; 9, so true. If either string has a part that is not a number, it falls back to
    /// ordinal string order.
    /// </summary>
    private bool IsNewerVersion(string newVersion, string currentVersion)
    {
        try
        {
            // int.Parse throws on a non-numeric or empty part, such as "4.8.24-beta" or "4..1",
            // which sends control to the catch.
            var newParts = newVersion.Split('.').Select(int.Parse).ToArray();
            var currentParts = currentVersion.Split('.').Select(int.Parse).ToArray();

            // Garante que ambos têm pelo menos 3 partes
            Array.Resize(ref newParts, 3);
            Array.Resize(ref currentParts, 3);

            for (int i = 0; i < 3; i++)
            {
                if (newParts[i] > currentParts[i]) return true;
                if (newParts[i] < currentParts[i]) return false;
            }
            // All three parts equal means not newer.
            return false;
        }
        catch
        {
            // Se não conseguir comparar, faz comparação de string
            return string.Compare(newVersion, currentVersion, StringComparison.Ordinal) > 0;
        }
    }

    /// <summary>
    /// Hashes the whole file and compares lowercase hex, so the manifest may give the hash in
    /// either case. Any I/O error returns false, which DownloadUpdateAsync treats as a mismatch and
    /// answers by deleting the file.
    /// </summary>
    private async Task<bool> ValidateFileHashAsync(string filePath, string expectedHash)
    {
        try
        {
            using var sha256 = SHA256.Create();
            await using var stream = File.OpenRead(filePath);
            var hash = await sha256.ComputeHashAsync(stream);
            // BitConverter gives uppercase pairs joined by dashes, e.g. "AB-01"; dropping the
            // dashes and lowering the case gives "ab01".
            var hashString = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            return hashString.Equals(expectedHash.ToLowerInvariant());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Limpa arquivos temporários de atualização antigos
    /// </summary>
    public void CleanupOldUpdates()
    {
        try
        {
            if (Directory.Exists(_downloadFolder))
            {
                // Only installers are removed; the batch script and the log file stay in place.
                var files = Directory.GetFiles(_downloadFolder, "*.exe");
                // Age is judged by creation time: a file created more than 7 days ago is deleted,
                // and a failure on one file does not stop the rest.
                foreach (var file in files.Where(f => File.GetCreationTime(f) < DateTime.Now.AddDays(-7)))
                {
                    try { File.Delete(file); } catch { }
                }
            }
        }
        catch (Exception)
        {
            // Ignora erros de limpeza
        }
    }

    /// <summary>
    /// Handlers run synchronously on the thread running the download loop, so a slow handler delays
    /// the copy.
    /// </summary>
    protected virtual void OnDownloadProgress(long bytesReceived, long totalBytes, int percentage)
    {
        DownloadProgress?.Invoke(this, new DownloadProgressEventArgs(bytesReceived, totalBytes, percentage));
    }

    /// <summary>
    /// Most calls happen inside a try block, where a handler exception becomes a failure result;
    /// calls made from catch blocks let it propagate.
    /// </summary>
    protected virtual void OnStatusChanged(string status)
    {
        StatusChanged?.Invoke(this, new UpdateStatusEventArgs(status));
    }

    /// <summary>
    /// Only the HttpClient needs releasing; repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _httpClient?.Dispose();
            _disposed = true;
        }
    }
}

/// <summary>
/// Evento de progresso do download
/// </summary>
public class DownloadProgressEventArgs : EventArgs
{
    public long BytesReceived { get; }
    /// <summary>
    /// Content-Length, or the manifest's FileSize when the header is absent.
    /// </summary>
    public long TotalBytes { get; }
    /// <summary>
    /// Whole percent of TotalBytes, 0 when TotalBytes is 0; the report sent after the last chunk
    /// always carries 100.
    /// </summary>
    public int Percentage { get; }

    public DownloadProgressEventArgs(long bytesReceived, long totalBytes, int percentage)
    {
        BytesReceived = bytesReceived;
        TotalBytes = totalBytes;
        Percentage = percentage;
    }
}

/// <summary>
/// Evento de mudança de status
/// </summary>
public class UpdateStatusEventArgs : EventArgs
{
    public string Status { get; }
    public DateTime Timestamp { get; }

    public UpdateStatusEventArgs(string status)
    {
        Status = status;
        // Local time at which the status was raised.
        Timestamp = DateTime.Now;
    }
}
