using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace ObneVia.Core;

/// <summary>
/// Port 161 and UDP are fixed. Every method returns error text or a sentinel string instead of
/// throwing, and callers compare against those exact strings.
/// </summary>
public static class SnmpHelper
{
    // Método original para compatibilidade
    public static string Get(string ip, string oid)
    {
        try
        {
            // This call does not try v2, and it waits up to 6000 ms with a blocking call.
            var result = Messenger.Get(
                VersionCode.V1,
                new IPEndPoint(IPAddress.Parse(ip), 161),
                new OctetString("public"),
                new List<Variable> { new Variable(new ObjectIdentifier(oid)) },
                6000
            );
            
            // The returned data may be an SNMP exception marker such as noSuchObject, passed back
            // unchanged.
            if (result != null && result.Count > 0)
                return result[0].Data.ToString();
            else
                return "Erro: Sem resposta da impressora.";
        }
        catch (Exception ex)
        {
            return "Erro ao consultar SNMP: " + ex.Message;
        }
    }
    
    // Novo método simplificado
    public async static Task<string> GetAsync(string ip, string oid, int timeout = 4000)
    {
        try
        {
            // Primeiro tenta SNMPv2, depois v1 se falhar
            var result = await TryGetWithVersionAsync(ip, oid, VersionCode.V2, timeout);
            
            // "N/A" means the agent did answer, so it does not trigger the v1 retry; only "Erro"
            // or "Timeout" does.
            if (result == "Erro" || result == "Timeout")
            {
                result = await TryGetWithVersionAsync(ip, oid, VersionCode.V1, timeout);
            }
            
            return result;
        }
        catch (OperationCanceledException)
        {
            // The inner helper catches its own exceptions, so these catches only handle failures
            // outside it.
            return "Timeout";
        }
        catch (Exception)
        {
            return "Erro";
        }
    }
    
    private async static Task<string> TryGetWithVersionAsync(string ip, string oid, VersionCode version, int timeout)
    {
        try
        {
            // Each call gets its own timeout, so the v2-then-v1 retry can take up to twice the
            // timeout in total.
            using var cts = new System.Threading.CancellationTokenSource(timeout);
            
            var result = await Messenger.GetAsync(
                version,
                new IPEndPoint(IPAddress.Parse(ip), 161),
                new OctetString("public"),
                new List<Variable> { new Variable(new ObjectIdentifier(oid)) },
                cts.Token
            );
            
            if (result != null && result.Count > 0)
            {
                string data = result[0].Data.ToString();
                
                // Verificar se é uma resposta de "sem objeto"
                if (data == "noSuchObject" || data == "noSuchInstance" || string.IsNullOrWhiteSpace(data))
                    return "N/A";
                
                return data;
            }
            
            // An empty varbind list is treated the same as an absent object.
            return "N/A";
        }
        catch (OperationCanceledException)
        {
            return "Timeout";
        }
        catch (Exception)
        {
            return "Erro";
        }
    }
    
