/*
 * Lists printers found on the network, rescans on demand and passes a chosen one to the printer
 * details window so it can be added. The form starts from the background scan's list. A new scan
 * builds the address set with GetAddressesToScan; ScanAddressesAsync then pings each address,
 * queries the responders over SNMP and returns the printers in address order, filling one
 * ScanLogEntry per address. The results replace _foundPrinters and _scanLogs, which
 * RefreshListView and the logs window read. The catalog loaded when the form loads feeds both
 * model matching during scans and the details window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObneVia.Core;

namespace ObneVia
{
    /// <summary>
    /// Registro de um endereço verificado na varredura (exibido em frmScanLogs)
    /// </summary>
    public class ScanLogEntry
    {
        public string IPAddress { get; set; }
        public DateTime Timestamp { get; set; }
        // Respondeu ao ping
        public bool WasSuccess { get; set; }
        /// <summary>
        /// True when the generic SNMP query returned at least one value.
        /// </summary>
        public bool HasSNMPResponse { get; set; }
        public string DeviceName { get; set; }
        public string DeviceModel { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Set from whether a model string came back, not from the device name.
        /// </summary>
        public bool IsPrinter { get; set; }
    }

    public class frmSearchPrinter : Form
    {
        /// <summary>
        /// Replaced as a whole by each new scan, and each list row keeps its PrinterInfo in Tag.
        /// </summary>
        private List<Form1.PrinterInfo> _foundPrinters;
        private readonly bool _backgroundScanCompleted;
        /// <summary>
        /// Stays empty until a scan runs from this form, so the logs button has nothing to show for
        /// the background scan.
        /// </summary>
        private List<ScanLogEntry> _scanLogs = new List<ScanLogEntry>();
        private List<PrinterModel> _allModels = new List<PrinterModel>();
        /// <summary>
        /// Holds only the latest scan's source, which OnFormClosing cancels.
        /// </summary>
        private CancellationTokenSource _scanCancellationTokenSource;

        private Label lblStatus;
        private ListView listViewPrinters;
        private Button btnNovaVarredura;
        private Button btnAdicionar;
        private Button btnLogs;
        private Button btnRedes;
        private Button btnFechar;

        public frmSearchPrinter(List<Form1.PrinterInfo> foundPrinters, bool scanCompleted)
        {
            _foundPrinters = foundPrinters ?? new List<Form1.PrinterInfo>();
            _backgroundScanCompleted = scanCompleted;
            InitializeComponents();
            this.Load += frmSearchPrinter_Load;
        }

        private void InitializeComponents()
        {
            this.Text = "Procurar Impressoras na Rede";
            this.Size = new System.Drawing.Size(860, 460);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            lblStatus = new Label
            {
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(820, 36),
                AutoSize = false
            };
            this.Controls.Add(lblStatus);

            listViewPrinters = new ListView
            {
                Location = new System.Drawing.Point(12, 52),
                Size = new System.Drawing.Size(700, 350),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false
            };
            listViewPrinters.Columns.Add("IP", 100);
            listViewPrinters.Columns.Add("Modelo do Dispositivo", 180);
            listViewPrinters.Columns.Add("Marca", 70);
            listViewPrinters.Columns.Add("Número de Série", 120);
            listViewPrinters.Columns.Add("Modelo Sugerido", 210);
            // A double-click takes the same path as the Add button, including the check for no
            // selection.
            listViewPrinters.DoubleClick += BtnAdicionar_Click;
            this.Controls.Add(listViewPrinters);

            btnNovaVarredura = AddButton("Nova Varredura", 52, BtnNovaVarredura_Click);
            btnAdicionar = AddButton("Adicionar", 92, BtnAdicionar_Click);
            btnLogs = AddButton("Logs da Varredura", 132, BtnLogs_Click);
            btnRedes = AddButton("Redes", 172, BtnRedes_Click);
            // Placed at the bottom of the button column. Because it is the CancelButton, Esc also
            // closes the form.
            btnFechar = AddButton("Fechar", 372, (s, e) => this.Close());
            this.CancelButton = btnFechar;
        }

        private Button AddButton(string text, int top, EventHandler onClick)
        {
            var button = new Button
            {
                Text = text,
                Location = new System.Drawing.Point(722, top),
                Size = new System.Drawing.Size(110, 30)
            };
            button.Click += onClick;
            this.Controls.Add(button);
            return button;
        }

        private async void frmSearchPrinter_Load(object sender, EventArgs e)
        {
            // The catalog is loaded here once and reused by every later scan and by the details
            // window.
            _allModels = await ModelManager.GetAllModelsAsync();
            RefreshListView();

            lblStatus.Text = _backgroundScanCompleted
                ? $"Varredura em segundo plano concluída: {_foundPrinters.Count} impressora(s) encontrada(s)."
                : $"A varredura em segundo plano ainda não terminou ({_foundPrinters.Count} impressora(s) até agora). Use \"Nova Varredura\" para escanear novamente.";
        }

        private void RefreshListView()
        {
            listViewPrinters.Items.Clear();
            foreach (var printer in _foundPrinters)
            {
                var item = new ListViewItem(printer.IpAddress);
                item.SubItems.Add(printer.DeviceModel ?? "N/A");
                item.SubItems.Add(printer.Brand ?? "");
                item.SubItems.Add(printer.SerialNumber ?? "N/A");
                // The first best match is the suggestion, and the same match becomes ModelName
                // when the printer is added.
                item.SubItems.Add(printer.BestMatches?.FirstOrDefault()?.NomeModelo ?? "Nenhum modelo compatível");
                item.Tag = printer;
                listViewPrinters.Items.Add(item);
            }
        }

        private async void BtnNovaVarredura_Click(object sender, EventArgs e)
        {
            btnNovaVarredura.Enabled = false;
            // Both buttons stay off during a scan, so a second scan or an add cannot act on a list
            // that is about to be replaced.
            btnAdicionar.Enabled = false;
            _scanCancellationTokenSource = new CancellationTokenSource();

            try
            {
                var addresses = GetAddressesToScan(PersistenceManager.LoadNetworkScanConfig(), Form1.GetLocalIpPrefix());
                lblStatus.Text = $"Escaneando {addresses.Count} endereço(s)...";

                var logs = new List<ScanLogEntry>();
                // Created here on the UI thread, so reports from the worker tasks update the label
                // on that thread.
                var progress = new Progress<string>(status => lblStatus.Text = status);
                _foundPrinters = await ScanAddressesAsync(addresses, _allModels, logs, progress, _scanCancellationTokenSource.Token);
                _scanLogs = logs;
                // The form may have been closed during the await; if so, its controls are not
                // touched.
                if (IsDisposed) return;

                RefreshListView();
                lblStatus.Text = $"Varredura concluída: {addresses.Count} endereço(s) verificado(s), {_foundPrinters.Count} impressora(s) encontrada(s).";
            }
            catch (Exception ex)
            {
                lblStatus.Text = $"Erro na varredura: {ex.Message}";
            }
            finally
            {
                if (!IsDisposed)
                {
                    btnNovaVarredura.Enabled = true;
                    btnAdicionar.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Mesma regra da varredura automática do serviço: os ranges customizados habilitados e
        /// válidos quando estão em uso, senão .1 a .254 da rede local.
        /// </summary>
        public static List<string> GetAddressesToScan(NetworkScanConfig config, string localIpPrefix)
        {
            // Custom ranges are used only when the flag is on and at least one range is both
            // enabled and valid. Otherwise, with prefix P, the list runs from P.1 through P.254,
            // which is 254 addresses.
            if (config.UseCustomRanges && config.CustomRanges.Any(r => r.Enabled && r.IsValid()))
            {
                return config.GetEnabledRanges().SelectMany(r => r.GenerateIPs()).ToList();
            }
            return Enumerable.Range(1, 254).Select(i => $"{localIpPrefix}.{i}").ToList();
        }

        /// <summary>
        /// Pinga cada endereço e consulta via SNMP os que responderam. Registra um ScanLogEntry por
        /// endereço em logEntries e devolve as impressoras encontradas.
        /// </summary>
        public static async Task<List<Form1.PrinterInfo>> ScanAddressesAsync(List<string> addresses, List<PrinterModel> allModels,
            List<ScanLogEntry> logEntries, IProgress<string> progress, CancellationToken cancellationToken)
        {
            // One log entry per address is created up front, so addresses never reached after a
            // cancellation still appear, with default values.
            var entries = addresses.Select(ip => new ScanLogEntry { IPAddress = ip }).ToList();
            // Uma posição por endereço, para as impressoras saírem na ordem dos endereços
            var printers = new Form1.PrinterInfo[entries.Count];
            // At most 15 addresses are probed at once.
            var semaphore = new SemaphoreSlim(15);
            int done = 0;

            var tasks = entries.Select((entry, index) => Task.Run(async () =>
            {
                // A cancel while waiting throws here, before the try. No slot is released that was
                // not taken, and the entry stays untouched.
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    // The ping times out after half a second, and only addresses that answer get
                    // SNMP queries.
                    entry.WasSuccess = await Form1.PingDeviceAsync(entry.IPAddress, 500);
                    if (entry.WasSuccess)
                    {
                        // Série, nome e modelo pelos OIDs padrão
                        var data = await PrinterModelDetector.GetGenericPrinterDataAsync(entry.IPAddress);
                        entry.HasSNMPResponse = data.Count > 0;
                        entry.DeviceName = data.TryGetValue("NomeDispositivo", out var name) ? name : null;
                        entry.DeviceModel = data.TryGetValue("Marca/Modelo", out var model) ? model : null;
                        entry.SerialNumber = data.TryGetValue("NumeroSerie", out var serial) ? serial : null;
                        // Como na varredura do Form1: é impressora quando responde o modelo (hrDeviceDescr)
                        entry.IsPrinter = entry.DeviceModel != null;

                        if (entry.IsPrinter)
                        {
                            // Each task writes only its own index, so the array needs no lock, and
                            // null slots mark non-printers.
                            printers[index] = new Form1.PrinterInfo
                            {
                                IpAddress = entry.IPAddress,
                                DeviceModel = entry.DeviceModel,
                                Brand = PrinterModelDetector.ExtractBrand(entry.DeviceModel),
                                SerialNumber = entry.SerialNumber ?? "N/A",
                                BestMatches = await PrinterModelDetector.DetectModelAsync(entry.IPAddress, allModels)
                            };
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignora erros individuais para não parar a varredura
                }
                finally
                {
                    entry.Timestamp = DateTime.Now;
                    semaphore.Release();
                    // Tasks finish on pool threads in any order, hence the atomic counter. The
                    // count includes addresses whose probe threw.
                    progress?.Report($"Verificados {Interlocked.Increment(ref done)} de {entries.Count} endereço(s)...");
                }
            }, cancellationToken)).ToList();

            try
            {
                // WhenAll waits until every task has ended. A cancellation is then swallowed, and
                // the method returns the printers found so far.
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
                // Varredura foi cancelada
            }

            logEntries.AddRange(entries);
            // Dropping the empty slots leaves the printers in the same order as their addresses.
            return printers.Where(p => p != null).ToList();
        }

        private void BtnAdicionar_Click(object sender, EventArgs e)
        {
            if (listViewPrinters.SelectedItems.Count == 0)
            {
                MessageBox.Show("Selecione uma impressora da lista.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var info = (Form1.PrinterInfo)listViewPrinters.SelectedItems[0].Tag;
            // The IP is checked against the saved list, ignoring case, so a printer that is
            // already monitored is not added twice.
            if (PersistenceManager.LoadPrinters().Any(p => p.IpAddress.Equals(info.IpAddress, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Este endereço IP já está sendo monitorado. Verifique a lista.", "Impressora Duplicada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Com o melhor modelo do catálogo a janela abre como "Confirmar Nova Impressora"
            var newPrinter = new MonitoredPrinter
            {
                IpAddress = info.IpAddress,
                ModelName = info.BestMatches?.FirstOrDefault()?.NomeModelo,
                Brand = info.Brand,
                SerialNumber = info.SerialNumber
            };
            // Only an OK result from the details window updates the status line.
            using (var detailsForm = new FormDetalhesImpressora(newPrinter, _allModels) { IsNewPrinter = true })
            {
                if (detailsForm.ShowDialog(this) == DialogResult.OK)
                {
                    lblStatus.Text = $"Impressora {info.IpAddress} adicionada ao monitoramento.";
                }
            }
        }

        private void BtnLogs_Click(object sender, EventArgs e)
        {
            if (_scanLogs.Count == 0)
            {
                MessageBox.Show("Nenhum log disponível. Execute uma nova varredura primeiro.", "Logs da Varredura", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The window receives the list from the latest scan.
            using (var frm = new frmScanLogs(_scanLogs))
            {
                frm.ShowDialog(this);
            }
        }

        private void BtnRedes_Click(object sender, EventArgs e)
        {
            using (var frm = new frmNetworkRanges())
            {
                frm.ShowDialog(this);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Stops a running scan: tasks not yet past the semaphore end, and the click handler's
            // IsDisposed checks keep it off the closed form.
            _scanCancellationTokenSource?.Cancel();
        }
    }
}
