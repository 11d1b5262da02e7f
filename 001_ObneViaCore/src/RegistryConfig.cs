using Microsoft.Win32;
using System;

namespace ObneVia.Core;

/// <summary>
/// Gerenciador de configurações do monitor de impressoras no Registry.
/// </summary>
public static class RegistryConfig
{
    /// <summary>
    /// Settings live under this one subkey. A value that CurrentUser holds (written there when
    /// LocalMachine is not writable) is read first; otherwise LocalMachine, then CurrentUser.
    /// </summary>
    private const string RegistryPath = @"SOFTWARE\LorreRel\ObneVia";
    /// <summary>
    /// Stores the full URL, not the slug, so a later change of SelectedServer does not rewrite a
    /// URL that was already saved.
    /// </summary>
    private const string ApiUrlValueName = "ApiUrl";
    
    // Templates para os dois servidores disponíveis
    public const string Servidor1Template = "https://api.plataforma-a.example/{slug}/receberInfos";
    /// <summary>
    /// Only the server numbers 1 and 2 exist; ConstructUrlFromSlug maps any number other than 2 to
    /// this template's sibling, server 1.
    /// </summary>
    public const string Servidor2Template = "https://api.plataforma-b.example/{slug}/receberInfos";
    
    // Slug padrão para exemplo
    private const string DefaultSlug = "empresa-exemplo";
    
    // Configurações adicionais
    private const string SelectedServerValueName = "SelectedServer";
    /// <summary>
    /// Stored as a JSON string, so fields added to PrintJobMonitorConfig later are left at their
    /// defaults when older JSON is read.
    /// </summary>
    private const string PrintJobConfigValueName = "PrintJobConfig";
    private const string AutoScanValueName = "AutoScanEnabled";
    
    // Configurações de atualização
    private const string UpdateUrlValueName = "UpdateUrl";
    private const string ModelsUrlValueName = "ModelsUrl";
    /// <summary>
    /// InstalledVersion and PendingUpdate are plain strings with no default; readers get null when
    /// the value is absent.
    /// </summary>
    private const string InstalledVersionValueName = "InstalledVersion";
    private const string PendingUpdateValueName = "PendingUpdate";
    private const string AutoUpdateEnabledValueName = "AutoUpdateEnabled";
    /// <summary>
    /// Stored as DateTime ticks written as a string, not as a registry QWORD, and read back with
    /// long.TryParse.
    /// </summary>
    private const string LastUpdateCheckValueName = "LastUpdateCheck";
    
    // URL padrão para verificação de atualizações
    public const string DefaultUpdateUrl = "https://plataforma-a.example/downloads/update-info.json";
    
    /// <summary>
    /// Converte um slug na URL completa para o servidor especificado
    /// </summary>
    public static string ConstructUrlFromSlug(string slug, int serverNumber = 1)
    {
        // A null, empty or blank slug falls back to DefaultSlug, so this method always yields a
        // usable URL and never throws on empty input.
        if (string.IsNullOrWhiteSpace(slug))
        {
            slug = DefaultSlug;
        }
        
        // Any serverNumber other than 2, including 0 or a negative number, selects server 1.
        string template = serverNumber == 2 ? Servidor2Template : Servidor1Template;
        // Only the slug is trimmed, and every "{slug}" in the template is replaced, e.g. " acme "
        // on server 2 becomes ".../acme/receberInfos".
        return template.Replace("{slug}", slug.Trim());
    }
    
    /// <summary>
    /// Extrai o slug de uma URL completa
    /// </summary>
    public static string ExtractSlugFromUrl(string fullUrl)
    {
        // Empty input and any URL that fails to match both give an empty string, so callers cannot
        // tell "no URL" from "unrecognised URL".
        if (string.IsNullOrEmpty(fullUrl))
            return string.Empty;
            
        // Procura por padrões como ".br/SLUG/receberInfos"
        var match = System.Text.RegularExpressions.Regex.Match(fullUrl, @"\.br/(.*?)/receberInfos");
        // The lazy group stops at the first "/receberInfos" after ".br/", so a slug containing '/'
        // is returned whole, e.g. "a/b".
        if (match.Success && match.Groups.Count > 1)
            return match.Groups[1].Value;
            
        return string.Empty;
    }
    
    /// <summary>
    /// Tenta abrir o registry com fallbacks: CurrentUser com o valor → LocalMachine → CurrentUser
    /// </summary>
    private static RegistryKey? OpenReadKey(string valueName)
    {
        // Valor gravado no CurrentUser (sem acesso de escrita ao LocalMachine, OpenWriteKey grava lá) vale primeiro
        try
        {
            var userKey = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (userKey?.GetValue(valueName) != null) return userKey;
            userKey?.Dispose();
        }
        catch { }

        // Depois tenta LocalMachine (requer admin, mas é onde o instalador grava)
        try
        {
            // OpenSubKey returns null when the key is missing, and that null moves the lookup on
            // to CurrentUser just as an access exception does.
            var key = Registry.LocalMachine.OpenSubKey(RegistryPath);
            if (key != null) return key;
        }
        catch { }
        
        // Fallback para CurrentUser (não requer admin)
        try
        {
            // May also return null; every caller treats a null key as "use the default".
            return Registry.CurrentUser.OpenSubKey(RegistryPath);
        }
        catch { }
        
        return null;
    }
    
