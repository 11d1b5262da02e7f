/*
 * Shared fixtures and service-level tests run against the test printers and test API. Ambiente
 * isolates each test. It saves and removes the data files, writes only the given printers, points
 * MONO_REGISTRY_PATH at a temporary registry seeded with the API URLs, and records how long the
 * posts log already is, so Posts returns only this test's posts. Dispose restores all of that.
 * Tests start a worker or the whole service process, poll with Esperar until the expected posts or
 * log lines appear, and then assert on posts, saved printers or registry XML. Some tests call
 * private worker methods through reflection to run a single step without the workers' timers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneVia.Core;
using ObneVia.Core.AutoUpdate;
using ObneVia.Service;
using Xunit;

// Os testes mexem em estado do processo e da máquina (MONO_REGISTRY_PATH, /usr/share/ObneViaApp,
// arquivos das impressoras de teste): rodam um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObneVia.Tests
{
    // Registro numa pasta temporária (no formato do Mono, apontando para a API de teste), impressoras e
    // faixas salvas guardadas e devolvidas no fim, e os POSTs que a API de teste (stubs/api) recebeu.
    internal sealed class Ambiente : IDisposable
    {
        /// <summary>
        /// This is the runtime root of the test environment, overridable through OBNEVIA_RUN. The
        /// test API files and the cmd log live under it.
        /// </summary>
        public static readonly string Run = Environment.GetEnvironmentVariable("OBNEVIA_RUN") ?? "/run/obnevia";
        public static readonly string Api = Path.Combine(Run, "api");
        /// <summary>
        /// This is the same data folder that the code under test reads, since ServiceTests builds
        /// the same path for the printers file.
        /// </summary>
        private static readonly string Dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObneViaApp");
        private static readonly string[] Arquivos = { "impressoras_salvas.json", "network_scan_config.json" };
        /// <summary>
        /// Maps each data file to its earlier content, or to null if it did not exist, so Dispose
        /// knows whether to rewrite or delete it.
        /// </summary>
        private readonly Dictionary<string, string> _antes = new();
        /// <summary>
        /// The field initializer runs before the constructor changes the variable, so the outer
        /// value is captured.
        /// </summary>
        private readonly string _registroAntes = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
        /// <summary>
        /// This is the byte offset into the posts log at construction. Posts seeks past it to skip
        /// posts from earlier tests.
        /// </summary>
        private readonly long _inicioPosts;
        /// <summary>
        /// Each instance gets its own temporary registry folder, which Dispose deletes.
        /// </summary>
        public readonly string Registro = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// This is where the Mono registry keeps the values of the machine key the code reads. The
        /// constructor seeds it and Registro_LeEGravaNosArquivosDoMono inspects it.
        /// </summary>
        public string ValuesXml => Path.Combine(Registro, "LocalMachine/software/lorrerel/obnevia/values.xml");

        public Ambiente(params MonitoredPrinter[] impressoras)
        {
            // Numa máquina nova a pasta de dados ainda não existe (como o PersistenceManager, cria antes)
            Directory.CreateDirectory(Dados);
            // Every file is snapshotted and then deleted, so state from the machine or from
            // earlier tests cannot leak into this one.
            foreach (var a in Arquivos.Select(a => Path.Combine(Dados, a)))
            {
                _antes[a] = File.Exists(a) ? File.ReadAllText(a) : null;
                File.Delete(a);
            }
            // Only the printers passed in are saved, so a test starts from exactly that list.
            PersistenceManager.SavePrinters(impressoras.ToList());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registro);
            // The key folder must exist before values.xml can be written into it.
            Directory.CreateDirectory(Path.GetDirectoryName(ValuesXml));
            // Como o Mono grava (quebra de linha entre os atributos)
            File.WriteAllText(ValuesXml, "<values>\n<value name=\"ApiUrl\"\ntype=\"string\">http://api.teste.br/empresa-exemplo/receberInfos</value>\n" +
                "<value name=\"ModelsUrl\"\ntype=\"string\">http://api.teste.br:8080/modelos.json</value>\n" +
                "<value name=\"UpdateUrl\"\ntype=\"string\">http://api.teste.br:8080/update-info.json</value>\n</values>\n");
            // A missing log counts as offset 0, so every later line belongs to this test.
            var log = Path.Combine(Api, "posts.log");
            _inicioPosts = File.Exists(log) ? new FileInfo(log).Length : 0;
        }

        /// <summary>
        /// FileShare.ReadWrite allows reading while the test API is still appending. OpenOrCreate
        /// turns a missing log into an empty list.
        /// </summary>
        public List<JObject> Posts()
        {
            using var f = new FileStream(Path.Combine(Api, "posts.log"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            f.Seek(_inicioPosts, SeekOrigin.Begin);
            // Each line is split at its first two spaces, and only the third part is parsed as
            // JSON. For example, "a b {\"x\":1}" yields {"x":1}.
            return new StreamReader(f).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => JObject.Parse(l.Split(' ', 3)[2])).ToList();
        }

        /// <summary>
        /// Polls every 500 ms until the condition holds or the time runs out, 150 s by default. It
        /// never throws, so callers must assert on the state afterwards.
        /// </summary>
        public static async Task Esperar(Func<bool> pronto, int segundos = 150)
        {
            var fim = DateTime.Now.AddSeconds(segundos);
            while (!pronto() && DateTime.Now < fim) await Task.Delay(500);
        }

        /// <summary>
        /// Returns the last post for the address, so a later cycle overrides an earlier one, or
        /// null if none arrived.
        /// </summary>
        public JObject PostDe(string ip) => Posts().LastOrDefault(p => (string)p["IpAddress"] == ip);

        /// <summary>
        /// Builds a saved printer whose IP history already holds its own address. Changing ip
        /// without changing serie gives a saved entry at an old address for the same device.
        /// </summary>
        public static MonitoredPrinter Hp(string ip = "10.77.0.5", string serie = "PHBQB04040") =>
            new() { IpAddress = ip, ModelName = "HP LaserJet Pro M404dn", Brand = "HP", SerialNumber = serie, IpHistory = { ip } };

        /// <summary>
        /// Restores files from the snapshot, deleting those that did not exist, then puts back the
        /// registry variable and removes the temporary registry.
        /// </summary>
        public void Dispose()
        {
            foreach (var (a, texto) in _antes)
                if (texto == null) File.Delete(a); else File.WriteAllText(a, texto);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _registroAntes);
            Directory.Delete(Registro, true);
        }
    }

    /// <summary>
    /// This logger keeps every formatted message in a thread-safe queue. IsEnabled is always true
    /// so that no level is skipped, and scopes are ignored.
    /// </summary>
    internal sealed class LogTeste<T> : ILogger<T>
    {
        public readonly ConcurrentQueue<string> Linhas = new();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel l, EventId e, TState state, Exception ex, Func<TState, Exception, string> f) => Linhas.Enqueue(f(state, ex));
        public bool Tem(string trecho) => Linhas.Any(l => l.Contains(trecho));
    }

    // Serviço contra as impressoras de teste e a API de teste: roda só dentro do namespace (stubs/env.sh run).
    public class ServiceTests
    {
        /// <summary>
        /// Runs the built service as a child process with the temporary registry, collects its
        /// stdout and waits up to 60 s for every start marker. When billing is enabled, it also
        /// waits for the billing worker's marker.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task S1_ServicoSobeComSeusWorkers_BilhetagemSoSeHabilitada(bool bilhetagem)
        {
            using var amb = new Ambiente();
            // The config must be saved before the process starts, so the service reads it at
            // startup.
            if (bilhetagem) RegistryConfig.SavePrintJobConfig(new PrintJobMonitorConfig { IsEnabled = true });
            var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObneVia", "Logs");
            // Starting one second early keeps a log file written right at launch from looking
            // older than the run because of timestamp resolution.
            var inicio = DateTime.Now.AddSeconds(-1);
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ObneViaService.dll")) { RedirectStandardOutput = true };
            psi.Environment["MONO_REGISTRY_PATH"] = amb.Registro;
            var saida = new ConcurrentQueue<string>();
            using var servico = new Process { StartInfo = psi };
            // A null Data marks the end of the stream and is skipped.
            servico.OutputDataReceived += (s, e) => { if (e.Data != null) saida.Enqueue(e.Data); };
            string[] marcas = { "Application started", "Monitoramento de Impressoras iniciado", "atualização de configurações iniciado", "atualização automática iniciado" };
            Func<string, bool> tem = m => saida.Any(l => l.Contains(m));
            try
            {
                servico.Start();
                servico.BeginOutputReadLine();
                await Ambiente.Esperar(() => marcas.All(tem) && (!bilhetagem || tem("PrintJobWorker) iniciado")), 60);
            }
            finally { servico.Kill(true); }

            Assert.All(marcas, m => Assert.True(tem(m), m));
            // Checked both ways: the billing worker starts only when enabled.
            Assert.Equal(bilhetagem, tem("PrintJobWorker) iniciado"));
            // At least one log file must have been written during this run, not just left over
            // from before.
            Assert.Contains(Directory.GetFiles(logs, "ObneViaService-*.log"), f => File.GetLastWriteTime(f) >= inicio);
        }

        [Fact]
        public async Task S2_Ciclo_EnviaDados_AchaImpressoraMovidaPelaSerie_ReportaOffline()
        {
            // There are three saved printers. One is at its right address. One has the test
            // printer's serial at an address where nothing answers, so it must be found by serial.
            // One has a serial that no device has, so it must be reported offline.
            var pantum = new MonitoredPrinter { IpAddress = "10.77.0.20", ModelName = "Pantum BM5100ADW", Brand = "Pantum", SerialNumber = "CC5B100123" };
            using var amb = new Ambiente(pantum, Ambiente.Hp("10.77.0.99"), Ambiente.Hp("10.77.0.98", "SERIE-SUMIDA"));
            var worker = new SnmpWorker(new LogTeste<SnmpWorker>());
            await worker.StartAsync(CancellationToken.None);
            // The wait ends when posts exist for the right address, the address where the moved
            // printer really is, and the offline one.
            try { await Ambiente.Esperar(() => new[] { "10.77.0.20", "10.77.0.5", "10.77.0.98" }.All(ip => amb.PostDe(ip) != null)); }
            finally { await worker.StopAsync(CancellationToken.None); }

            var p = amb.PostDe("10.77.0.20");
            Assert.Equal("CC5B100123", (string)p["NumeroSerie"]);
            Assert.True((bool)p["HasHttpValues"]);
            Assert.Equal("4321", (string)p["ContadorPaginasGeral"]);
            var hp = amb.PostDe("10.77.0.5");
            Assert.Equal("HP", (string)hp["Brand"]);
            Assert.Equal("PHBQB04040", (string)hp["NumeroSerie"]);
            Assert.True(long.TryParse((string)hp["ContadorPaginasGeral"], out _));
            // The moved printer's post flags the address change and carries the saved address as
            // the original.
            Assert.True((bool)hp["IpWasChanged"]);
            Assert.Equal("10.77.0.99", (string)hp["OriginalIpAddress"]);
            Assert.Equal("N/A - Impressora Offline", (string)amb.PostDe("10.77.0.98")["Modelo"]);
            // The saved list is updated to the address where the serial was found.
            Assert.Contains(PersistenceManager.LoadPrinters(), s => s.SerialNumber == "PHBQB04040" && s.IpAddress == "10.77.0.5");
        }

        [Theory]
        [InlineData(false, new[] { "10.77.0.20", "10.77.0.5" })]
        [InlineData(true, new[] { "10.77.0.20" })]
        public async Task S3_VarreduraAutomatica_SalvaEEnviaAsEncontradas(bool faixa, string[] esperados)
        {
            using var amb = new Ambiente();
            // Auto-scan is turned on in the temporary registry before the worker starts, so its
            // first cycle scans.
            RegistryConfig.SaveAutoScanEnabled(true);
            // Without a custom range both test printers are found. With a range that spans only
            // one of them, only that one is found.
            if (faixa)
                PersistenceManager.SaveNetworkScanConfig(new NetworkScanConfig { UseCustomRanges = true, CustomRanges = { new NetworkRange { StartIP = "10.77.0.15", EndIP = "10.77.0.25" } } });
            var worker = new SnmpWorker(new LogTeste<SnmpWorker>());
            await worker.StartAsync(CancellationToken.None);
            try { await Ambiente.Esperar(() => esperados.All(ip => amb.PostDe(ip) != null)); }
            finally { await worker.StopAsync(CancellationToken.None); }

            Assert.All(esperados, ip => Assert.NotNull(amb.PostDe(ip)));
            // Sorting both sides means the saved list must contain exactly the found printers, in
            // any order and with no extras.
            Assert.Equal(esperados.OrderBy(i => i), PersistenceManager.LoadPrinters().Select(s => s.IpAddress).OrderBy(i => i));
        }

        [Fact]
        public async Task S3_VarreduraAutomatica_NaoDuplicaImpressoraQueMudouDeIp()
        {
            // The printer is saved at an old address, and the custom range covers its new one. The
            // scan must update that entry rather than add a second printer with the same serial.
            using var amb = new Ambiente(Ambiente.Hp("10.77.0.99"));
            RegistryConfig.SaveAutoScanEnabled(true);
            PersistenceManager.SaveNetworkScanConfig(new NetworkScanConfig { UseCustomRanges = true, CustomRanges = { new NetworkRange { StartIP = "10.77.0.1", EndIP = "10.77.0.9" } } });
            var log = new LogTeste<SnmpWorker>();
            var worker = new SnmpWorker(log);
            await worker.StartAsync(CancellationToken.None);
            // Waiting for the end of one full cycle ensures the scan and the check of saved
            // printers have both run.
            try { await Ambiente.Esperar(() => log.Tem("Ciclo de verificação concluído")); }
            finally { await worker.StopAsync(CancellationToken.None); }

            var salva = Assert.Single(PersistenceManager.LoadPrinters());
            Assert.Equal(("10.77.0.5", "PHBQB04040"), (salva.IpAddress, salva.SerialNumber));
        }

        /// <summary>
        /// Drops an update file with the novas_configuracoes, tipo and dados fields into the test
        /// API folder. It then calls the private CheckForConfigurationUpdates through reflection on
        /// a new worker, so exactly one check runs without the worker's timer. A GUID file name
        /// keeps updates from overwriting each other. If the method is renamed, GetMethod returns
        /// null and the call throws.
        /// </summary>
        private static Task VerificarConfiguracoes(object dados, string tipo)
        {
            Directory.CreateDirectory(Path.Combine(Ambiente.Api, "atualizacoes"));
            File.WriteAllText(Path.Combine(Ambiente.Api, "atualizacoes", Guid.NewGuid() + ".json"),
                JsonConvert.SerializeObject(new { novas_configuracoes = "sim", tipo, dados }));
            var checar = typeof(ConfigUpdateWorker).GetMethod("CheckForConfigurationUpdates", BindingFlags.NonPublic | BindingFlags.Instance);
            return (Task)checar.Invoke(new ConfigUpdateWorker(new LogTeste<ConfigUpdateWorker>()), new object[] { CancellationToken.None });
        }

        [Fact]
        public async Task S4_AddNew_SalvaEProcessaNaHora()
        {
            using var amb = new Ambiente();
            var log = new LogTeste<SnmpWorker>();
            var worker = new SnmpWorker(log);
            await worker.StartAsync(CancellationToken.None);
            try
            {
                // Waiting for the first cycle to finish separates the add from the worker's
                // startup work.
                await Ambiente.Esperar(() => log.Tem("Ciclo de verificação concluído"), 60);
                await VerificarConfiguracoes(new { ip_printer = "10.77.0.5", modelname = "HP LaserJet Pro M404dn" }, "add_new");
                // The printer must be saved as soon as the check returns, not on a later cycle.
                Assert.Contains(PersistenceManager.LoadPrinters(), s => s.IpAddress == "10.77.0.5" && s.ModelName == "HP LaserJet Pro M404dn");
                await Ambiente.Esperar(() => amb.PostDe("10.77.0.5") != null, 60);
            }
            finally { await worker.StopAsync(CancellationToken.None); }
            // The update gave only address and model, so the serial in the post must have been
            // read from the device.
            Assert.Equal("PHBQB04040", (string)amb.PostDe("10.77.0.5")["NumeroSerie"]);
        }

        /// <summary>
        /// The cases cover moving the saved printer's address, changing its model, and a change_ip
        /// without newIP that leaves it as it was. The dados strings use single-quoted JSON, which
        /// JObject.Parse accepts.
        /// </summary>
        [Theory]
        [InlineData("change_ip", "{serialNumber:'PHBQB04040',newIP:'10.77.0.21'}", "10.77.0.21", "HP LaserJet Pro M404dn")]
        [InlineData("change_model", "{serialNumber:'PHBQB04040',newModel:'HP LaserJet Pro MFP M428fdw'}", "10.77.0.5", "HP LaserJet Pro MFP M428fdw")]
        [InlineData("change_ip", "{serialNumber:'PHBQB04040'}", "10.77.0.5", "HP LaserJet Pro M404dn")] // sem newIP: nada muda
        public async Task S4_AtualizacaoDeConfiguracao_AlteraImpressoraSalva(string tipo, string dados, string ip, string modelo)
        {
            using var amb = new Ambiente(Ambiente.Hp());
            await VerificarConfiguracoes(JObject.Parse(dados), tipo);
            var salva = Assert.Single(PersistenceManager.LoadPrinters());
            Assert.Equal((ip, modelo), (salva.IpAddress, salva.ModelName));
        }

        [Fact]
        public async Task S4_ArquivoDeImpressorasIlegivel_NaoESobrescrito()
        {
            using var amb = new Ambiente();
            var arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObneViaApp", "impressoras_salvas.json");
            // The printers file holds truncated JSON. Adding a printer must leave it byte for byte
            // as it was instead of replacing it.
            File.WriteAllText(arquivo, "[{\"IpAddress\": \"10.77.0.5\",");
            await VerificarConfiguracoes(new { ip_printer = "10.77.0.20", modelname = "Pantum BM5100ADW" }, "add_new");
            Assert.Equal("[{\"IpAddress\": \"10.77.0.5\",", File.ReadAllText(arquivo));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task S5_AutoUpdate_BaixaConfereHashEAplica(bool hashCerto)
        {
            using var amb = new Ambiente();
            var instalador = Path.Combine(Ambiente.Api, "instalador-teste.exe");
            var info = Path.Combine(Ambiente.Api, "update-info.json");
            var cmdLog = Path.Combine(Ambiente.Run, "cmd-exe.log");
            // This is the length in characters of the cmd log before the test, so later reads look
            // only at text appended by this run.
            var cmdAntes = File.Exists(cmdLog) ? File.ReadAllText(cmdLog).Length : 0;
            File.WriteAllText(instalador, "instalador de teste");
            // The right hash is the uppercase hex SHA-256 of the installer's bytes. The wrong one
            // is 64 zeros, the same length but not matching.
            var hash = hashCerto ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(instalador))) : new string('0', 64);
            File.WriteAllText(info, JsonConvert.SerializeObject(new UpdateInfo { Version = "99.0.0", DownloadUrl = "http://api.teste.br:8080/instalador-teste.exe", Sha256Hash = hash }));
            try
            {
                var aplicar = typeof(AutoUpdateWorker).GetMethod("CheckAndApplyUpdateAsync", BindingFlags.NonPublic | BindingFlags.Instance);
                // Calls the private CheckAndApplyUpdateAsync through reflection on a new worker,
                // so one check runs against the version 99.0.0 posted in update-info.json.
                var tarefa = (Task<bool>)aplicar.Invoke(new AutoUpdateWorker(), new object[] { CancellationToken.None });
                if (!hashCerto)
                {
                    // On a hash mismatch the task must fault with a message containing "Hash",
                    // record no pending update and start no command.
                    Assert.Contains("Hash", (await Assert.ThrowsAnyAsync<Exception>(() => tarefa)).Message);
                    Assert.Null(RegistryConfig.GetPendingUpdate());
                    Assert.Equal(cmdAntes, File.Exists(cmdLog) ? File.ReadAllText(cmdLog).Length : 0);
                    return;
                }
                // On success it returns true and records 99.0.0 as pending before the installer is
                // launched.
                Assert.True(await tarefa);
                Assert.Equal("99.0.0", RegistryConfig.GetPendingUpdate());
                // O stand-in do cmd.exe grava a chamada e depois o .bat: espera o fim do registro
                await Ambiente.Esperar(() => File.Exists(cmdLog) && File.ReadAllText(cmdLog).Substring(cmdAntes).Contains("--- fim"), 10);
                var chamada = File.ReadAllText(cmdLog).Substring(cmdAntes);
                // The installer runs through cmd.exe /c, with a file name that carries the
                // version, in silent mode.
                Assert.StartsWith("cmd.exe /c ", chamada);
                Assert.Contains("Setup-Monitor-PriroRia-99.0.0.exe\" /VERYSILENT", chamada);
            }
            finally { File.Delete(info); File.Delete(instalador); }
        }

        [Fact]
        public async Task AutoUpdate_ComparaVersoesComoNumeros()
        {
            using var amb = new Ambiente();
            var info = Path.Combine(Ambiente.Api, "update-info.json");
            // The current version is split into numbers. This assumes at least three numeric
            // parts, or int.Parse or the indexing throws.
            var v = AutoUpdateClient.GetCurrentVersion().Split('.').Select(int.Parse).ToArray();
            async Task<bool> Disponivel(string versao)
            {
                File.WriteAllText(info, JsonConvert.SerializeObject(new UpdateInfo { Version = versao }));
                using var cliente = new AutoUpdateClient(null, amb.Registro);
                return (await cliente.CheckForUpdatesAsync()).UpdateAvailable;
            }
            try
            {
                // For a current version of 2.3.4, 2.3.5 is an update, 2.3.4 is not, and 1.99.99 is
                // not, because the first part decides before the larger minor or patch.
                Assert.True(await Disponivel($"{v[0]}.{v[1]}.{v[2] + 1}"));
                Assert.False(await Disponivel($"{v[0]}.{v[1]}.{v[2]}"));
                Assert.False(await Disponivel($"{v[0] - 1}.99.99")); // a parte maior decide
            }
            finally { File.Delete(info); }
        }

        [Theory]
        [InlineData(200, true)]
        [InlineData(500, false)]
        [InlineData(0, false)] // ninguém escutando
        public async Task ApiClient_SoStatusDeSucessoDevolveTrue(int status, bool esperado)
        {
            // Binding to port 0 finds a free port. With status 0 nothing listens there afterwards,
            // so the connection is refused.
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)livre.LocalEndpoint).Port}/bilhetagem/";
            livre.Stop();
            using var api = new HttpListener();
            if (status != 0)
            {
                api.Prefixes.Add(url);
                api.Start();
                // Answers exactly one request with the given status code.
                _ = api.GetContextAsync().ContinueWith(c => { c.Result.Response.StatusCode = status; c.Result.Response.Close(); });
            }
            // Only a success status gives true. Both a 500 and a refused connection must give
            // false instead of throwing.
            Assert.Equal(esperado, await ApiClient.SendPrintJobData(url, new PrintJobPayload { JobId = 1 }));
        }

        [Fact]
        public void Registro_LeEGravaNosArquivosDoMono()
        {
            using var amb = new Ambiente();
            // The URLs are read from the seeded file even though its attributes are split across
            // lines.
            Assert.Equal("http://api.teste.br/empresa-exemplo/receberInfos", RegistryConfig.GetApiUrl());
            Assert.Equal("http://api.teste.br:8080/modelos.json", RegistryConfig.GetModelsUrl());
            // Saves an int, then saves and clears a pending update, so the file must end up with
            // the int and no trace of the cleared value.
            RegistryConfig.SaveSelectedServer(2);
            RegistryConfig.SavePendingUpdate("1.2.3");
            RegistryConfig.ClearPendingUpdate();

            var valores = XElement.Load(amb.ValuesXml).Elements("value").ToDictionary(e => (string)e.Attribute("name"));
            // SelectedServer is written with type int and value 2, while the seeded ApiUrl keeps
            // type string after the rewrite.
            Assert.Equal(("int", "2"), ((string)valores["SelectedServer"].Attribute("type"), valores["SelectedServer"].Value));
            Assert.Equal("string", (string)valores["ApiUrl"].Attribute("type"));
            Assert.False(valores.ContainsKey("PendingUpdate"));
            Assert.Equal(2, RegistryConfig.GetSelectedServer());
        }
    }
}
