/*
 * Builds and runs the Windows service host, always registering the auto-update, config and SNMP
 * workers and adding the print-job worker only when the registry config enables it. Logs go to a
 * file under the common application data folder, with a {Date} token in its name. If building or
 * running the host fails, the error is written to the event log and rethrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using ObneVia.Service;

try
{
    var host = Host.CreateDefaultBuilder(args)
        .UseWindowsService()
        .ConfigureLogging(logging => logging.AddFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObneVia", "Logs", "ObneViaService-{Date}.log")))
        .ConfigureServices(services =>
        {
            services.AddHostedService<AutoUpdateWorker>();
            services.AddHostedService<ConfigUpdateWorker>();
            services.AddHostedService<SnmpWorker>();
            
            // Registra PrintJobWorker apenas se estiver habilitado
            try
            {
                // The config is read once while services are registered, so a change to the
                // print-job setting takes effect only after a restart; if the read fails, the
                // worker is not registered and a warning is logged.
                var printJobConfig = ObneVia.Core.RegistryConfig.GetPrintJobConfig();
                if (printJobConfig.IsEnabled)
                {
                    services.AddHostedService<PrintJobWorker>();
                }
            }
            catch (Exception ex)
            {
                // Se não conseguir ler config, não registra
                try
                {
                    System.Diagnostics.EventLog.WriteEntry(
                        "ObneViaService",
                        $"Erro ao ler PrintJobConfig: {ex.Message}",
                        System.Diagnostics.EventLogEntryType.Warning
                    );
                }
                catch { }
            }
        })
        .Build();

    await host.RunAsync();
}
catch (Exception ex)
{
    // Log de erro crítico antes de falhar
    try
    {
        // If writing under the ObneViaService source fails, the message goes to the Application
        // log instead; throw then rethrows the original exception in either case.
        EventLog.WriteEntry(
            "ObneViaService", 
            $"Falha crítica ao iniciar o serviço: {ex}", 
            EventLogEntryType.Error);
    }
    catch 
    { 
        try
        {
            // Em caso de falha total, escreve no Application Log
            EventLog.WriteEntry(
                "Application", 
                $"ObneVia - Falha crítica ao iniciar: {ex}", 
                EventLogEntryType.Error);
        }
        catch { }
    }
    throw;
}
