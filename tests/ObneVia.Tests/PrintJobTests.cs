/*
 * These tests drive print-job billing from a job file in a queue's spool folder to the JSON that
 * PrintJobWorker posts to a local HttpListener standing in for the billing API. The worker reads
 * the test printer's page counter before and after the job. The test edits the state file behind
 * that counter between the two reads, so the change it writes becomes the billed page count. The
 * state file and spool folder are restored in finally blocks. A second test runs PrintJobMonitor
 * alone and checks that it raises OnJobAdded for job files already in the folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using ObneVia.Core;
using ObneVia.Core.Printing;
using ObneVia.Service;
using Xunit;

namespace ObneVia.Tests
{
    // Bilhetagem pelo spooler substituto (stubs/winspool) e pela HP de teste (10.77.0.5): roda só dentro do namespace.
    public class PrintJobTests
    {
        /// <summary>
        /// The state file is shared by every test that talks to the test printer, so each change is
        /// undone in finally, and the assembly disables parallel runs.
        /// </summary>
        private static readonly string Estado = "/run/obnevia/hp-m404dn/estado.txt";
        /// <summary>
        /// This is the prefix of the counter line in the state file. The trailing space is part of
        /// the prefix, so Substring after its length leaves only the digits.
        /// </summary>
        private const string LinhaContador = "1.3.6.1.2.1.43.10.2.1.4.1.1 counter ";

        /// <summary>
        /// Each case gives the change written to the counter, the pages expected in the post, and
        /// whether the job ends before the before-reading comes back. For example, a counter of
        /// 1000 becomes 1007 for 7 pages, or 997 for -3, which is billed as 0.
        /// </summary>
        [Theory]
        [InlineData(7, 7, false)]
        [InlineData(-3, 0, false)] // contador que diminuiu é cobrado como 0
        [InlineData(0, 0, true)] // job curto: termina enquanto a leitura "antes" ainda não voltou
        public async Task JobNaFila_EnviaPaginasDoContador(int variacao, int paginasEsperadas, bool curto)
        {
            // A GUID makes the queue name unique on each run, so folders and saved config from
            // earlier runs never match. The name also contains a space.
            var fila = "Teste " + Guid.NewGuid().ToString("N");
            // This must be the same folder that the monitor watches for this queue name, as the
            // second test shows.
            var pastaFila = Path.Combine(Environment.GetEnvironmentVariable("OBNEVIA_SPOOL_DIR") ?? "/tmp/obnevia-spool", fila);
            // Ambiente points the registry at a temporary folder, so the billing config saved
            // below goes there and is removed on dispose.
            using var amb = new Ambiente();
            // Job curto: um agente no loopback repassa cada pedido à HP depois de 2 s
            using var agente = curto ? new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 161)) : null;
            if (curto)
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        var pedido = await agente.ReceiveAsync();
                        await Task.Delay(2000);
                        // A new client per request reads its reply on its own port, so replies to
                        // different requests cannot be swapped.
                        using var hp = new UdpClient();
                        await hp.SendAsync(pedido.Buffer, pedido.Buffer.Length, new IPEndPoint(IPAddress.Parse("10.77.0.5"), 161));
                        var resposta = await hp.ReceiveAsync();
                        await agente.SendAsync(resposta.Buffer, resposta.Buffer.Length, pedido.RemoteEndPoint);
                    }
                });
            // This snapshot is taken before any change. It is both the base for the new counter
            // value and the content restored in finally.
            var estadoAntes = File.ReadAllText(Estado);
            // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
            // that HttpListener can take the same port.
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            using var api = new HttpListener();
            // The logger keeps every message, so the test can wait for a specific log line instead
            // of a fixed delay.
            var log = new LogTeste<PrintJobWorker>();
            var worker = new PrintJobWorker(log);
            Directory.CreateDirectory(pastaFila);
            try
            {
                api.Prefixes.Add($"http://127.0.0.1:{porta}/");
                api.Start();
                // Billing is enabled with the API URL pointing at the local listener. The queue
                // maps to the relay address in the short case and to the printer otherwise, so
                // only the short case goes through the delay.
                RegistryConfig.SavePrintJobConfig(new PrintJobMonitorConfig
                {
                    IsEnabled = true,
                    ApiUrl = $"http://127.0.0.1:{porta}/bilhetagem",
                    ClientIdentifier = "cliente-teste",
                    PrintersToBill = { new BilledPrinter { QueueName = fila, IpAddress = curto ? "127.0.0.2" : "10.77.0.5", SerialNumber = "PHBQB04040" } }
                });
                // The job is written under a temporary name and then renamed, so the monitor never
                // sees a half-written file. The final name, 42, is the job id, and the lines are
                // user, machine and document, as the asserts below expect.
                File.WriteAllText(Path.Combine(pastaFila, "tmp"), "maria\nPC-01\nrelatorio.pdf\n");
                File.Move(Path.Combine(pastaFila, "tmp"), Path.Combine(pastaFila, "42"));
                await worker.StartAsync(CancellationToken.None);
                // Normally the test waits until the before-reading is logged. In the short case
                // that reading is still held by the relay, so it waits for the start message
                // instead. Esperar does not throw on timeout, and a missing message only shows up
                // later as a failed wait for the post.
                await Ambiente.Esperar(() => log.Tem(curto ? "INICIADO" : "Contador ANTES"), 30);

                // The test finds the counter line, parses its number and writes it back shifted by
                // the variation. For example, "counter 1000" with -3 becomes "counter 997".
                var linha = estadoAntes.Split('\n').First(s => s.StartsWith(LinhaContador));
                var contador = long.Parse(linha.Substring(LinhaContador.Length));
                File.WriteAllText(Estado, estadoAntes.Replace(linha, LinhaContador + (contador + variacao)));
                // Deleting the job file ends the job, which leads the worker to take the
                // after-reading and post the result.
                File.Delete(Path.Combine(pastaFila, "42"));

                // WaitAsync throws TimeoutException if no request arrives within 30 s, which fails
                // the test.
                var ctx = await api.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
                var payload = JObject.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                // Closing the response lets the worker's HTTP call complete.
                ctx.Response.Close();

                Assert.Equal("POST", ctx.Request.HttpMethod);
                Assert.Equal(paginasEsperadas, (int)payload["PageCount"]);
                Assert.Equal(42, (int)payload["JobId"]);
                Assert.Equal("maria", (string)payload["UserName"]);
                Assert.Equal("PC-01", (string)payload["MachineName"]);
                Assert.Equal(fila, (string)payload["PrinterName"]);
                Assert.Equal("relatorio.pdf", (string)payload["DocumentName"]);
                Assert.Equal("PHBQB04040", (string)payload["SerialNumber"]);
                Assert.Equal("cliente-teste", (string)payload["ClientIdentifier"]);
            }
            finally
            {
                // The worker is stopped before the state file is restored, so it cannot read a
                // half-restored counter.
                await worker.StopAsync(CancellationToken.None);
                File.WriteAllText(Estado, estadoAntes);
                Directory.Delete(pastaFila, true);
            }
        }

        [Fact]
        public async Task Monitor_VariosJobsNaFila_LeCadaUm()
        {
            var fila = "Teste " + Guid.NewGuid().ToString("N");
            var pastaFila = Path.Combine(Environment.GetEnvironmentVariable("OBNEVIA_SPOOL_DIR") ?? "/tmp/obnevia-spool", fila);
            Directory.CreateDirectory(pastaFila);
            // Both job files exist before Start, so the monitor must report jobs already in the
            // folder, not only new ones.
            File.WriteAllText(Path.Combine(pastaFila, "7"), "ana\nPC-02\na.pdf\n");
            File.WriteAllText(Path.Combine(pastaFila, "8"), "rui\nPC-03\nb.pdf\n");
            var jobs = new ConcurrentQueue<PrintJobPayload>();
            var monitor = new PrintJobMonitor(fila, new LogTeste<PrintJobMonitor>());
            // The event may be raised from another thread, which is why the jobs go into a
            // ConcurrentQueue.
            monitor.OnJobAdded += (s, p) => jobs.Enqueue(p);
            try
            {
                monitor.Start();
                await Ambiente.Esperar(() => jobs.Count >= 2, 10);
            }
            finally { monitor.Stop(); Directory.Delete(pastaFila, true); }
            // The expected order is job 7 and then job 8, each given as id, user and document.
            Assert.Equal(new[] { "7 ana a.pdf", "8 rui b.pdf" }, jobs.Select(j => $"{j.JobId} {j.UserName} {j.DocumentName}"));
        }
    }
}