    /// <summary>
    /// Abre o registry para escrita com fallback: LocalMachine → CurrentUser
    /// </summary>
    private static RegistryKey? OpenWriteKey()
    {
        // CreateSubKey on LocalMachine needs write access there; without it the write goes to
        // CurrentUser, where OpenReadKey looks for each value first.
        try
        {
            return Registry.LocalMachine.CreateSubKey(RegistryPath);
        }
        catch
        {
            try
            {
                return Registry.CurrentUser.CreateSubKey(RegistryPath);
            }
            catch
            {
                // Null tells callers to skip the save without any error, so a failed write leaves
                // no trace apart from a debug message.
                return null;
            }
        }
    }
    
    /// <summary>
    /// Obtém o servidor selecionado
    /// </summary>
    public static int GetSelectedServer()
    {
        try
        {
            using var key = OpenReadKey(SelectedServerValueName);
            if (key != null)
            {
                // Convert.ToInt32 accepts a DWORD or a numeric string; a non-numeric string throws
                // and ends up as server 1.
                return Convert.ToInt32(key.GetValue(SelectedServerValueName, 1));
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler SelectedServer do Registry: {ex.Message}");
        }
        
        return 1; // Servidor 1 por padrão
    }
    
    /// <summary>
    /// Salva o servidor selecionado
    /// </summary>
    public static void SaveSelectedServer(int serverNumber)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            key.SetValue(SelectedServerValueName, serverNumber);
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] SelectedServer salvo: {serverNumber}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar SelectedServer: {ex.Message}");
        }
    }

    public static string GetApiUrl()
    {
        try
        {
            // Looked up before the key is checked so that the default URL follows the selected
            // server; this opens the registry a second time.
            int serverNum = GetSelectedServer();
            using var key = OpenReadKey(ApiUrlValueName);
            string defaultUrl = ConstructUrlFromSlug(DefaultSlug, serverNum);
            
            if (key != null)
            {
                // The default is returned only when the key exists but has no ApiUrl value.
                var value = key.GetValue(ApiUrlValueName, defaultUrl);
                if (value != null)
                {
                    return value.ToString()!;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler ApiUrl do Registry: {ex.Message}");
        }
        
        // Reached when the registry cannot be read at all or no key exists, and then it always
        // uses server 1 whatever SelectedServer holds.
        return ConstructUrlFromSlug(DefaultSlug, 1);
    }

    public static void SaveApiUrl(string url)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            key.SetValue(ApiUrlValueName, url);
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] ApiUrl salvo: {url}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar ApiUrl: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Obtém as configurações do monitor de jobs de impressão
    /// </summary>
    public static PrintJobMonitorConfig GetPrintJobConfig()
    {
        try
        {
            using var key = OpenReadKey(PrintJobConfigValueName);
            if (key != null)
            {
                // A missing value and an empty string both lead to the default config further
                // down.
                var configJson = key.GetValue(PrintJobConfigValueName, string.Empty)?.ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(configJson))
                {
                    // Malformed JSON throws and falls to the default; the literal JSON "null"
                    // deserializes to null and is returned as null despite the '!'.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<PrintJobMonitorConfig>(configJson)!;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler PrintJobConfig do Registry: {ex.Message}");
        }
        
        return new PrintJobMonitorConfig(); // Configuração padrão
    }

    /// <summary>
    /// Salva as configurações do monitor de jobs de impressão
    /// </summary>
    public static void SavePrintJobConfig(PrintJobMonitorConfig config)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            // Indented JSON is only for readability in the registry editor; the reader accepts
            // either form.
            string configJson = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
            key.SetValue(PrintJobConfigValueName, configJson);
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] PrintJobConfig salvo no Registry");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar PrintJobConfig: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Verifica se a varredura automática está habilitada
    /// </summary>
    public static bool IsAutoScanEnabled()
    {
        try
        {
            using var key = OpenReadKey(AutoScanValueName);
            if (key != null)
            {
                var value = key.GetValue(AutoScanValueName, 0);
                // Only the exact text "1" enables scanning; any other number or string counts as
                // disabled.
                return value?.ToString() == "1";
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler AutoScanEnabled do Registry: {ex.Message}");
        }
        
        return false; // Desabilitado por padrão
    }
    
    /// <summary>
    /// Salva a configuração de varredura automática
    /// </summary>
    public static void SaveAutoScanEnabled(bool enabled)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            key.SetValue(AutoScanValueName, enabled ? 1 : 0);
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] AutoScanEnabled salvo: {enabled}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar AutoScanEnabled: {ex.Message}");
        }
    }
    
    #region Configurações de Atualização
    
    /// <summary>
    /// Obtém a URL de verificação de atualizações
    /// </summary>
    public static string GetUpdateUrl()
    {
        try
        {
            using var key = OpenReadKey(UpdateUrlValueName);
            if (key != null)
            {
                // The default is returned only when the key exists and lacks the value; the catch
                // and no-key paths return the same default.
                var value = key.GetValue(UpdateUrlValueName, DefaultUpdateUrl);
                if (value != null)
                {
                    return value.ToString()!;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler UpdateUrl do Registry: {ex.Message}");
        }
        
        return DefaultUpdateUrl;
    }
    
    /// <summary>
    /// Obtém a URL do catálogo de modelos (padrão: a URL fixa de ModelManager)
    /// </summary>
    public static string GetModelsUrl()
    {
        try
        {
            using var key = OpenReadKey(ModelsUrlValueName);
            if (key != null)
            {
                var value = key.GetValue(ModelsUrlValueName, ModelManager.StaticJsonUrl);
                if (value != null)
                {
                    return value.ToString()!;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler ModelsUrl do Registry: {ex.Message}");
        }
        
        return ModelManager.StaticJsonUrl;
    }
    
    /// <summary>
    /// Salva a URL de verificação de atualizações
    /// </summary>
    public static void SaveUpdateUrl(string url)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            key.SetValue(UpdateUrlValueName, url);
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] UpdateUrl salvo: {url}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar UpdateUrl: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Obtém a versão instalada atual
    /// </summary>
    public static string? GetInstalledVersion()
    {
        try
        {
            using var key = OpenReadKey(InstalledVersionValueName);
            if (key != null)
            {
                var value = key.GetValue(InstalledVersionValueName);
                return value?.ToString();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler InstalledVersion do Registry: {ex.Message}");
        }
        
        return null;
    }
    
    /// <summary>
    /// Salva a versão instalada
    /// </summary>
    public static void SaveInstalledVersion(string version)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            key.SetValue(InstalledVersionValueName, version);
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] InstalledVersion salvo: {version}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar InstalledVersion: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Obtém informações da atualização pendente (se houver)
    /// </summary>
    public static string? GetPendingUpdate()
    {
        try
        {
            using var key = OpenReadKey(PendingUpdateValueName);
            if (key != null)
            {
                var value = key.GetValue(PendingUpdateValueName);
                return value?.ToString();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler PendingUpdate do Registry: {ex.Message}");
        }
        
        return null;
    }
    
    /// <summary>
    /// Salva informações de atualização pendente
    /// </summary>
    public static void SavePendingUpdate(string version)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            key.SetValue(PendingUpdateValueName, version);
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] PendingUpdate: {version}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar PendingUpdate: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Remove atualização pendente
    /// </summary>
    public static void ClearPendingUpdate()
    {
        try
        {
            using var key = OpenWriteKey();
            if (key != null)
            {
                // The false argument makes a missing value a no-op instead of an exception, so
                // clearing twice is harmless.
                key.DeleteValue(PendingUpdateValueName, false);
                System.Diagnostics.Debug.WriteLine("[RegistryConfig] PendingUpdate removido");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao remover PendingUpdate: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Verifica se a atualização automática está habilitada
    /// </summary>
    public static bool IsAutoUpdateEnabled()
    {
        try
        {
            using var key = OpenReadKey(AutoUpdateEnabledValueName);
            if (key != null)
            {
                var value = key.GetValue(AutoUpdateEnabledValueName, 1);
                // The reverse of IsAutoScanEnabled: only the exact text "0" disables, so any
                // unexpected value leaves updates enabled.
                return value?.ToString() != "0";
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler AutoUpdateEnabled do Registry: {ex.Message}");
        }
        
        return true; // Habilitado por padrão
    }
    
    /// <summary>
    /// Salva a configuração de atualização automática
    /// </summary>
    public static void SaveAutoUpdateEnabled(bool enabled)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            key.SetValue(AutoUpdateEnabledValueName, enabled ? 1 : 0);
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] AutoUpdateEnabled salvo: {enabled}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar AutoUpdateEnabled: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Obtém a última vez que verificou por atualizações
    /// </summary>
    public static DateTime? GetLastUpdateCheck()
    {
        try
        {
            using var key = OpenReadKey(LastUpdateCheckValueName);
            if (key != null)
            {
                var value = key.GetValue(LastUpdateCheckValueName);
                // Values that are not numeric read as "never checked" and give null.
                if (value != null && long.TryParse(value.ToString(), out long ticks))
                {
                    // Kind is Unspecified, so a time saved as local comes back with no UTC/local
                    // marker; a tick count outside the DateTime range throws and is caught as
                    // null.
                    return new DateTime(ticks);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao ler LastUpdateCheck do Registry: {ex.Message}");
        }
        
        return null;
    }
    
    /// <summary>
    /// Salva a data da última verificação de atualizações
    /// </summary>
    public static void SaveLastUpdateCheck(DateTime dateTime)
    {
        try
        {
            using var key = OpenWriteKey();
            if (key == null) return;
            
            // Only Ticks is kept, so DateTime.Kind is lost on the round trip.
            key.SetValue(LastUpdateCheckValueName, dateTime.Ticks.ToString());
            System.Diagnostics.Debug.WriteLine($"[RegistryConfig] LastUpdateCheck: {dateTime}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Erro ao salvar LastUpdateCheck: {ex.Message}");
        }
    }
    
    #endregion
}
