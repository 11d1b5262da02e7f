namespace ObneVia.Core.AutoUpdate;

/// <summary>
/// Informações sobre uma atualização disponível
/// </summary>
public class UpdateInfo
{
    /// <summary>
    /// Versão da atualização (ex: "4.8.24")
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// URL para download do instalador
    /// </summary>
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// Hash SHA256 do arquivo para verificação de integridade
    /// </summary>
    public string Sha256Hash { get; set; } = string.Empty;

    /// <summary>
    /// Tamanho do arquivo em bytes
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Notas de release (o que há de novo)
    /// </summary>
    public string ReleaseNotes { get; set; } = string.Empty;

    /// <summary>
    /// Data de publicação da atualização
    /// </summary>
    public DateTime ReleaseDate { get; set; }

    /// <summary>
    /// Parâmetros para instalação silenciosa
    /// </summary>
    public string SilentArgs { get; set; } = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";

    /// <summary>
    /// Se a atualização é obrigatória
    /// </summary>
    public bool IsMandatory { get; set; }
}

/// <summary>
/// Resultado da verificação de atualização
/// </summary>
public class UpdateCheckResult
{
    /// <summary>
    /// Se a verificação foi bem sucedida
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Se há uma atualização disponível
    /// </summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>
    /// Versão atual instalada
    /// </summary>
    public string CurrentVersion { get; set; } = string.Empty;

    /// <summary>
    /// Informações da nova versão (se disponível)
    /// </summary>
    public UpdateInfo? NewVersion { get; set; }

    /// <summary>
    /// Mensagem de erro (se houver)
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Cria um resultado de sucesso sem atualização
    /// </summary>
    public static UpdateCheckResult NoUpdateAvailable(string currentVersion) => new()
    {
        Success = true,
        UpdateAvailable = false,
        CurrentVersion = currentVersion
    };

    /// <summary>
    /// Cria um resultado com atualização disponível
    /// </summary>
    public static UpdateCheckResult HasUpdate(string currentVersion, UpdateInfo newVersion) => new()
    {
        Success = true,
        UpdateAvailable = true,
        CurrentVersion = currentVersion,
        NewVersion = newVersion
    };

    /// <summary>
    /// Cria um resultado de erro
    /// </summary>
    public static UpdateCheckResult Failed(string currentVersion, string errorMessage) => new()
    {
        Success = false,
        UpdateAvailable = false,
        CurrentVersion = currentVersion,
        ErrorMessage = errorMessage
    };
}

/// <summary>
/// Resultado do download da atualização
/// </summary>
public class DownloadResult
{
    /// <summary>
    /// Se o download foi bem sucedido
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Caminho do arquivo baixado
    /// </summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// Mensagem de erro (se houver)
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Se o hash foi verificado com sucesso
    /// </summary>
    public bool HashValidated { get; set; }

    /// <summary>
    /// Cria um resultado de sucesso
    /// </summary>
    public static DownloadResult Succeeded(string filePath, bool hashValidated = true) => new()
    {
        Success = true,
        FilePath = filePath,
        HashValidated = hashValidated
    };

    /// <summary>
    /// Cria um resultado de erro
    /// </summary>
    public static DownloadResult Failed(string errorMessage) => new()
    {
        Success = false,
        ErrorMessage = errorMessage
    };
}