    // Novo método com condições de parada mais robustas
    public async static Task<string> GetDeviceSysName(string ipAddress, int timeout = 4000)
    {
        try
        {
            // Tenta SNMPv2
            string result = await TryGetWithVersionAsync(ipAddress, "1.3.6.1.2.1.1.5.0", VersionCode.V2, timeout);
            
            // Se falhar, tenta SNMPv1
            if (result == "Erro" || result == "Timeout" || result == "N/A")
            {
                // The v1 retry also runs on "N/A", unlike GetAsync, because some agents answer v2
                // with noSuchObject.
                result = await TryGetWithVersionAsync(ipAddress, "1.3.6.1.2.1.1.5.0", VersionCode.V1, timeout);
            }
            
            // Se ainda falhar, tenta com sys.descr
            if (result == "Erro" || result == "Timeout" || result == "N/A")
            {
                // The sysDescr fallback is tried with v2 only.
                result = await TryGetWithVersionAsync(ipAddress, "1.3.6.1.2.1.1.1.0", VersionCode.V2, timeout);
            }
            
            // Null means no name could be found, even though the return type is not marked
            // nullable.
            return (result == "Erro" || result == "Timeout" || result == "N/A") ? null : result;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Versão aprimorada do walk SNMP que exibe o progresso em tempo real
    /// </summary>
    public async static Task WalkWithProgressAdvancedAsync(
        string ip, 
        string community, 
        string startOidString, 
        int timeoutTotal, 
        VersionCode version, 
        Action<string> onDataReceived, 
        Action<string> onError,
        Action<int, string>? onProgress = null, // Novo parâmetro para progresso
        Action? onComplete = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // processedOids keeps a value from being reported twice when walks started at overlapping
        // OIDs return it again.
        List<Variable> resultsList = new List<Variable>();
        HashSet<string> processedOids = new HashSet<string>();
        
        // Timeout individual para cada tentativa (mais curto para detectar problemas mais rapidamente)
        int individualTimeout = Math.Min(3000, timeoutTotal / 80);
        
        int attemptCount = 0;
        int resultsCount = 0;
        int consecutiveFailures = 0;
        // Elapsed time is checked against the wall clock as well as the token, so the walk stops
        // at 95 % of timeoutTotal.
        DateTime startTime = DateTime.Now;
        bool anyDataReceived = false;
        
        // Criar cancelation token com timeout total
        var totalTimeoutCts = new System.Threading.CancellationTokenSource(timeoutTotal);
        // Cancelled by either the caller's token or timeoutTotal, whichever comes first.
        var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, totalTimeoutCts.Token);
        
        // Lista de OIDs importantes para a impressão
        string[] commonRootOids = new[] { 
            "1.3.6.1.2.1.1",      // System MIB
            "1.3.6.1.2.1.25.3.2.1", // Device identification
            "1.3.6.1.2.1.43.5",    // Printer MIB
            "1.3.6.1.4.1"          // Enterprise OIDs
        };
        
        try
        {
            // Validar OID inicial
            ObjectIdentifier startOid;
            try {
                startOid = new ObjectIdentifier(startOidString);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"OID inicial inválido '{startOidString}': {ex.Message}");
                return;
            }
            
            // Configurar endpoint
            IPEndPoint endpoint;
            try {
                endpoint = new IPEndPoint(IPAddress.Parse(ip), 161);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"Endereço IP inválido '{ip}': {ex.Message}");
                return;
            }
            
            // Iniciar walking
            string currentOid = startOidString;
            
            // Fazer walk com os dois protocolos
            VersionCode[] versionsToTry = new[] { version, version == VersionCode.V1 ? VersionCode.V2 : VersionCode.V1 };
            
            while (!linkedCts.Token.IsCancellationRequested)
            {
                attemptCount++;

                // Timeout total aproximado para garantir término do walk
                var currentElapsed = DateTime.Now - startTime;
                // Example: with timeoutTotal 120000 the loop stops on its own after 114000 ms.
                if (currentElapsed.TotalMilliseconds > timeoutTotal * 0.95)
                {
                    onProgress?.Invoke(resultsCount, "Tempo limite quase atingido, finalizando walk...");
                    break;
                }

                // Quebrar loop quando não houver dados por muito tempo (mais de 5 tentativas seguidas sem sucesso)
                if (consecutiveFailures >= 5)
                {
                    // Tentar o próximo OID raiz comum
                    string nextRootOid = GetNextRootOid(currentOid, commonRootOids);
                    // Null means the last root was reached, and the walk ends there.
                    if (nextRootOid != null)
                    {
                        onProgress?.Invoke(resultsCount, $"Muitas falhas, pulando para OID raiz: {nextRootOid}");
                        currentOid = nextRootOid;
                        consecutiveFailures = 0;
                        continue;
                    }
                    
                    // Se já tentou todos os OIDs raiz comuns, terminar
                    onProgress?.Invoke(resultsCount, $"Todos os OIDs raiz foram tentados, finalizando walk");
                    break;
                }
                
                // Reportar progresso
                onProgress?.Invoke(resultsCount, $"Tentativa {attemptCount} - OID atual: {currentOid}");
                
                // Tentar com cada versão SNMP
                bool successInThisAttempt = false;
                // Written from the Task.Run lambda as well as here; the value read after the
                // attempt is whichever write came last.
                string lastError = null;

                foreach (var versionToTry in versionsToTry)
                {
                    if (linkedCts.Token.IsCancellationRequested) break;
                    
                    try
                    {
                        // Lista para armazenar resultados temporários
                        var partialResults = new List<Variable>();
                        
                        // Mensagem sobre versão sendo usada
                        onProgress?.Invoke(resultsCount, $"Walk com SNMPv{(int)versionToTry} a partir de {currentOid}");
                        
                        // Executar o walk em thread separada para não bloquear
                        await Task.Run(() => 
                        {
                            try 
                            {
                                // Executar o walk com os parâmetros corretos
                                Messenger.Walk(
                                    versionToTry,
                                    endpoint,
                                    new OctetString(community),
                                    new ObjectIdentifier(currentOid),
                                    partialResults,  // Lista para armazenar resultados
                                    individualTimeout,
                                    WalkMode.WithinSubtree  // Modo de caminhada
                                );
                            }
                            catch (TimeoutException)
                            {
                                // Ignorar timeouts e continuar com os dados já obtidos
                            }
                            catch (Exception ex)
                            {
                                // Errors are caught inside the lambda, so the outer catches below
                                // do not see them and this attempt counts as "no results".
                                lastError = ex.Message;
                            }
                        }, linkedCts.Token);
                        
                        // Verificar se obtivemos resultados
                        if (partialResults.Count > 0)
                        {
                            successInThisAttempt = true;
                            anyDataReceived = true;
                            consecutiveFailures = 0;
                            
                            // Processar resultados obtidos
                            foreach (var result in partialResults)
                            {
                                string oidString = result.Id.ToString();
                                if (!processedOids.Contains(oidString))
                                {
                                    processedOids.Add(oidString);
                                    resultsList.Add(result);
                                    resultsCount++;
                                    
                                    // Enviar cada resultado individualmente via callback
                                    onDataReceived?.Invoke($"{oidString} = {result.Data}");
                                }
                            }
                            
                            // Atualizar OID para continuar do último encontrado
                            var lastOid = partialResults.Last().Id;
                            // Resumes just past the last returned OID by adding 1 to its last
                            // arc, e.g. 1.3.6.1.2.1.1.9 becomes 1.3.6.1.2.1.1.10.
                            currentOid = GetNextOid(lastOid);
                            
                            // Prioridade para próxima tentativa: usar mesmo protocolo
                            versionsToTry = new[] { versionToTry, versionToTry == VersionCode.V1 ? VersionCode.V2 : VersionCode.V1 };
                            break; // Sair do loop de versões quando obtemos sucesso
                        }
                        else
                        {
                            // Nenhum resultado obtido nesta tentativa: a outra versão tenta o mesmo OID
                            consecutiveFailures++;
                        }
                    }
                    catch (TimeoutException)
                    {
                        // Timeout na tentativa atual, avançar OID
                        currentOid = IncrementOid(currentOid);
                        consecutiveFailures++;
                        
                        // Mostrar progresso de tentativas
                        onProgress?.Invoke(resultsCount, $"Timeout no OID {currentOid}, tentando avançar");
                        
                        break; // Sair do loop de versões - tentar próximo OID
                    }
                    catch (Exception ex)
                    {
                        lastError = $"Erro no walk com SNMPv{(int)versionToTry}: {ex.Message}";
                        consecutiveFailures++;
                        // Continuar com próxima versão do SNMP
                    }
                }
                
                // Verificar se adquirimos algum dado apesar dos timeouts
                if (!successInThisAttempt)
                {
                    if (lastError != null)
                    {
                        onError?.Invoke(lastError);
                    }
                    
                    // Se não tivemos sucesso em nenhuma versão, avançar OID e tentar novamente
                    currentOid = IncrementOid(currentOid);
                    
                    // Mostrar OID raiz a cada 10 tentativas se não houver dados
                    if (!anyDataReceived && attemptCount > 10)
                    {
                        // Example: attempt 11 with 4 roots gives index 3, the enterprise root;
                        // from then on the choice rotates with attemptCount.
                        string rootOid = commonRootOids[attemptCount % commonRootOids.Length];
                        onProgress?.Invoke(0, $"Nenhum resultado, tentando OID raiz: {rootOid}");
                        currentOid = rootOid;
                    }
                }
                
                // Se tiver muitos resultados ou muitas tentativas desde o ultimo resultado, finalizar para evitar looping longo
                if (resultsCount > 5000 || (attemptCount > 50 && resultsCount < 50))
                {
                    onProgress?.Invoke(resultsCount, "Completando walk SNMP...");
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            onError?.Invoke($"Walk SNMP cancelado após {resultsCount} resultados");
        }
        catch (Exception ex)
        {
            onError?.Invoke($"Erro fatal no walk SNMP: {ex.Message}");
        }
        finally
        {
            // Limpar recursos de cancelamento
            totalTimeoutCts.Dispose();
            linkedCts.Dispose();
            
            // Reportar conclusão
            var elapsedTime = DateTime.Now - startTime;
            onProgress?.Invoke(resultsCount, $"Walk concluído - {resultsCount} OIDs em {elapsedTime.TotalSeconds:F1} segundos");
            
            onComplete?.Invoke();
        }
    }
    
    /// <summary>
    /// Obtém o próximo OID na sequência (para varrer subsistemas SNMP)
    /// </summary>
    private static string GetNextOid(ObjectIdentifier currentOid)
    {
        try 
        {
            // Tenta incrementar o último número do OID
            string[] parts = currentOid.ToString().Split('.');
            
            // A single-arc OID gets ".1" added rather than being incremented.
            if (parts.Length < 2)
            {
                // Se não conseguir decompor, apenas adiciona .1 ao final
                return currentOid + ".1";
            }
            
            // Incrementar o último número
            if (int.TryParse(parts[^1], out int lastNumber))
            {
                parts[^1] = (lastNumber + 1).ToString();
                return string.Join(".", parts);
            }
            
            // Se o último não for um número, apenas adiciona .0
            return currentOid + ".0";
        }
        catch
        {
            // Fallback seguro
            return currentOid + ".0";
        }
    }
    
    /// <summary>
    /// Incrementa um OID de forma segura, lidando com erros
    /// </summary>
    private static string IncrementOid(string currentOid)
    {
        try 
        {
            string[] parts = currentOid.Split('.');
            
            if (parts.Length < 2)
            {
                return currentOid + ".1";
            }
            
            // Incrementar o último número de forma estrategica
            if (int.TryParse(parts[^1], out int lastNumber))
            {
                // Steps by 10, so an OID whose last arc is between the old and new values is
                // skipped and never queried.
                parts[^1] = (lastNumber + 10).ToString();  // Pular algumas unidades para ser mais rápido
                return string.Join(".", parts);
            }
            
            // Se o último não for um número, avançar o penúltimo e zerar o último
            if (parts.Length >= 3 && int.TryParse(parts[^2], out int parentNumber))
            {
                parts[^2] = (parentNumber + 1).ToString();
                parts[^1] = "0";
                return string.Join(".", parts);
            }
            
            // Caso contrário, adicionar .0
            return currentOid + ".0";
        }
        catch
        {
            return currentOid + ".0";
        }
    }
    
    /// <summary>
    /// Obtém o próximo OID raiz comum a tentar
    /// </summary>
    private static string GetNextRootOid(string currentOid, string[] rootOids)
    {
        // Tenta encontrar em qual familia de OID está o atual
        string currentRootOid = rootOids.FirstOrDefault(r => currentOid.StartsWith(r));
        
        if (currentRootOid != null)
        {
            int currentIndex = Array.IndexOf(rootOids, currentRootOid);
            
            // Se não for o último da lista, tenta o próximo
            if (currentIndex < rootOids.Length - 1)
            {
                return rootOids[currentIndex + 1];
            }
            
            // Se for o último, retorna null para finalizar
            return null;
        }
        
        // Se não estiver em nenhuma família conhecida, começa pela primeira
        return rootOids[0];
    }
    
    // MÉTODO WALK WITHPROGRESS ATUALIZADO PARA USAR A NOVA VERSÃO
    public static void WalkWithProgress(
        string ip,  // Mantido como string para compatibilidade com NetworkScanner
        string community, 
        string startOidString, 
        int timeoutTotal, 
        VersionCode version, 
        Action<string> onDataReceived, 
        Action<string> onError, 
        Action onComplete)
    {
        // Redirecionar para o método otimizado
        _ = WalkWithProgressAdvancedAsync(
            ip,
            community,
            startOidString,
            timeoutTotal,
            version,
            onDataReceived,
            onError,
            (count, message) => {
                // Mantemos compatibilidade com a assinatura original do método
            },
            onComplete);
    }

    public static string Walk(string ip, string startOid = "1.3.6.1", int timeout = 120000)
    {
        List<Variable> list = new List<Variable>();
        
        try
        {
            Messenger.Walk(VersionCode.V1, new IPEndPoint(IPAddress.Parse(ip), 161), new OctetString("public"), new ObjectIdentifier(startOid), list, timeout, WalkMode.WithinSubtree);
        }
        catch (Exception ex)
        {
            return "Erro ao executar SNMP Walk: " + ex.Message;
        }
        
        // An empty walk is reported as a readable message rather than an empty string.
        if (list.Count == 0)
            return "Nenhum resultado obtido. Verifique o IP, a comunidade SNMP e se a impressora está online.";
        
        return string.Join("\n", list.Select(v => $"{v.Id} = {v.Data}"));
    }
}
