/*
 * Watches one printer's spooler queue on a background thread and raises one event when a job first
 * appears and another when it leaves the queue. The thread blocks on a Win32 change-notification
 * handle for job add, set and delete events. After each signal it lists the queue again and
 * compares it with the jobs held in _trackedJobs. Only the monitor thread touches that dictionary,
 * and both events are raised on that thread, so their handlers delay the next queue check. Start
 * does nothing while a monitor thread is still alive.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416

namespace ObneVia.Core.Printing
{
    /// <summary>
    /// Monitora todos os trabalhos de impressão de uma impressora específica.
    /// Detecta início e fim de cada job comparando a fila do spooler a cada mudança notificada.
    /// </summary>
    public class PrintJobMonitor
    {
        private readonly ILogger _logger;
        private readonly string _printerName;
        private Thread? _monitorThread;
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Jobs seen in the last queue listing, keyed by spooler job id. An id is added when it
        /// first appears and removed when a later listing no longer contains it.
        /// </summary>
        private readonly Dictionary<uint, PrintJobPayload> _trackedJobs = new();

        public event EventHandler<PrintJobPayload>? OnJobAdded;
        /// <summary>
        /// Carries the id with the payload captured when the job started; the payload is never
        /// refreshed, so it shows the job as first seen.
        /// </summary>
        public event EventHandler<(uint jobId, PrintJobPayload payload)>? OnJobCompleted;

        /// <summary>
        /// Free slot for the caller; the monitor itself never reads it.
        /// </summary>
        public object? Tag { get; set; }

        public PrintJobMonitor(string printerName, ILogger logger)
        {
            _printerName = printerName;
            _logger = logger;
        }

        /// <summary>
        /// A fatal error inside the loop is logged and ends the thread, after which Start can
        /// launch a new one with a fresh token source.
        /// </summary>
        public void Start()
        {
            if (_monitorThread != null && _monitorThread.IsAlive)
                return;

            _cancellationTokenSource = new CancellationTokenSource();
            _monitorThread = new Thread(() =>
            {
                try
                {
                    MonitorLoop(_cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[FATAL] Erro no monitor da impressora '{printer}'.", _printerName);
                }
            })
            {
                // Background, so a running monitor does not keep the process alive at shutdown.
                IsBackground = true
            };
            _monitorThread.Start();
        }

        public void Stop()
        {
            if (_monitorThread == null || !_monitorThread.IsAlive)
                return;

            _cancellationTokenSource?.Cancel();
            // The loop sees cancellation after its current wait of at most 2 seconds. If Join
            // still times out, the thread keeps running, and a later Start returns without
            // starting another.
            _monitorThread.Join(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Holds both native handles for its whole run and releases them in finally on every way
        /// out: cancellation, a failed open, or an exception from a queue check.
        /// </summary>
        private void MonitorLoop(CancellationToken token)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr hChange = IntPtr.Zero;

            try
            {
                // Abre a impressora
                if (!Win32PrintApi.OpenPrinter(_printerName, out hPrinter, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Registra para ser notificado de eventos de job nesta impressora
                hChange = Win32PrintApi.FindFirstPrinterChangeNotification(
                    hPrinter,
                    Win32PrintApi.PRINTER_CHANGE_ADD_JOB | Win32PrintApi.PRINTER_CHANGE_SET_JOB | Win32PrintApi.PRINTER_CHANGE_DELETE_JOB,
                    0,
                    IntPtr.Zero);

                // Throwing here still runs the finally, which closes the printer handle opened
                // just before.
                if (hChange == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                _logger.LogInformation("Monitor para a impressora '{printer}' iniciado. Aguardando trabalhos...", _printerName);

                // Captura inicial de jobs que já estejam na fila
                CheckSpoolerForChanges(hPrinter);

                // The initial check before this loop reports jobs already queued at startup as
                // added.
                while (!token.IsCancellationRequested)
                {
                    // Aguarda até 2s por mudanças. O uso do timeout permite cancelamento responsivo
                    uint waitResult = Win32PrintApi.WaitForSingleObject(hChange, 2000);

                    // On a timeout or any other result the loop only re-checks the token; only a
                    // signal triggers a queue check.
                    if (waitResult == Win32PrintApi.WAIT_OBJECT_0)
                    {
                        // The queue is listed first, and then FindNextPrinterChangeNotification
                        // resets the handle; without the reset it would stay signaled and the loop
                        // would spin.
                        CheckSpoolerForChanges(hPrinter);
                        Win32PrintApi.FindNextPrinterChangeNotification(hChange, out _, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
            finally
            {
                if (hChange != IntPtr.Zero) Win32PrintApi.FindClosePrinterChangeNotification(hChange);
                if (hPrinter != IntPtr.Zero) Win32PrintApi.ClosePrinter(hPrinter);
                _logger.LogInformation("Monitor para '{printer}' finalizado.", _printerName);
            }
        }

        /// <summary>
        /// Lists the current queue and raises OnJobAdded for untracked ids and OnJobCompleted for
        /// tracked ids no longer listed. Example: tracked {5, 7} and queue {7, 9} raise added for 9
        /// and completed for 5, leaving {7, 9}.
        /// </summary>
        private void CheckSpoolerForChanges(IntPtr printerHandle)
        {
            var currentJobsInQueue = new HashSet<uint>();
            IntPtr pJob = IntPtr.Zero;

            try
            {
                // Descobre tamanho do buffer
                Win32PrintApi.EnumJobs(printerHandle, 0, 100, Win32PrintApi.JOB_INFO_2_LEVEL, IntPtr.Zero, 0, out uint bytesNeeded, out _);
                
                // Both calls request at most 100 jobs starting at position 0. A zero size means an
                // empty queue: currentJobsInQueue stays empty, and every tracked job is reported
                // completed below.
                if (bytesNeeded > 0)
                {
                    pJob = Marshal.AllocHGlobal((int)bytesNeeded);
                    // If jobs were added between the two calls, the buffer is too small, the call
                    // fails, and the else branch runs.
                    if (Win32PrintApi.EnumJobs(printerHandle, 0, 100, Win32PrintApi.JOB_INFO_2_LEVEL, pJob, bytesNeeded, out uint _, out uint numberOfJobs))
                    {
                        IntPtr current = pJob;
                        for (int i = 0; i < numberOfJobs; i++)
                        {
                            // Copies one fixed-size record; its string pointers point into pJob,
                            // so they are read here, before the finally frees the buffer.
                            var jobInfo = (Win32PrintApi.JOB_INFO_2)Marshal.PtrToStructure(current, typeof(Win32PrintApi.JOB_INFO_2))!;
                            
                            currentJobsInQueue.Add(jobInfo.JobId);

                            // Se o job não está no dicionário, ele acabou de ser criado (START!)
                            if (!_trackedJobs.ContainsKey(jobInfo.JobId))
                            {
                                // PtrToStringUni copies each string into managed memory, so the
                                // payload stays valid after FreeHGlobal.
                                var payload = new PrintJobPayload
                                {
                                    JobId = jobInfo.JobId,
                                    PrinterName = Marshal.PtrToStringUni(jobInfo.pPrinterName),
                                    MachineName = Marshal.PtrToStringUni(jobInfo.pMachineName),
                                    UserName = Marshal.PtrToStringUni(jobInfo.pUserName),
                                    DocumentName = Marshal.PtrToStringUni(jobInfo.pDocument)
                                };
                                
                                // Tracked before the event is raised. An exception from a handler
                                // propagates out of the loop and ends the monitor thread.
                                _trackedJobs[jobInfo.JobId] = payload;
                                
                                // Notifica o serviço
                                OnJobAdded?.Invoke(this, payload);
                                
                                _logger.LogInformation("INÍCIO do Job #{jobId} ('{doc}') detectado.", jobInfo.JobId, payload.DocumentName);
                            }

                            // Records sit back to back, so the next one starts
                            // Marshal.SizeOf(JOB_INFO_2) bytes further on.
                            current = (IntPtr)(current.ToInt64() + Marshal.SizeOf(typeof(Win32PrintApi.JOB_INFO_2)));
                        }
                    }
                    else
                    {
                        // A fila mudou entre as duas chamadas (buffer pequeno): sem a lista atual, nenhum job é dado como concluído
                        return;
                    }
                }
            }
            finally
            {
                if (pJob != IntPtr.Zero)
                    Marshal.FreeHGlobal(pJob);
            }

            // Verifica quem estava na memória mas não está mais na fila do spooler (FIM DO JOB!)
            var completedJobs = _trackedJobs.Keys.Except(currentJobsInQueue).ToList();
            // The list was built before this loop because removing keys while enumerating the
            // dictionary's Keys would throw.
            foreach (var jobId in completedJobs)
            {
                if (_trackedJobs.TryGetValue(jobId, out var payload))
                {
                    // Notifica a conclusão do job
                    OnJobCompleted?.Invoke(this, (jobId, payload));
                    
                    _logger.LogInformation("FIM do Job #{jobId} detectado (removido da fila).", jobId);
                    _trackedJobs.Remove(jobId);
                }
            }
        }
    }
}
