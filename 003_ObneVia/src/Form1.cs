/*
 * Runs the main window of a printer monitor. On load it reads printer models through ModelManager,
 * fills a grid with the saved printers from PersistenceManager, checks each printer's SNMP status
 * in parallel, and starts a background scan of the local subnet. The scan pings a range of
 * addresses, then queries the ones that answer over SNMP for a model string, a serial number and
 * the best-matching models, and keeps the results as PrinterInfo for the network search dialog.
 * After a refresh, grid rows are in the same order as _monitoredPrinters, so the status tasks find
 * their row by list index. Two cancellation token sources, one for the status checks and one for
 * the scan, are cancelled when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObneVia.Core;

namespace ObneVia
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Reloaded from PersistenceManager by every refresh. Right after a refresh, grid row i
        /// comes from element i of this list, and the status updates rely on that.
        /// </summary>
        private List<MonitoredPrinter> _monitoredPrinters;
        /// <summary>
        /// Replaced by each refresh. The status tasks read this field, not a captured token, so
        /// they see whichever source is current when they check it.
        /// </summary>
        private CancellationTokenSource _refreshCancellationTokenSource;
        /// <summary>
        /// Guards against overlapping refreshes. It is only set on the UI thread, so a call made
        /// while a refresh runs returns at once without reloading.
        /// </summary>
        private bool _isRefreshing = false;
        private Label lblStatus; // Label para mostrar status de operações em background
        /// <summary>
        /// Stays empty until Form1_Load has loaded the models. It is passed to the detail dialogs
        /// and to model detection during the scan.
        /// </summary>
        private List<PrinterModel> _allModels = new List<PrinterModel>();

        // Variáveis para resultados da varredura em background
        private List<string> _scannedPrinters = new List<string>();
        /// <summary>
        /// Written from the background scan thread and passed to the network search dialog. The
        /// list is assigned before _backgroundScanCompleted becomes true.
        /// </summary>
        private List<PrinterInfo> _preScannedPrinterInfo = new List<PrinterInfo>();
        private bool _backgroundScanCompleted = false;
        /// <summary>
        /// One source for the whole life of the form, cancelled only in OnFormClosing.
        /// </summary>
        private readonly CancellationTokenSource _backgroundScanCancellationTokenSource = new CancellationTokenSource();
        private Font _boldStatusFont; // uma só fonte em negrito para todas as células "OK"

        public Form1()
        {
            // CellContentClick is wired here because the designer wires only Load, the button
            // clicks and the text box Leave event.
            InitializeComponent();
            _refreshCancellationTokenSource = new CancellationTokenSource();

            // Configurar eventos do DataGridView
            dgvPrinters.CellContentClick += dgvPrinters_CellContentClick;
        }

        /// <summary>
        /// Setup runs in this order: status label, data folder, models, grid columns, saved
        /// printers, first status refresh, then the background scan. If the models fail to load, an
        /// error is shown and the form closes before any printer is read.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            // Form abre minimizado
            this.WindowState = FormWindowState.Minimized;

            // Adicionar label de status
            if (lblStatus == null)
            {
                // Created in code and docked at the bottom, so later steps and the background scan
                // have a place to show messages. The null check keeps a second load from adding
                // another label.
                lblStatus = new Label
                {
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Dock = DockStyle.Bottom,
                    Height = 25,
                    BackColor = Color.FromArgb(240, 240, 240),
                    BorderStyle = BorderStyle.Fixed3D
                };
                Controls.Add(lblStatus);
            }

            lblStatus.Text = "Carregando configurações...";

            try
            {
                // 1. Garante que a pasta exista
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string ourAppFolder = System.IO.Path.Combine(commonAppData, "ObneViaApp");
                System.IO.Directory.CreateDirectory(ourAppFolder);
                
                // 2. Carrega os modelos
                await ModelManager.LoadModelsAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro crítico ao carregar configuração de modelos: {ex.Message}",
                              "Erro de Configuração", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Se o modelo falhar, o app não funciona.
                this.Close();
                return;
            }

            // Only reached when loading succeeded, because the catch above returns after Close.
            _allModels = await ModelManager.GetAllModelsAsync();
            lblStatus.Text = "Modelos carregados. Configurando interface...";

            SetupPrinterGridColumns();

            _monitoredPrinters = PersistenceManager.LoadPrinters();
            await RefreshPrinterGridAsync();

            // Iniciar varredura em background para pré-carregar dados da janela
            StartBackgroundPrinterScan();
        }

        /// <summary>
        /// Starts the subnet scan without awaiting it, so Form1_Load finishes while the scan runs
        /// on the thread pool. The results go into fields that btnProcurarImpressoras_Click reads
        /// later.
        /// </summary>
        private void StartBackgroundPrinterScan()
        {
            try
            {
                lblStatus.Text = "Escaneando impressoras em segundo plano...";

                // Executar varredura em thread separada
                Task.Run(async () =>
                {
                    try
                    {
                        // Obter prefixo da rede local
                        string ipPrefix = GetLocalIpPrefix();
                        if (string.IsNullOrEmpty(ipPrefix))
                        {
                            ipPrefix = "192.168.1"; // fallback
                        }

                        int startIP = 1;
                        int endIP = 30;
                        // Captured once. The catch filter below reads the same source again to
                        // tell a failure from a shutdown.
                        var cts = _backgroundScanCancellationTokenSource;

                        // Only addresses prefix.1 through prefix.30 are probed, so printers above
                        // .30 on the subnet are never found by the background scan. This token
                        // source is cancelled when the form closes (OnFormClosing).
                        var results = await ScanNetworkForPrinters(ipPrefix, startIP, endIP, cts.Token);

                        // Armazenar resultados para uso posterior
                        _scannedPrinters = results.Select(p => p.IpAddress).ToList();
                        _preScannedPrinterInfo = results;
                        _backgroundScanCompleted = true;

                        // Formulário fechado: não há mais onde mostrar o status
                        if (cts.IsCancellationRequested)
                            return;

                        // Atualizar status na UI quando concluído
                        this.BeginInvoke(new Action(() =>
                        {
                            // Runs through BeginInvoke because the label can only be changed on
                            // the thread that created it.
                            lblStatus.Text = $"Varredura em segundo plano concluída. Encontradas {results.Count} impressoras.";
                        }));
                    }
                    catch (Exception) when (!_backgroundScanCancellationTokenSource.IsCancellationRequested)
                    {
                        // Only reached when the scan failed while the form is still open. When the
                        // token is cancelled, the filter lets the exception end the task, so
                        // BeginInvoke is not called on a closed form.
                        this.BeginInvoke(new Action(() =>
                        {
                            lblStatus.Text = "Erro na varredura em segundo plano.";
                        }));
                    }
                });
            }
            catch (Exception)
            {
                // Only catches failures while the task is being started. Exceptions inside the
                // task are handled by the inner catch.
                lblStatus.Text = "Erro ao iniciar varredura em segundo plano.";
            }
        }

        /// <summary>
        /// Works in two phases. First it pings every address from startIP to endIP at once; then it
        /// queries the ones that answered, plus prefix.5, over SNMP, at most 15 at a time. For
        /// example, prefix "10.0.0" with range 1–30 sends 30 pings of 500 ms each; if .3 and .12
        /// answer, then .3, .12 and .5 are queried. Only devices whose model query gives a usable
        /// answer are returned, in the order they finish.
        /// </summary>
        private async Task<List<PrinterInfo>> ScanNetworkForPrinters(string ipPrefix, int startIP, int endIP, CancellationToken cancellationToken)
        {
            var foundPrinters = new List<PrinterInfo>();
            // Limits the SNMP work to 15 devices at a time. Each slot is released in the task's
            // finally block, even when a query throws.
            var semaphore = new SemaphoreSlim(15);
            var tasks = new List<Task>();

            // Executa ping em todas as máquinas do lote antes de rodar SNMP
            var pingTasks = new List<Task<Tuple<string, bool>>>();
            for (int i = startIP; i <= endIP; i++)
            {
                // Declared inside the loop so each lambda captures its own address rather than the
                // shared i.
                var currentIP = $"{ipPrefix}.{i}";
                pingTasks.Add(Task.Run(async () =>
                {
                    var result = await PingDeviceAsync(currentIP, 500);
                    return Tuple.Create(currentIP, result);
                }));
            }

            // Espera todos os pings terminarem e pega apenas os que responderam
            var pingResults = await Task.WhenAll(pingTasks);
            // Keeps the addresses whose ping succeeded. Item1 is the address and Item2 is the ping
            // result.
            var ipsToCheck = pingResults.Where(r => r.Item2).Select(r => r.Item1).ToList();

            // O IP .5 é sempre verificado, mesmo sem responder ao ping
            var specialIP = ipPrefix + ".5";
            if (!ipsToCheck.Contains(specialIP))
            {
                // Added even when .5 lies outside startIP..endIP.
                ipsToCheck.Add(specialIP);
            }

            // Executa SNMP apenas para os IPs que responderam
            foreach (var ip in ipsToCheck)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // Waits while 15 queries are running. If the token is cancelled during the wait,
                // WaitAsync throws OperationCanceledException out of this method, which the
                // caller's filtered catch then handles.
                await semaphore.WaitAsync(cancellationToken);

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Queries the device model with a 2500 ms timeout. SnmpHelper reports
                        // failures as text, so an empty result, "N/A", or text containing "Erro"
                        // or "Timeout" means no printer.
                        string deviceModel = await SnmpHelper.GetAsync(ip, "1.3.6.1.2.1.25.3.2.1.3.1", 2500);

                        if (!string.IsNullOrEmpty(deviceModel) && deviceModel != "N/A" && !deviceModel.Contains("Erro") && !deviceModel.Contains("Timeout"))
                        {
                            string brand = PrinterModelDetector.ExtractBrand(deviceModel);
                            // The serial lookup and model detection run only for devices that
                            // answered, and they add more SNMP round trips before the slot is
                            // released.
                            string serialNumber = await GetPrinterSerialNumber(ip, brand);
                            var bestMatches = await PrinterModelDetector.DetectModelAsync(ip, _allModels);

                            var printerInfo = new PrinterInfo
                            {
                                IpAddress = ip,
                                DeviceModel = deviceModel,
                                Brand = brand,
                                SerialNumber = serialNumber,
                                BestMatches = bestMatches
                            };

                            // List<T> is not thread-safe and several tasks add at once, so each
                            // add takes a lock on the list itself.
                            lock (foundPrinters)
                            {
                                foundPrinters.Add(printerInfo);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignora erros individuais para não parar a varredura
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, cancellationToken));
            }

            try
            {
                // A task cancelled before it started makes WhenAll throw a cancellation exception.
                // That is swallowed, and the printers found so far are returned.
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
                // Varredura foi cancelada
            }

            return foundPrinters;
        }

        // Método para obter número de série e suporte total multimarcas
        private async Task<string> GetPrinterSerialNumber(string ipAddress, string brand)
        {
            // OIDs SNMP taxativos (MIBs Oficiais)
            string[] serialOids = new string[]
            {
                "1.3.6.1.2.1.43.5.1.1.17.1",      // RFC 3805 - Printer MIB Standard
                "1.3.6.1.4.1.367.3.2.1.2.1.4.0",  // Ricoh
                "1.3.6.1.4.1.641.6.3.1.1.7.1.1",  // Lexmark
                "1.3.6.1.4.1.2435.2.4.3.2.1.5.0", // Konica Minolta
                "1.3.6.1.4.1.1248.1.2.2.1.1.1.5.1",// Fujifilm
                "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0" // HP OID Fixo
            };

            // Tries each OID in array order and returns the first usable answer, using the same
            // rejection rule as the model query. With six OIDs at up to 3000 ms each, a device
            // that never answers can take up to 18 seconds to reach "N/A".
            foreach (var oid in serialOids)
            {
                try
                {
                    string serial = await SnmpHelper.GetAsync(ipAddress, oid, 3000);
                    if (!string.IsNullOrEmpty(serial) && serial != "N/A" && !serial.Contains("Erro") && !serial.Contains("Timeout"))
                        return serial;
                }
                catch (Exception)
                {
                    // Tenta a próxima marca se der erro
                }
            }

            // This text ends up in PrinterInfo.SerialNumber when every OID failed.
            return "N/A";
        }

        /// <summary>
        /// Returns true only for a Success reply within the timeout. Any exception, such as one
        /// from a malformed address, gives false instead, so one bad address cannot fail the
        /// WhenAll over all the pings.
        /// </summary>
        internal static async Task<bool> PingDeviceAsync(string ipAddress, int timeout = 1000)
        {
            try
            {
                // A Ping instance can have only one request pending, so each address gets its own
                // instance and the pings can run in parallel.
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    var reply = await ping.SendPingAsync(ipAddress, timeout);
                    return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        internal static string GetLocalIpPrefix()
        {
            foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    (networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ||
                     networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet))
                {
                    var ipProperties = networkInterface.GetIPProperties();
                    foreach (var ip in ipProperties.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            var parts = ip.Address.ToString().Split('.');
                            return $"{parts[0]}.{parts[1]}.{parts[2]}";
                        }
                    }
                }
            }
            return "192.168.1"; // fallback
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // The status checks and the background scan are cancelled, so neither calls
            // BeginInvoke on this form after it closes.
            _refreshCancellationTokenSource?.Cancel();
            _backgroundScanCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Clears the grid and builds its five columns. The names IP, Modelo, Status, Acoes and
        /// Excluir are the keys the refresh and click handlers use. The first three columns take
        /// the values in the order Rows.Add passes them.
        /// </summary>
        private void SetupPrinterGridColumns()
        {
            dgvPrinters.Rows.Clear();
            dgvPrinters.Columns.Clear();
            dgvPrinters.Columns.Add("IP", "IP");
            dgvPrinters.Columns.Add("Modelo", "Modelo Configurado");
            dgvPrinters.Columns.Add("Status", "Status");

            // Adicionar botões de ação
            var btnDetailsColumn = new DataGridViewButtonColumn
            {
                Name = "Acoes",
                HeaderText = "Ações",
                Text = "Detalhes",
                UseColumnTextForButtonValue = true
            };
            dgvPrinters.Columns.Add(btnDetailsColumn);

            // Adicionar coluna de botão excluir
            var btnDeleteColumn = new DataGridViewButtonColumn
            {
                Name = "Excluir",
                HeaderText = "",
                Text = "Excluir",
                UseColumnTextForButtonValue = true
            };
            dgvPrinters.Columns.Add(btnDeleteColumn);

            // Ajusta o modo para preencher todo o espaço, com pesos diferentes
            dgvPrinters.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Fill weights are relative. They add up to 117, so IP gets 25/117, about 21% of the
            // width, and Modelo about 38%.
            dgvPrinters.Columns["IP"].FillWeight = 25;
            dgvPrinters.Columns["Modelo"].FillWeight = 45;
            dgvPrinters.Columns["Status"].FillWeight = 20;
            dgvPrinters.Columns["Acoes"].FillWeight = 15;
            dgvPrinters.Columns["Excluir"].FillWeight = 12;
        }

        /// <summary>
        /// Reloads the saved printers, adds a "Carregando..." row for each, then checks every
        /// printer on the thread pool and writes the result into its row through BeginInvoke.
        /// Awaiting all the checks keeps the reload button disabled until each one has finished or
        /// failed.
        /// </summary>
        public async Task RefreshPrinterGridAsync()
        {
            if (_isRefreshing)
                return;

            _isRefreshing = true;
            btnReload.Enabled = false;
            btnReload.Text = "Atualizando...";

            try
            {
                // Cancelar checagens anteriores
                _refreshCancellationTokenSource?.Cancel();
                _refreshCancellationTokenSource = new CancellationTokenSource();

                // Recarrega a lista de impressoras do arquivo
                _monitoredPrinters = PersistenceManager.LoadPrinters();

                // --- LIMPA A TABELA AQUI ---
                dgvPrinters.Rows.Clear();

                // A null from LoadPrinters is treated as an empty list, so the loops here and the
                // later Any and RemoveAll calls still work.
                if (_monitoredPrinters == null)
                {
                    _monitoredPrinters = new List<MonitoredPrinter>();
                }

                // Atualiza o grid com status inicial vazio
                foreach (var printer in _monitoredPrinters)
                {
                    // Rows are added in list order right after Clear, so rowIndex matches the list
                    // index the status tasks use.
                    int rowIndex = dgvPrinters.Rows.Add(printer.IpAddress, printer.ModelName, "Carregando...");
                    dgvPrinters.Rows[rowIndex].Cells["Status"].Style.ForeColor = Color.Blue;
                }

                List<Task> statusTasks = new List<Task>();

                // Cada checagem de status em sua própria task
                for (int i = 0; i < _monitoredPrinters.Count; i++)
                {
                    // A copy of i, so each task keeps its own index; the loop variable is shared
                    // across iterations.
                    int index = i;
                    var printer = _monitoredPrinters[index];

                    statusTasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            if (_refreshCancellationTokenSource.Token.IsCancellationRequested)
                                return;

                            var status = await CheckPrinterStatusAsync(printer.IpAddress, _refreshCancellationTokenSource.Token);

                            if (_refreshCancellationTokenSource.Token.IsCancellationRequested)
                                return;

                            // Atualiza o grid com o resultado
                            this.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // The grid may have been cleared by the time this runs, so the
                                    // index is checked against the current row count. The row is
                                    // still found by position, not by IP.
                                    if (index < dgvPrinters.Rows.Count)
                                    {
                                        var cell = dgvPrinters.Rows[index].Cells["Status"];
                                        cell.Value = status;
                                        if (status == "OK")
                                        {
                                            cell.Style.ForeColor = Color.Green;
                                            // The bold font is created on the first "OK" and
                                            // reused for every "OK" cell.
                                            cell.Style.Font = _boldStatusFont ??= new Font(dgvPrinters.Font, FontStyle.Bold);
                                        }
                                        else
                                        {
                                            // Any other status, such as "Falha", "Erro" or
                                            // "Cancelado", is shown in red.
                                            cell.Style.ForeColor = Color.Red;
                                        }
                                    }
                                }
                                catch
                                {
                                    // Ignora erros de UI se o formulário foi fechado
                                }
                            }));
                        }
                        catch (Exception)
                        {
                        }
                    }));
                }

                // Aguarda todas as verificações, mas não trava UI
                try
                {
                    // Each status task catches its own exceptions, so this await normally
                    // completes without throwing.
                    await Task.WhenAll(statusTasks);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                _isRefreshing = false;
                btnReload.Enabled = true;
                // After a refresh the button reads "🔄 Atualizar", not the designer's "🔄 Atualizar
                // Lista".
                btnReload.Text = "🔄 Atualizar";
            }
        }

        /// <summary>
        /// Returns "OK", "Falha", "Cancelado" or "Erro". Cancellation is only checked after each
        /// SNMP call, so a device that answers neither query takes about 2500 + 1500 = 4000 ms,
        /// even when cancelled.
        /// </summary>
        public static async Task<string> CheckPrinterStatusAsync(string ipAddress, CancellationToken cancellationToken)
        {
            try
            {
                string testOid = "1.3.6.1.2.1.1.1.0"; // sysDescr

                string result = await SnmpHelper.GetAsync(ipAddress, testOid, 2500);

                if (cancellationToken.IsCancellationRequested)
                    return "Cancelado";

                // "Timeout" (no answer) and "Erro" (the request failed, e.g. no route to the IP)
                // count as no answer; any other result, "N/A" included, is the device answering.
                // The second OID gives the device one more chance with a shorter 1500 ms timeout.
                if (result != "Timeout" && result != "Erro")
                    return "OK";

                // Tenta segundo OID como fallback
                result = await SnmpHelper.GetAsync(ipAddress, "1.3.6.1.2.1.25.3.2.1.3.1", 1500);

                if (cancellationToken.IsCancellationRequested)
                    return "Cancelado";

                if (result != "Timeout" && result != "Erro")
                    return "OK";

                return "Falha";
            }
            catch (Exception)
            {
                // Exceptions from SnmpHelper become "Erro", which the grid shows in red, like
                // "Falha".
                return "Erro";
            }
        }

        private void btnAddPrinter_Click(object sender, EventArgs e)
        {
            OpenDetailsForNewPrinter();
        }

        private void txtIpAddress_Leave(object sender, EventArgs e)
        {
            // Leaving the text box with text in it starts the same new-printer flow as the add
            // button.
            if (!string.IsNullOrWhiteSpace(txtIpAddress.Text))
            {
                OpenDetailsForNewPrinter();
            }
        }

        /// <summary>
        /// Checks the trimmed address: blank text gets a warning, and an address already in
        /// _monitoredPrinters, compared without regard to case, is refused. Otherwise it opens the
        /// detail dialog in new-printer mode with a placeholder model name.
        /// </summary>
        private void OpenDetailsForNewPrinter()
        {
            string ip = txtIpAddress.Text.Trim();
            if (string.IsNullOrWhiteSpace(ip))
            {
                MessageBox.Show("Por favor, digite um endereço IP.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_monitoredPrinters.Any(p => p.IpAddress.Equals(ip, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Este endereço IP já está sendo monitorado. Verifique a lista.", "Impressora Duplicada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var newPrinter = new MonitoredPrinter { IpAddress = ip, ModelName = "Detectando..." };
            using (var detailsForm = new FormDetalhesImpressora(newPrinter, _allModels) { IsNewPrinter = true })
            {
                if (detailsForm.ShowDialog() == DialogResult.OK)
                {
                    // On OK the list is read back from PersistenceManager instead of adding
                    // newPrinter, so the grid shows what was stored.
                    _monitoredPrinters = PersistenceManager.LoadPrinters();
                    // Not awaited. If a refresh is already running, this call returns without
                    // reloading.
                    RefreshPrinterGridAsync();
                    txtIpAddress.Clear();
                    txtIpAddress.Focus();
                }
            }
        }

        private void btnProcurarImpressoras_Click(object sender, EventArgs e)
        {
            // Passes whatever the background scan has published. Before the scan completes, the
            // dialog gets an empty list and false.
            using (var frm = new frmSearchPrinter(_preScannedPrinterInfo, _backgroundScanCompleted))
            {
                frm.ShowDialog();
            }

            // The grid is reloaded however the dialog was closed.
            _monitoredPrinters = PersistenceManager.LoadPrinters();
            RefreshPrinterGridAsync();
        }

        private void btnAbrirConfig_Click(object sender, EventArgs e)
        {
            using (var configForm = new ConfigForm())
            {
                configForm.ShowDialog();
            }
        }

        private void dgvPrinters_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on the header row have RowIndex -1 and are ignored.
            if (e.RowIndex < 0) return;

            string ip = dgvPrinters.Rows[e.RowIndex].Cells["IP"].Value.ToString();
            // The IP is compared exactly here, while OpenDetailsForNewPrinter's duplicate check
            // ignores case.
            var printer = _monitoredPrinters.FirstOrDefault(p => p.IpAddress == ip);
            if (printer == null) return;

            // Clicks in any column other than Acoes and Excluir do nothing.
            if (e.ColumnIndex == dgvPrinters.Columns["Acoes"].Index)
            {
                using (var detailsForm = new FormDetalhesImpressora(printer, _allModels))
                {
                    if (detailsForm.ShowDialog() == DialogResult.OK)
                    {
                        _monitoredPrinters = PersistenceManager.LoadPrinters();
                        RefreshPrinterGridAsync();
                    }
                }
            }
            else if (e.ColumnIndex == dgvPrinters.Columns["Excluir"].Index)
            {
                // Confirmar exclusão
                var result = MessageBox.Show($"Tem certeza que deseja excluir a impressora com IP: {ip}?",
                                           "Confirmar Exclusão",
                                           MessageBoxButtons.YesNo,
                                           MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    // Remover da lista
                    _monitoredPrinters.RemoveAll(p => p.IpAddress == ip);

                    // Salvar e atualizar
                    PersistenceManager.SavePrinters(_monitoredPrinters);
                    // Not awaited, so the success message shows while statuses are still being
                    // checked.
                    RefreshPrinterGridAsync();

                    MessageBox.Show("Impressora excluída com sucesso!",
                                  "Excluído",
                                  MessageBoxButtons.OK,
                                  MessageBoxIcon.Information);
                }
            }
        }

        private void btnUsbPrinters_Click(object sender, EventArgs e)
        {
            using (var frm = new FormUsbPrinters())
            {
                frm.ShowDialog();
            }
        }

        /// <summary>
        /// The guard inside RefreshPrinterGridAsync ignores this click if a refresh is already
        /// running.
        /// </summary>
        private async void btnReload_Click(object sender, EventArgs e)
        {
            // Força a recarga completa
            await RefreshPrinterGridAsync();

        }

        /// <summary>
        /// Holds the background scan's result for one device, passed to frmSearchPrinter.
        /// SerialNumber is "N/A" when no serial OID answered, and BestMatches comes from
        /// PrinterModelDetector.DetectModelAsync.
        /// </summary>
        public class PrinterInfo
        {
            public string IpAddress { get; set; }
            public string DeviceModel { get; set; }
            public string Brand { get; set; }
            public string SerialNumber { get; set; }
            public List<PrinterModel> BestMatches { get; set; }
        }
    }
}
