/*
 * Shows one monitored printer's data in a grid and lets the user set its IP, brand and model, then
 * save it into the printer list that PersistenceManager loads and writes. Opening the form either
 * loads data for a known catalogue model or first detects brand and model over SNMP.
 * LoadAndDisplayDataOptimized merges the model's OIDs with per-printer overrides, fetches every
 * field through PrinterDataProvider, then retries failed critical fields with OIDs borrowed from
 * other models. A password-gated admin panel edits OID overrides and HTTP extraction settings and
 * runs a full SNMP walk, whose lines feed search, export and analysis.
 */
using ObneVia.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObneVia
{
    /// <summary>
    /// Several paths change _currentPrinter's Brand, ModelName and OidOverrides before any save:
    /// load, detection, healing and reload.
    /// </summary>
    public class FormDetalhesImpressora : Form
    {
        /// <summary>
        /// The printer on display. Its IpAddress, as it was when the form opened, is the key used
        /// to find the stored copy in PersistenceManager's list.
        /// </summary>
        private readonly MonitoredPrinter _currentPrinter;
        /// <summary>
        /// The model catalogue. It fills the combo box, turns ModelName into a PrinterModel, and
        /// supplies alternative OIDs when healing failed fields.
        /// </summary>
        private readonly List<PrinterModel> _allModels;
        /// <summary>
        /// Set by LoadAndDisplayDataOptimized from ModelName by exact name match. It stays null
        /// until a load finds a catalogue entry with that name.
        /// </summary>
        private PrinterModel _printerModel;
        /// <summary>
        /// The model's OIDs with this printer's overrides laid on top, built by MergeOids. While it
        /// is null, LoadSnmpDataOptimized and LoadOidsToGrid show nothing, so the admin grid is
        /// empty until a load has succeeded.
        /// </summary>
        private Dictionary<string, string> _effectiveOids;
        /// <summary>
        /// Set by the caller before the form is shown. Load reads it to choose between the confirm
        /// and add flows and the edit flow.
        /// </summary>
        public bool IsNewPrinter { get; set; }
        /// <summary>
        /// Holds every line received in the current walk. Search, export and analysis read it.
        /// Starting a new walk or pressing the walk's Clear button empties it.
        /// </summary>
        private List<string> _fullWalkResults = new List<string>(); // Adiciona lista para armazenar resultados completos
        /// <summary>
        /// Created in the constructor and replaced by each reload. Each load method copies the
        /// token at its start, so cancelling this source stops only the load that took the same
        /// token.
        /// </summary>
        private CancellationTokenSource _loadCancellationTokenSource;
        // O walk em andamento, cancelado também ao fechar a janela
        private CancellationTokenSource _walkCancellationTokenSource;

        /// <summary>
        /// Created lazily by AddPantumDebugButton. It stays null when no Pantum logs have been
        /// found.
        /// </summary>
        private Button btnViewPantumLogs;
        /// <summary>
        /// Created lazily the first time LoadOidsToGrid runs. The null check there keeps it from
        /// being added twice.
        /// </summary>
        private Button btnHttpDiagnostic;

        private IContainer components;
        private DataGridView dgvDetalhes;
        private Button btnSalvar;
        private Button btnRecarregar;
        private Label lblStatus;
        private Label label1;
        private TextBox txtIpAddress;
        private ComboBox cmbModelos;
        private Label label2;
        private Button btnAdmin;
        private Panel pnlAdmin;
        private TabControl tabControl1;
        private TabPage tabOids;
        private TabPage tabSnmpWalk;
        private TextBox txtSnmpWalkResults;
        private Button btnSnmpWalk;
        private Label label3;
        private DataGridView dgvOids;
        private DataGridViewTextBoxColumn OidCampo;
        private DataGridViewTextBoxColumn OidValor;
        private Button btnSalvarOids;
        private Label label4;
        private Button btnSearchWalk;
        private TextBox txtSearchWalk;
        private DataGridViewTextBoxColumn Parametro;
        private DataGridViewTextBoxColumn Valor;
        private Label label5;
        private Label label6;
        private TextBox txtBrand;

        /// <summary>
        /// Only builds the controls and stores its arguments. No network work happens until the
        /// Load event fires.
        /// </summary>
        public FormDetalhesImpressora(MonitoredPrinter printer, List<PrinterModel> allModels)
        {
            // Must run first, because the later steps and every handler touch the controls it
            // creates.
            InitializeComponent();
            _currentPrinter = printer;
            _allModels = allModels;
            // Gives the first load a live token. Reloads replace this source, and closing the form
            // cancels it.
            _loadCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Picks one of three flows. A new printer whose ModelName matches the catalogue goes to
        /// confirmation. A new printer without a match goes to auto-detection. An existing printer
        /// loads directly. The handler is async void, so the load methods catch their own
        /// exceptions and report them through the status label.
        /// </summary>
        private async void FormDetalhesImpressora_Load(object sender, EventArgs e)
        {
            txtIpAddress.Text = _currentPrinter.IpAddress;

            // Binds a sorted copy of the model names. The combo is a DropDownList, so only these
            // names can be picked.
            cmbModelos.DataSource = _allModels.Select(m => m.NomeModelo).OrderBy(name => name).ToList();
            // Clears the default selection that binding makes. A printer with no usable model then
            // shows an empty combo, and btnSalvar_Click refuses to save until one is chosen.
            cmbModelos.SelectedItem = null;

            if (IsNewPrinter)
            {
                // ModelName must equal a catalogue name exactly, case included, for the printer to
                // skip detection.
                if (!string.IsNullOrEmpty(_currentPrinter.ModelName) && _allModels.Any(m => m.NomeModelo == _currentPrinter.ModelName))
                {
                    this.Text = "Confirmar Nova Impressora";
                    cmbModelos.SelectedItem = _currentPrinter.ModelName;

                    // Extrair marca automaticamente do modelo se não estiver definida
                    if (string.IsNullOrEmpty(_currentPrinter.Brand))
                    {
                        // Example: a ModelName of "Brother HL-L5102DW" stores the brand "Brother".
                        _currentPrinter.Brand = ExtractBrandFromModel(_currentPrinter.ModelName);
                    }
                    txtBrand.Text = _currentPrinter.Brand;

                    // Loads with the confirmed model. If the SNMP data fails, the user can still
                    // change the model and reload before saving.
                    await LoadAndDisplayDataOptimized();
                }
                else
                {
                    this.Text = "Adicionar Nova Impressora";
                    // Here neither a model nor a brand can be trusted yet, so both come from SNMP.
                    await AutoDetectAndLoadDataOptimized();
                }
            }
            else
            {
                this.Text = $"Detalhes da Impressora - {_currentPrinter.IpAddress}";
                // If ModelName matches no catalogue name, LoadAndDisplayDataOptimized below
                // reports it with an error box.
                cmbModelos.SelectedItem = _currentPrinter.ModelName;

                // Extrair marca automaticamente do modelo se não estiver definida
                if (string.IsNullOrEmpty(_currentPrinter.Brand))
                {
                    _currentPrinter.Brand = ExtractBrandFromModel(_currentPrinter.ModelName);
                }
                txtBrand.Text = _currentPrinter.Brand;

                await LoadAndDisplayDataOptimized();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling does not stop SNMP requests already in flight. Loops and steps notice it
            // only at their next token check.
            base.OnFormClosing(e);
            // Lets the heal and detection loops and the SNMP walk stop between SNMP requests once
            // the window is closing.
            _loadCancellationTokenSource?.Cancel(); // Cancel any ongoing load operations
            // The walk's source is stored in this field so closing can reach it. Its callbacks
            // also check IsHandleCreated before touching controls.
            _walkCancellationTokenSource?.Cancel();
        }

        // Extrai a marca a partir do nome do modelo
        private string ExtractBrandFromModel(string modelName)
        {
            // Null and empty names give an empty brand rather than an exception.
            if (string.IsNullOrEmpty(modelName))
                return string.Empty;

            // RemoveEmptyEntries skips leading and doubled spaces. For example, "  Kyocera  M2040"
            // gives "Kyocera", not an empty first word.
            var parts = modelName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Reached when the name holds only spaces.
            if (parts.Length == 0)
                return string.Empty;

            return parts[0]; // A primeira palavra do modelo é geralmente a marca
        }

        /// <summary>
        /// Runs after the grid has been filled. It scans the rows for NumeroSerie and
        /// ContadorPaginasGeral. For each row showing a failure, it tries OIDs that other catalogue
        /// models use for that field and keeps the first that answers. It then stores that OID as a
        /// per-printer override, both in memory and, for a stored printer, on disk. Any exception
        /// is swallowed.
        /// </summary>
        private async Task TryToHealMissingDataAsync(CancellationToken token)
        {
            SetStatus("Verificando dados críticos...", true);
            try
            {
                // Column 0 holds the field name and column 1 its value, in the shape
                // LoadSnmpDataOptimized writes. Rows are collected first so the loop does not
                // enumerate the live collection.
                var healingTargets = dgvDetalhes.Rows.Cast<DataGridViewRow>()
                    .Where(row => row.Cells[0].Value?.ToString() == "NumeroSerie" || row.Cells[0].Value?.ToString() == "ContadorPaginasGeral")
                    .ToList();

                foreach (var row in healingTargets)
                {
                    // A cancel returns without reaching the final "Pronto.", so the last status
                    // text stays.
                    if (token.IsCancellationRequested)
                        return; // Stop if exiting

                    var fieldName = row.Cells[0].Value?.ToString();
                    var currentValue = row.Cells[1].Value?.ToString();

                    // Only these three exact values start a retry. Values with a prefix or suffix,
                    // such as one starting with "N/A -", are left untouched.
                    if (!string.IsNullOrEmpty(fieldName) && (currentValue == "N/A" || currentValue == "Erro" || currentValue == "Timeout"))
                    {
                        SetStatus($"Tentando corrigir '{fieldName}'...", true);

                        // Takes, in catalogue order, the first five models that have a non-blank
                        // OID for this field. The current model is included, and two models may
                        // share one OID.
                        var oidCandidates = _allModels
                            .Where(m => m.Oids.ContainsKey(fieldName) && !string.IsNullOrWhiteSpace(m.Oids[fieldName]))
                            .Select(m => new { Model = m.NomeModelo, Oid = m.Oids[fieldName] })
                            .Take(5) // Limita a 5 tentativas para ser rápido
                            .ToList();

                        var workingOids = new List<(string Oid, string Value, string Model)>();

                        // Tenta os OIDs alternativos
                        foreach (var candidate in oidCandidates)
                        {
                            if (token.IsCancellationRequested)
                                return;

                            // With 2000 ms per try and at most five candidates, one field can take
                            // about 10 seconds in the worst case.
                            var testValue = await SnmpHelper.GetAsync(_currentPrinter.IpAddress, candidate.Oid, 2000); // Timeout curto para teste

                            if (testValue != "N/A" && testValue != "Erro" && testValue != "Timeout")
                            {
                                // Because of the break below, this list never holds more than one
                                // entry.
                                workingOids.Add((candidate.Oid, testValue, candidate.Model));
                                break; // Encontrou um que funciona, pode salvar e sair do loop de candidatos
                            }
                        }

                        if (workingOids.Count > 0)
                        {
                            var healedOid = workingOids.First();
                            // The suffix is added only to the displayed value. The stored override
                            // holds just the OID.
                            row.Cells[1].Value = $"{healedOid.Value} (Corrigido)";
                            row.DefaultCellStyle.BackColor = Color.LightGreen; // Feedback visual

                            // Salva a correção para uso futuro
                            if (_currentPrinter.OidOverrides == null)
                            {
                                _currentPrinter.OidOverrides = new Dictionary<string, string>();
                            }
                            // The override replaces the model's OID for this field the next time
                            // MergeOids runs.
                            _currentPrinter.OidOverrides[fieldName] = healedOid.Oid;

                            // Writes straight into the saved list when the printer is already
                            // stored. A new printer keeps the override in memory only, and
                            // btnSalvar_Click later saves it with the rest of the printer.
                            var printers = PersistenceManager.LoadPrinters();
                            var printerToUpdate = printers.FirstOrDefault(p => p.IpAddress == _currentPrinter.IpAddress);
                            if (printerToUpdate != null)
                            {
                                printerToUpdate.OidOverrides = _currentPrinter.OidOverrides;
                                PersistenceManager.SavePrinters(printers);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Falha silenciosa, pois é uma função de "auto-cura" em segundo plano
            }
            SetStatus("Pronto.", false);
        }

        /// <summary>
        /// Detects in two steps. First, a single GET with a 3 s timeout takes the first word of the
        /// reply as the brand. Then PrinterModelDetector ranks catalogue models, and the first
        /// result is treated as the best match. A match hands over to the full load. With no match,
        /// the method warns the user and fills the grid with up to three generic values.
        /// </summary>
        private async Task AutoDetectAndLoadDataOptimized()
        {
            SetStatus("Detectando marca e modelo...", true);
            // O token desta carga: uma recarga troca o campo por uma fonte nova, não cancelada
            var token = _loadCancellationTokenSource.Token;

            try
            {
                // 1. Tenta detectar a marca primeiro
                var brandOid = "1.3.6.1.2.1.25.3.2.1.3.1"; // OID para descrição do dispositivo
                var brandInfo = await SnmpHelper.GetAsync(_currentPrinter.IpAddress, brandOid, 3000);

                // The token is checked only between steps. A GET already sent runs to its timeout.
                if (token.IsCancellationRequested) return;

                // Unlike the exact comparisons elsewhere, this test rejects any reply that merely
                // contains "Erro" or "Timeout".
                if (!string.IsNullOrEmpty(brandInfo) && brandInfo != "N/A" && !brandInfo.Contains("Erro") && !brandInfo.Contains("Timeout"))
                {
                    // Extrai a primeira palavra da descrição (geralmente é a marca)
                    var detectedBrand = brandInfo.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                    _currentPrinter.Brand = detectedBrand;
                    txtBrand.Text = detectedBrand;
                    SetStatus($"Marca detectada: {detectedBrand}...", true);
                }

                // 2. Tenta detectar o modelo específico
                if (token.IsCancellationRequested) return;

                var detectedModels = await PrinterModelDetector.DetectModelAsync(_currentPrinter.IpAddress, _allModels);
                if (detectedModels.Any())
                {
                    // Relies on the detector returning its candidates best first. The other
                    // candidates are ignored.
                    var bestMatch = detectedModels.First();
                    _currentPrinter.ModelName = bestMatch.NomeModelo;
                    // Uses a name from the catalogue itself, so it always matches an entry in the
                    // bound combo list.
                    cmbModelos.SelectedItem = _currentPrinter.ModelName;

                    // Se a marca ainda está vazia, extrai do modelo
                    if (string.IsNullOrEmpty(_currentPrinter.Brand))
                    {
                        // Only applies when the SNMP reply in step 1 produced no brand. Otherwise
                        // that brand is kept.
                        _currentPrinter.Brand = ExtractBrandFromModel(bestMatch.NomeModelo);
                        txtBrand.Text = _currentPrinter.Brand;
                    }

                    SetStatus($"Modelo detectado: {bestMatch.NomeModelo}...", true);
                    await LoadAndDisplayDataOptimized();
                    return; // A carga deixa no status o seu próprio resultado (Pronto. ou o erro)
                }
                else
                {
                    // The status text is only posted here. It updates once the UI thread gets to
                    // process messages.
                    SetStatus("Modelo não encontrado...", true);

                    // Fallback: tenta uma busca genérica para pelo menos mostrar algumas informações
                    this.BeginInvoke(new Action(() =>
                    {
                        // Queued with BeginInvoke, so the code continues to the generic query at
                        // once instead of waiting for OK.
                        MessageBox.Show("Não foi possível detectar um modelo compatível automaticamente.\n\n" +
                            "Por favor, selecione o modelo manualmente e salve.",
                            "Detecção Falhou", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));

                    // Carrega dados básicos genéricos para pelo menos algumas informações
                    var genericData = await PrinterModelDetector.GetGenericPrinterDataAsync(_currentPrinter.IpAddress);
                    // Cleared only after the generic data has arrived, so the old rows stay
                    // visible during the query.
                    dgvDetalhes.Rows.Clear();
                    if (genericData.Any())
                    {
                        // Tenta extrair a marca da descrição genérica
                        if (genericData.ContainsKey("Marca/Modelo"))
                        {
                            // Overwrites any brand taken in step 1, because the generic
                            // description is read later.
                            var genericBrand = genericData["Marca/Modelo"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                            _currentPrinter.Brand = genericBrand;
                            txtBrand.Text = genericBrand;
                        }

                        // Shows only these three keys, in the dictionary's own order, and ignores
                        // any other generic entries.
                        foreach (var item in genericData.Where(kv => kv.Key == "NumeroSerie" || kv.Key == "ContadorPaginasGeral" || kv.Key == "Marca/Modelo"))
                        {
                            dgvDetalhes.Rows.Add(item.Key, item.Value);
                        }
                    }
                    else
                    {
                        // The only row shown when the generic query returned nothing.
                        dgvDetalhes.Rows.Add("Status", "Nenhum dado SNMP pôde ser lido. Verifique o IP e a rede.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Returns straight away, so the message is not replaced by "Pronto." below.
                SetStatus($"Erro: {ex.Message}", false);
                return; // O erro fica no status
            }
            // Only the no-match path ends here. A match returns after its own load, and a cancel
            // returns earlier and keeps the last status.
            SetStatus("Pronto.", false);
        }

        /// <summary>
        /// The common load path, used by the initial load, by detection and by reload. It resolves
        /// ModelName to a catalogue model, merges OIDs, fetches all fields, then heals failed
        /// critical ones. The order matters: the fetch needs _effectiveOids from MergeOids, and
        /// healing reads the grid rows the fetch creates.
        /// </summary>
        private async Task LoadAndDisplayDataOptimized()
        {
            // O token desta carga: uma recarga troca o campo por uma fonte nova, não cancelada
            var token = _loadCancellationTokenSource.Token;
            try
            {
                SetStatus("Carregando modelo...", true);

                // An exact, case-sensitive name match against the catalogue.
                _printerModel = _allModels.FirstOrDefault(m => m.NomeModelo == _currentPrinter.ModelName);
                if (_printerModel == null)
                {
                    // Shown modally. The method then stops before any network work, and
                    // _printerModel stays null.
                    MessageBox.Show("O modelo selecionado para esta impressora não foi encontrado. Selecione um modelo válido.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SetStatus("Erro ao carregar modelo.", false);
                    return;
                }

                // Must run after _printerModel is set, because it copies that model's OID table.
                MergeOids();

                // Carrega apenas dados críticos primeiro para resposta rápida
                SetStatus("Coletando dados críticos...", true);
                // Awaited in full before healing starts, so every row already exists when
                // TryToHealMissingDataAsync scans the grid.
                await LoadSnmpDataOptimized();

                // Após carregar SNMP, tenta curar os dados que faltaram em segundo plano
                await TryToHealMissingDataAsync(token);
            }
            catch (Exception ex)
            {
                // Covers failures outside the fetch itself, which catches its own errors and shows
                // them as a grid row.
                SetStatus($"Erro: {ex.Message}", false);
                return; // O erro fica no status
            }

            // Overwrites the "Pronto." that healing already posted. The two messages read the
            // same.
            SetStatus("Pronto.", false);
        }

        /// <summary>
        /// Builds a new dictionary, so the model's own Oids are never changed. Overrides replace or
        /// add keys. Example: the model has NumeroSerie=A and the overrides have NumeroSerie=B and
        /// custom1=C; the result is NumeroSerie=B plus custom1=C. Requires _printerModel to be set.
        /// </summary>
        private void MergeOids()
        {
            _effectiveOids = new Dictionary<string, string>(_printerModel.Oids);
            if (_currentPrinter.OidOverrides != null)
            {
                foreach (var userOid in _currentPrinter.OidOverrides)
                {
                    // The indexer adds a key that is missing and replaces one that exists, so an
                    // override for a field the model lacks still takes effect.
                    _effectiveOids[userOid.Key] = userOid.Value;
                }
            }
        }

        /// <summary>
        /// Fills the details grid from a single batched request for every effective field, with a
        /// 3000 ms timeout. The three critical fields come first, in a fixed order, and appear even
        /// when they failed. All other fields follow sorted by name, and those that failed are left
        /// out. Red marks a failed critical value, and blue marks one obtained over HTTP.
        /// </summary>
        private async Task LoadSnmpDataOptimized()
        {
            dgvDetalhes.Rows.Clear();
            // Without merged OIDs there is nothing to ask for, so the grid stays empty.
            if (_effectiveOids == null) return;

            try
            {
                var allFields = _effectiveOids.Keys.ToList();
                // The printer object is passed in, so the provider can see its per-printer
                // settings as well as the model.
                var results = await PrinterDataProvider.GetMultipleFieldsAsync(_currentPrinter, _printerModel, allFields, 3000);

                // Exibe campos críticos primeiro
                var criticalFields = new[] { "NumeroSerie", "ContadorPaginasGeral", "NivelTonerPB" };
                // Fields missing from the results are skipped rather than shown as empty rows.
                foreach (var field in criticalFields.Where(f => results.ContainsKey(f)))
                {
                    var value = results[field];
                    var rowIndex = dgvDetalhes.Rows.Add(field, value);

                    // Highlight if it's a not-available field with custom error or HTTP
                    if (value == "N/A" || value.StartsWith("Error:") || value.StartsWith("N/A -"))
                    {
                        // Red rows can still hold the text "N/A" or an error message, and healing
                        // only retries the three exact failure values.
                        dgvDetalhes.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Red;
                    }
                    else if (value.Contains("via HTTP"))
                    {
                        dgvDetalhes.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Blue;
                    }
                }

                // Depois exibe outros campos
                foreach (var result in results.OrderBy(r => r.Key))
                {
                    // Critical fields were already added above, so they are skipped to avoid
                    // duplicate rows.
                    if (!criticalFields.Contains(result.Key))
                    {
                        var value = result.Value;
                        // A non-critical field that returns one of these values gets no row at
                        // all, so it disappears from the view rather than showing as failed.
                        if (value != "N/A" && value != "Erro" && value != "Timeout")
                        {
                            var rowIndex = dgvDetalhes.Rows.Add(result.Key, value);

                            // Destacar linhas que foram extraídas por HTTP
                            if (value.Contains("via HTTP"))
                            {
                                dgvDetalhes.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Blue;
                            }
                        }
                    }
                }

                // Adiciona um botão para visualizar logs de depuração de impressoras Pantum
                if (_currentPrinter.ModelName.Contains("Pantum", StringComparison.OrdinalIgnoreCase) ||
                    _currentPrinter.ModelName.Contains("BM5100", StringComparison.OrdinalIgnoreCase))
                {
                    // Adiciona o botão se houver logs disponíveis
                    var logs = HttpPrinterHelper.GetPantumDebugLogs(_currentPrinter.IpAddress);
                    // The button appears only if logs already exist when the data is loaded. Logs
                    // written later need another reload.
                    if (logs.Count > 0)
                    {
                        AddPantumDebugButton();
                    }
                }

                // The grid's menu is built on the first load; later loads keep it.
                AddContextMenuToDataGridView(); // Adiciona o menu de contexto
            }
            catch (Exception ex)
            {
                // Rows added before the exception stay, and this error row follows them.
                dgvDetalhes.Rows.Add("Erro", ex.Message);
            }
        }

        /// <summary>
        /// The guard means the menu and its CellMouseUp handler are created once per form, not once
        /// per load. A right-click selects the row under the cursor. It enables "Remover" only when
        /// the printer has an HTTP setting for that row's field.
        /// </summary>
        private void AddContextMenuToDataGridView()
        {
            // Cria o menu apenas se não existir (o evento CellMouseUp não se acumula a cada carga)
            if (dgvDetalhes.ContextMenuStrip != null)
                return;

            // Every item calls a method that reads SelectedRows, which is why the right-click
            // handler selects the clicked row first.
            var contextMenu = new ContextMenuStrip();

            // Menu item para configurar extração HTTP
            var menuItemConfigureHttp = new ToolStripMenuItem("Configurar Extração HTTP");
            // ConfigureHttpForSelectedField reloads the data only when the manager reports a
            // change.
            menuItemConfigureHttp.Click += (s, e) => ConfigureHttpForSelectedField();

            // Menu item para remover configuração HTTP
            var menuItemRemoveHttp = new ToolStripMenuItem("Remover Extração HTTP");
            menuItemRemoveHttp.Click += (s, e) => RemoveHttpForSelectedField();

            // Menu item para diagnóstico HTTP
            var menuItemDiagnostic = new ToolStripMenuItem("Diagnóstico HTTP");
            menuItemDiagnostic.Click += (s, e) => ShowHttpDiagnostic();

            // Adiciona itens no menu
            contextMenu.Items.Add(menuItemConfigureHttp);
            contextMenu.Items.Add(menuItemRemoveHttp);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(menuItemDiagnostic);

            dgvDetalhes.ContextMenuStrip = contextMenu;

            // Adiciona evento para mostrar o menu de contexto nas células
            dgvDetalhes.CellMouseUp += (s, e) =>
            {
                // Left clicks are ignored, so the menu state changes only when the menu is about
                // to open.
                if (e.Button == MouseButtons.Right)
                {
                    // A RowIndex of -1 is the column header row, which has no field to check.
                    if (e.RowIndex >= 0)
                    {
                        // Seleciona a linha para o menu de contexto
                        dgvDetalhes.Rows[e.RowIndex].Selected = true;

                        // Verifica se o campo tem configuração HTTP
                        var fieldName = dgvDetalhes.Rows[e.RowIndex].Cells[0].Value?.ToString();
                        // A printer without any HTTP settings counts as having none for this
                        // field.
                        bool hasHttpConfig = _currentPrinter.HttpDataConfigs?.ContainsKey(fieldName) ?? false;

                        // Desabilita o item de menu de remover se não houver configuração HTTP
                        menuItemRemoveHttp.Enabled = hasHttpConfig;
                    }
                }
            };
        }

        /// <summary>
        /// Opens the diagnostic tool modally, then always reloads afterwards, because settings may
        /// have changed inside it. btnRecarregar_Click is async void, so it returns at its first
        /// await and the rest of the reload runs on its own.
        /// </summary>
        private void ShowHttpDiagnostic()
        {
            try
            {
                // The using block disposes the dialog as soon as the reload has been started.
                using (var diagnosticForm = new FormHttpDiagnostic())
                {
                    // Passing this as owner keeps the dialog above the form and blocks the form
                    // until it closes.
                    diagnosticForm.ShowDialog(this);

                    // Recarrega os dados da impressora após possível alteração nas configurações HTTP
                    btnRecarregar_Click(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao abrir o diagnóstico HTTP: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Acts on the row that the right-click selected. HttpDataManager returns true when it
        /// stored a setting, and only then is the data reloaded to show the HTTP value.
        /// </summary>
        private void ConfigureHttpForSelectedField()
        {
            if (dgvDetalhes.SelectedRows.Count == 0)
            {
                MessageBox.Show("Por favor, selecione um campo primeiro.", "Seleção Necessária", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Rows written by the load methods always have a field name, but a null cell still
            // ends in the message below.
            var fieldName = dgvDetalhes.SelectedRows[0].Cells[0].Value?.ToString();
            if (string.IsNullOrEmpty(fieldName))
            {
                MessageBox.Show("Campo inválido selecionado.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Passes the form as owner for whatever dialog the manager opens.
                if (HttpDataManager.ConfigureHttpExtraction(this, _currentPrinter, fieldName))
                {
                    // Recarrega os dados com a nova configuração HTTP
                    btnRecarregar_Click(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao configurar HTTP:\n\n{ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes a field's HTTP setting after three checks and a confirmation. Removing it makes
        /// the next load read that field over SNMP again, which the reload right after makes
        /// visible.
        /// </summary>
        private void RemoveHttpForSelectedField()
        {
            if (dgvDetalhes.SelectedRows.Count == 0)
            {
                MessageBox.Show("Por favor, selecione um campo primeiro.", "Seleção Necessária", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var fieldName = dgvDetalhes.SelectedRows[0].Cells[0].Value?.ToString();
            if (string.IsNullOrEmpty(fieldName))
            {
                MessageBox.Show("Campo inválido selecionado.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A printer with no HTTP settings at all is treated as having none for this field.
            if (!(_currentPrinter.HttpDataConfigs?.ContainsKey(fieldName) ?? false))
            {
                MessageBox.Show($"O campo '{fieldName}' não possui configuração HTTP.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Any answer other than Yes leaves the setting in place.
            if (MessageBox.Show($"Deseja remover a configuração HTTP para o campo '{fieldName}'?\n\nIsso fará com que o sistema volte a usar SNMP para este campo.", "Remover Configuração HTTP", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    // A false result means the manager removed nothing, so the data is not
                    // reloaded.
                    if (HttpDataManager.RemoveHttpConfig(_currentPrinter, fieldName))
                    {
                        MessageBox.Show("Configuração HTTP removida com sucesso.", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // Recarrega os dados da impressora
                        btnRecarregar_Click(this, EventArgs.Empty);
                    }
                    else
                    {
                        MessageBox.Show("Não foi possível remover a configuração HTTP.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erro ao remover configuração HTTP:\n\n{ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Can be called from any thread, because the update is posted to the UI thread. Messages
        /// sent before the handle exists or after disposal are dropped. Since the update is posted,
        /// a call made on the UI thread takes effect only when the message loop runs next, for
        /// example at an await.
        /// </summary>
        private void SetStatus(string message, bool busy)
        {
            try
            {
                // Before the form is shown there is no handle, so a status set from the
                // constructor would be lost.
                if (this.IsHandleCreated && !this.IsDisposed)
                {
                    // Setting UseWaitCursor shows the busy cursor over the whole form while busy
                    // is true.
                    this.BeginInvoke(new Action(() =>
                    {
                        lblStatus.Text = message;
                        this.UseWaitCursor = busy;
                    }));
                }
            }
            catch (Exception)
            {
                // Ignora erros se o formulário estiver sendo descartado
            }
        }

        /// <summary>
        /// Cancels any running load and starts a fresh token source. It then applies the combo and
        /// brand choices to _currentPrinter in memory and reloads. Example: the model changes from
        /// "HP X" to "Brother Y" while the brand box still reads "HP"; the brand becomes "Brother".
        /// If the user had typed "Acme", the box no longer equals Brand, so "Acme" is kept and
        /// stored below.
        /// </summary>
        private async void btnRecarregar_Click(object sender, EventArgs e)
        {
            // The running load holds the old token, so it sees this cancel. The new load takes the
            // token of the source created next.
            _loadCancellationTokenSource?.Cancel(); // Cancel any ongoing load operations
            _loadCancellationTokenSource = new CancellationTokenSource();

            // Null when nothing is selected. ModelName is then left as it was.
            string selectedModel = cmbModelos.SelectedItem?.ToString();

            // Se um modelo foi selecionado e é diferente do modelo atual, atualiza
            if (selectedModel != null && selectedModel != _currentPrinter.ModelName)
            {
                // Changed in memory only. Persisting it still needs Salvar.
                _currentPrinter.ModelName = selectedModel;

                // Se a marca está vazia ou é a mesma do modelo anterior, atualiza com base no novo modelo
                if (string.IsNullOrEmpty(txtBrand.Text) || txtBrand.Text == _currentPrinter.Brand)
                {
                    // Uses the same first-word rule as on load.
                    _currentPrinter.Brand = ExtractBrandFromModel(selectedModel);
                    txtBrand.Text = _currentPrinter.Brand;
                }

                // Exibe uma mensagem para o usuário saber que o modelo foi alterado
                MessageBox.Show(
                    $"Modelo alterado para: {selectedModel}\nOs OIDs serão atualizados.",
                    "Modelo Alterado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Atualiza a marca manualmente se o usuário a editou
            if (txtBrand.Text != _currentPrinter.Brand)
            {
                // Any edit the user made in the brand box wins over the stored brand.
                _currentPrinter.Brand = txtBrand.Text;
            }

            // Limpa os resultados anteriores e recarrega
            dgvDetalhes.Rows.Clear();

            // Recarrega os dados da impressora com o modelo selecionado
            await LoadAndDisplayDataOptimized();
        }

        /// <summary>
        /// Requires a selected model. It loads the saved list and looks for an entry with the
        /// printer's original IP. An existing entry gets the edited IP, model and brand, and the
        /// in-memory overrides and HTTP settings are merged into it key by key. A new printer is
        /// filled from the controls and appended. The list is then written, and the form closes
        /// with OK.
        /// </summary>
        private void btnSalvar_Click(object sender, EventArgs e)
        {
            // The combo is a DropDownList, so a non-null selection is always a catalogue name.
            if (cmbModelos.SelectedItem == null)
            {
                MessageBox.Show("Você precisa selecionar um modelo para a impressora antes de salvar.", "Modelo Necessário", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Carrega as impressoras existentes
            var printers = PersistenceManager.LoadPrinters();
            // A missing list is treated as empty, so the first printer can still be saved.
            if (printers == null) printers = new List<MonitoredPrinter>();

            // Verificar se é uma atualização de impressora existente ou uma nova
            var existingPrinter = printers.FirstOrDefault(p => p.IpAddress == _currentPrinter.IpAddress);

            // The lookup uses _currentPrinter.IpAddress, not the text box. If the IP was edited,
            // the stored entry under the old address is the one updated, and it receives the new
            // address.
            if (existingPrinter != null)
            {
                // ATUALIZAÇÃO: Atualizar a impressora existente com os novos dados
                existingPrinter.IpAddress = txtIpAddress.Text.Trim();
                // Always a catalogue name, by the check at the top.
                existingPrinter.ModelName = cmbModelos.SelectedItem.ToString();
                existingPrinter.Brand = txtBrand.Text.Trim();

                // Importante: Preservar configurações HTTP e OIDs personalizados
                if (existingPrinter.OidOverrides == null)
                    existingPrinter.OidOverrides = new Dictionary<string, string>();

                // Both dictionaries are created before merging, so the loops below can assign keys
                // without null checks.
                if (existingPrinter.HttpDataConfigs == null)
                    existingPrinter.HttpDataConfigs = new Dictionary<string, HttpDataConfig>();

                // Copiar novas configurações OID, se houver
                if (_currentPrinter.OidOverrides != null)
                {
                    // Merging adds and replaces keys but never removes them. Overrides present
                    // only in the stored entry survive.
                    foreach (var oidOverride in _currentPrinter.OidOverrides)
                    {
                        // A later value for the same key replaces the stored one.
                        existingPrinter.OidOverrides[oidOverride.Key] = oidOverride.Value;
                    }
                }

                // Copiar novas configurações HTTP, se houver
                if (_currentPrinter.HttpDataConfigs != null && _currentPrinter.HttpDataConfigs.Count > 0)
                {
                    // Same add-or-replace merge for HTTP settings. Stored settings for other
                    // fields stay.
                    foreach (var httpConfig in _currentPrinter.HttpDataConfigs)
                    {
                        existingPrinter.HttpDataConfigs[httpConfig.Key] = httpConfig.Value;
                    }
                }

                // Valida as configurações HTTP
                HttpConfigDebugger.VerifyAndRepairHttpConfigs(existingPrinter);
            }
            else
            {
                // NOVA IMPRESSORA: Atualizar o printer atual e adicionar à lista
                _currentPrinter.IpAddress = txtIpAddress.Text.Trim();
                // A new printer is saved as this very object, with the values from the controls.
                _currentPrinter.ModelName = cmbModelos.SelectedItem.ToString();
                _currentPrinter.Brand = txtBrand.Text.Trim();

                // Garantir configurações válidas
                if (_currentPrinter.OidOverrides == null)
                    _currentPrinter.OidOverrides = new Dictionary<string, string>();

                if (_currentPrinter.HttpDataConfigs == null)
                    _currentPrinter.HttpDataConfigs = new Dictionary<string, HttpDataConfig>();

                // Verifica se as configurações HTTP são válidas
                HttpConfigDebugger.VerifyAndRepairHttpConfigs(_currentPrinter);

                // The form's own instance goes into the list that is about to be saved.
                printers.Add(_currentPrinter);
            }

            // Written in both branches, and before the success message is shown.
            PersistenceManager.SavePrinters(printers);
            MessageBox.Show("Impressora salva com sucesso!", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Lets the caller tell a save apart from a plain close.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Asks for the admin password. The matching password toggles the admin panel, so the same
        /// input both opens and closes it. An empty result means the prompt was cancelled or left
        /// blank, and it is ignored without a message.
        /// </summary>
        private void btnAdmin_Click(object sender, EventArgs e)
        {
            // Primeiro mostra um diálogo para inserir a senha
            string senha = ShowPasswordDialog();

            // Compared exactly, so case and spaces count.
            if (senha == "<ADMIN_PASSWORD>") // Senha definida no código
            {
                // The panel sits over the details grid, so showing it hides the grid.
                pnlAdmin.Visible = !pnlAdmin.Visible;
                // The OID grid is rebuilt each time the panel opens. Unsaved edits made there
                // before closing it are lost.
                if (pnlAdmin.Visible)
                {
                    LoadOidsToGrid();
                }
            }
            else if (!string.IsNullOrEmpty(senha))
            {
                // Only non-empty wrong input gets this message.
                MessageBox.Show("Senha incorreta.", "Acesso Negado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds a small modal prompt on each call and disposes it afterwards. Enter acts as OK
        /// and Esc as Cancel through AcceptButton and CancelButton. Closing the window any other
        /// way returns an empty string.
        /// </summary>
        private string ShowPasswordDialog()
        {
            // The using block disposes the prompt only after the return value has been read below.
            using (Form prompt = new Form())
            {
                Label label = new Label() { Left = 50, Top = 20, Text = "Digite a senha de administrador:" };
                TextBox inputBox = new TextBox() { Left = 50, Top = 50, Width = 200, PasswordChar = '*' };
                Button confirmation = new Button() { Text = "OK", Left = 170, Width = 80, Top = 80, DialogResult = DialogResult.OK };
                Button cancel = new Button() { Text = "Cancelar", Left = 80, Width = 80, Top = 80, DialogResult = DialogResult.Cancel };

                // The buttons also carry a DialogResult, and that is what ShowDialog returns.
                confirmation.Click += (sender, e) => { prompt.Close(); };
                cancel.Click += (sender, e) => { prompt.Close(); };

                prompt.Text = "Acesso Restrito";
                prompt.ClientSize = new Size(300, 120);
                prompt.Controls.AddRange(new Control[] { label, inputBox, confirmation, cancel });
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;
                prompt.AcceptButton = confirmation;
                prompt.CancelButton = cancel;

                // The text box is read after the dialog has closed but before disposal, which the
                // using scope guarantees.
                return prompt.ShowDialog() == DialogResult.OK ? inputBox.Text : "";
            }
        }

        /// <summary>
        /// Rebuilds the editable OID grid from _effectiveOids for a fixed list of 25 fields. A
        /// field with no OID gets an empty cell, and fields with an HTTP setting are shaded blue.
        /// Keys in _effectiveOids outside the list are not shown. The button column and the
        /// diagnostic button are added only the first time.
        /// </summary>
        private void LoadOidsToGrid()
        {
            // Cleared before the null check, so a form with no merged OIDs shows an empty grid.
            dgvOids.Rows.Clear();
            if (_effectiveOids == null) return;

            // The groups below only organise the source. The OrderBy that follows displays the
            // fields alphabetically.
            var orderedKeys = new List<string>
            {
                // Campos principais
                "NumeroSerie", "ContadorPaginasGeral", "ContadorPaginasPB", "ContadorPaginasColor",
                "ContadorImpressoesPB", "ContadorImpressoesColor", "ContadorCopiasPB", "ContadorCopiasColor",

                // Campos A3
                "ContadorA3Geral", "ContadorA3PB", "ContadorA3Color",

                // Níveis de toner
                "NivelTonerPB", "NivelTonerCyan", "NivelTonerMage", "NivelTonerYell",

                // Campos de scan
                "ScanTotal", "ScanPb", "ScanColor", "ScanVidro", "ScanADF",

                // Campos custom
                "custom1", "custom2", "custom3", "custom4", "custom5"
            };

            // Sorts with the default string comparison, so the display order does not follow the
            // grouping above.
            foreach (var key in orderedKeys.OrderBy(k => k))
            {
                // When the key is missing, TryGetValue leaves oid null, and the row then shows an
                // empty string.
                _effectiveOids.TryGetValue(key, out var oid);
                // Verifica se o campo tem uma configuração HTTP
                bool hasHttpConfig = _currentPrinter.HttpDataConfigs?.ContainsKey(key) ?? false;

                // The returned index is needed to style the row that was just added.
                var rowIndex = dgvOids.Rows.Add(key, oid ?? "");

                // Destaca visualmente os campos configurados para HTTP
                if (hasHttpConfig)
                {
                    // Colours only. The cell still holds the SNMP OID, if there is one.
                    dgvOids.Rows[rowIndex].DefaultCellStyle.BackColor = Color.LightBlue;
                    dgvOids.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Blue;
                }
            }

            // Adiciona a coluna de edição HTTP se ainda não existir
            if (!dgvOids.Columns.Contains("HttpConfigButton"))
            {
                // The column holds a single "Config" button per row, with the text taken from the
                // column itself.
                var httpButtonColumn = new DataGridViewButtonColumn
                {
                    Name = "HttpConfigButton",
                    HeaderText = "HTTP",
                    Text = "Config",
                    UseColumnTextForButtonValue = true,
                    Width = 60
                };
                // Its existence in Columns is the guard that keeps the CellClick handler below
                // from being attached more than once.
                dgvOids.Columns.Add(httpButtonColumn);

                // Adiciona evento para o clique no botão
                dgvOids.CellClick += (s, e) =>
                {
                    // The index is looked up on each click, so it stays correct whatever the
                    // column's position.
                    if (e.ColumnIndex == dgvOids.Columns["HttpConfigButton"].Index && e.RowIndex >= 0)
                    {
                        // Reads the field name by column name, so adding the button column does
                        // not shift it.
                        var fieldName = dgvOids.Rows[e.RowIndex].Cells["OidCampo"].Value?.ToString();
                        // A null name, as on the grid's new-row line, returns early inside
                        // ConfigureHttpForField.
                        ConfigureHttpForField(fieldName);
                    }
                };
            }

            // Adicionar botão de diagnóstico HTTP
            if (btnHttpDiagnostic == null)
            {
                // Placed just to the right of the Salvar OIDs button and sized like it.
                btnHttpDiagnostic = new Button
                {
                    Text = "Diagnóstico HTTP",
                    BackColor = Color.LightBlue,
                    ForeColor = Color.DarkBlue,
                    Location = new Point(btnSalvarOids.Right + 10, btnSalvarOids.Top),
                    Size = btnSalvarOids.Size
                };
                btnHttpDiagnostic.Click += (s, e) => ShowHttpDiagnostic();
                pnlAdmin.Controls.Add(btnHttpDiagnostic);
                btnHttpDiagnostic.BringToFront();
            }
        }

        /// <summary>
        /// Opens the HTTP setup for one field from the admin grid. On success it rebuilds the OID
        /// grid so the blue shading updates. The rebuild reads _effectiveOids, so OID edits in the
        /// grid that were not saved are replaced.
        /// </summary>
        private void ConfigureHttpForField(string fieldName)
        {
            // Guards against clicks on rows without a field name.
            if (string.IsNullOrEmpty(fieldName)) return;

            try
            {
                // Returns true only when a setting was stored. A cancelled setup shows nothing and
                // leaves the grid unchanged.
                if (HttpDataManager.ConfigureHttpExtraction(this, _currentPrinter, fieldName))
                {
                    MessageBox.Show($"Configuração HTTP para '{fieldName}' salva com sucesso!\n\nAo extrair dados, o sistema usará HTTP em vez de SNMP para este campo.",
                        "Configuração HTTP Salva", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // Atualiza a tabela
                    LoadOidsToGrid();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao configurar HTTP para '{fieldName}':\n\n{ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Turns the OID grid into overrides. Each row with a non-blank OID sets an override, and
        /// each blank row removes one. Because the grid shows effective OIDs, saving also stores
        /// the model's own OIDs as overrides. Example: clearing the NumeroSerie cell removes its
        /// override, and the model's OID applies again after the re-merge.
        /// </summary>
        private void btnSalvarOids_Click(object sender, EventArgs e)
        {
            // Created up front so the loop can add and remove keys without null checks.
            if (_currentPrinter.OidOverrides == null)
                _currentPrinter.OidOverrides = new Dictionary<string, string>();

            // The grid's empty new-row line has null cells, so both branches below skip it.
            foreach (DataGridViewRow row in dgvOids.Rows)
            {
                // Cells are read by column name: OidCampo holds the field and OidValor the OID.
                var fieldName = row.Cells["OidCampo"].Value?.ToString();
                var oidValue = row.Cells["OidValor"].Value?.ToString();

                // Whitespace alone counts as blank, so a cell holding only spaces removes the
                // override.
                if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrWhiteSpace(oidValue))
                {
                    _currentPrinter.OidOverrides[fieldName] = oidValue;
                }
                else if (!string.IsNullOrEmpty(fieldName))
                {
                    // Removing a key that is absent does nothing.
                    _currentPrinter.OidOverrides.Remove(fieldName);
                }
            }

            var printers = PersistenceManager.LoadPrinters();
            // Matches on the printer's current IP, the same key the other save paths use.
            var printerToUpdate = printers.FirstOrDefault(p => p.IpAddress == _currentPrinter.IpAddress);
            // Saved to disk only when the printer is already stored. Stored overrides are merged
            // key by key, and a field blanked here is removed from the stored copy too.
            if (printerToUpdate != null)
            {
                // A stored entry without overrides gets an empty dictionary, so the copy loop can
                // assign into it.
                if (printerToUpdate.OidOverrides == null)
                    printerToUpdate.OidOverrides = new Dictionary<string, string>();

                // Copia todos os overrides
                foreach (var oidOverride in _currentPrinter.OidOverrides)
                {
                    // Add or replace, key by key.
                    printerToUpdate.OidOverrides[oidOverride.Key] = oidOverride.Value;
                }

                // Remove da cópia salva os overrides que saíram da memória (células deixadas em branco)
                foreach (var fieldName in printerToUpdate.OidOverrides.Keys.Except(_currentPrinter.OidOverrides.Keys).ToList())
                {
                    // Keys are collected with ToList first, because removing entries while
                    // enumerating the dictionary's keys would throw.
                    printerToUpdate.OidOverrides.Remove(fieldName);
                }

                PersistenceManager.SavePrinters(printers);
                MessageBox.Show("OIDs customizados foram salvos com sucesso!", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Runs only in the stored branch. For a printer not yet saved, the overrides
                // change in memory without a message and without being merged.
                MergeOids(); // Re-merge to apply changes live
            }
        }

        private async void btnSnmpWalk_Click(object sender, EventArgs e)
        {
            // Disabled to stop a second walk starting while this one runs. The finally block
            // enables it again.
            btnSnmpWalk.Enabled = false;
            txtSnmpWalkResults.Clear();
            _fullWalkResults.Clear(); // Limpa os resultados anteriores
            // Earlier results are cleared first, so the search, export and analysis features only
            // ever see this walk.
            SetStatus("Iniciando SNMP Walk rápido...", true);

            string ip = _currentPrinter.IpAddress;
            string baseOid = "1.3.6.1"; // Nó base para o walk completo
            // 240000 ms appears in the header below as 240 seconds.
            int timeoutTotal = 240000; // Tempo máximo total de 4 minutos (240s)

            // Novo CancellationTokenSource para esta operação
            var walkCancellationTokenSource = _walkCancellationTokenSource = new CancellationTokenSource();

            // Adiciona um botão para cancelar o walk
            var btnCancelWalk = new Button
            {
                Text = "Cancelar Walk",
                BackColor = Color.IndianRed,
                ForeColor = Color.White,
                Location = new Point(btnSnmpWalk.Left, btnSnmpWalk.Bottom + 5),
                Size = btnSnmpWalk.Size
            };

            // Label para mostrar a contagem de OIDs
            var lblOidCount = new Label
            {
                Text = "OIDs: 0",
                AutoSize = true,
                ForeColor = Color.Blue,
                Font = new Font(Font.FontFamily, 10, FontStyle.Bold),
                Location = new Point(btnSnmpWalk.Right + 10, btnSnmpWalk.Top + 5)
            };

            // The handler captures the local source, so it cancels this walk even if the field has
            // since been replaced. How soon the walk stops depends on the helper checking the
            // token.
            btnCancelWalk.Click += (s, args) =>
            {
                // Cancelling raises no error here. The stop is reported when the awaited walk
                // ends.
                walkCancellationTokenSource.Cancel();
                btnCancelWalk.Enabled = false;
                btnCancelWalk.Text = "Cancelando...";
                SetStatus("Cancelando SNMP Walk...", true);
            };

            // Added to the form itself, not to the tab page, and removed again in finally.
            this.Controls.Add(btnCancelWalk);
            this.Controls.Add(lblOidCount);
            btnCancelWalk.BringToFront();
            lblOidCount.BringToFront();

            try
            {
                // Moves the walk off the UI thread so the form keeps responding. Controls are
                // touched only inside Invoke calls.
                await Task.Run(async () =>
                {
                    // Invoke blocks the worker until the header lines are written, so they always
                    // come before any result line.
                    this.Invoke((MethodInvoker)delegate
                    {
                        txtSnmpWalkResults.AppendText("--- INICIANDO WALK RÁPIDO EM: " + baseOid + " ---" + Environment.NewLine);
                        txtSnmpWalkResults.AppendText($"Hora início: {DateTime.Now:HH:mm:ss}{Environment.NewLine}");
                        txtSnmpWalkResults.AppendText($"IP: {ip}, Timeout máximo: {timeoutTotal / 1000} segundos{Environment.NewLine}");
                        txtSnmpWalkResults.AppendText("IMPORTANTE: O sistema não ficará preso em OIDs problemáticos e avançará rapidamente" + Environment.NewLine);
                        txtSnmpWalkResults.AppendText("Por favor aguarde, o processo será o mais rápido possível..." + Environment.NewLine + Environment.NewLine);
                    });

                    // Utilizar a versão avançada do método WalkWithProgress
                    await SnmpHelper.WalkWithProgressAdvancedAsync(
                        ip,
                        "public",
                        baseOid,
                        timeoutTotal,
                        Lextm.SharpSnmpLib.VersionCode.V2,
                        // Callback para processar cada resultado
                        (line) =>
                        {
                            // Adiciona à lista de resultados completos
                            if (!IsHandleCreated) return; // Janela fechada: o walk foi cancelado no fechamento
                            // Invoke blocks the worker for every line. As a result,
                            // _fullWalkResults only ever changes on the UI thread, and the search
                            // and export handlers never see it half-written.
                            this.Invoke((MethodInvoker)delegate
                            {
                                try
                                {
                                    _fullWalkResults.Add(line);
                                    txtSnmpWalkResults.AppendText(line + Environment.NewLine);
                                }
                                catch (Exception)
                                {
                                    // Ignora erros se o formulário estiver sendo fechado/descartado
                                }
                            });
                        },
                        // Callback para processar erros
                        (error) =>
                        {
                            // Same closed-window guard. After closing, a pending callback returns
                            // instead of calling Invoke.
                            if (!IsHandleCreated) return; // Janela fechada: o walk foi cancelado no fechamento
                            this.Invoke((MethodInvoker)delegate
                            {
                                try
                                {
                                    // Apenas exibe mensagens de erro não relacionadas a timeout ou informativas
                                    if (!error.Contains("Timeout") && !error.Contains("tentando") &&
                                        !error.Contains("continuando") && !error.StartsWith("Nenhum resultado"))
                                    {
                                        // Errors that mention a timeout, a retry or continuing,
                                        // and "no result" notices, are skipped. Only other errors
                                        // are shown.
                                        txtSnmpWalkResults.AppendText("AVISO: " + error + Environment.NewLine);
                                    }
                                }
                                catch (Exception)
                                {
                                    // Ignora erros se o formulário estiver sendo fechado/descartado
                                }
                            });
                        },
                        // Callback para status
                        (count, message) =>
                        {
                            // Runs for each progress report and updates the status label and the
                            // counter label.
                            if (!IsHandleCreated) return; // Janela fechada: o walk foi cancelado no fechamento
                            this.Invoke((MethodInvoker)delegate
                            {
                                try
                                {
                                    // Atualiza mensagem de status
                                    SetStatus($"Walk: {count} OIDs. {message}", true);

                                    // Atualiza label de contagem
                                    lblOidCount.Text = $"OIDs: {count}";

                                    // Exibe na barra de título também para feedback constante
                                    if (count % 100 == 0)
                                    {
                                        // Updates the title only on counts that are exact
                                        // multiples of 100, such as 100 or 200. If the reported
                                        // count skips past a multiple, the title waits for the
                                        // next one.
                                        this.Text = $"Detalhes da Impressora - {_currentPrinter.IpAddress} (Walk: {count} OIDs)";
                                    }
                                }
                                catch (Exception) { /* Ignora erros se o formulário estiver sendo fechado */ }
                            });
                        },
                        // Callback após conclusão
                        () =>
                        {
                            // Writes the summary and restores the normal title. Whether this runs
                            // after a cancel depends on the helper.
                            if (!IsHandleCreated) return; // Janela fechada: o walk foi cancelado no fechamento
                            this.Invoke((MethodInvoker)delegate
                            {
                                try
                                {
                                    // The count comes from _fullWalkResults, so it includes every
                                    // line the result callback stored.
                                    txtSnmpWalkResults.AppendText($"{Environment.NewLine}--- FIM DO WALK EM: {baseOid} ---{Environment.NewLine}");
                                    txtSnmpWalkResults.AppendText($"Hora término: {DateTime.Now:HH:mm:ss}{Environment.NewLine}");
                                    txtSnmpWalkResults.AppendText($"Total de OIDs obtidos: {_fullWalkResults.Count}{Environment.NewLine}");

                                    // Restaura o título do form
                                    this.Text = $"Detalhes da Impressora - {_currentPrinter.IpAddress}";
                                }
                                catch (Exception)
                                {
                                    // Ignora erros se o formulário estiver sendo fechado/descartado
                                }
                            });
                        },
                        walkCancellationTokenSource.Token);
                });
            }
            catch (OperationCanceledException)
            {
                // Raised when the walk stops because of its token, either from the cancel button
                // or from closing the window.
                txtSnmpWalkResults.AppendText(Environment.NewLine + "Walk cancelado pelo usuário." + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Any other failure is shown in the results box. The lines collected so far are
                // kept.
                txtSnmpWalkResults.AppendText(Environment.NewLine + "Erro no SNMP Walk: " + ex.Message + Environment.NewLine);
            }
            finally
            {
                // Remove os botões temporários
                this.Controls.Remove(btnCancelWalk);
                // The temporary controls are removed in every outcome, and disposed right after.
                this.Controls.Remove(lblOidCount);
                btnCancelWalk.Dispose();
                lblOidCount.Dispose();

                // Re-enabled even after a failure, so the user can retry.
                btnSnmpWalk.Enabled = true;

                // Adiciona um botão para exportar os resultados se o walk foi concluído
                if (_fullWalkResults.Count > 0)
                {
                    // The three buttons are added only when at least one line arrived, including
                    // after a cancel.
                    try
                    {
                        // Botão para exportar
                        var btnExport = new Button
                        {
                            Text = "Exportar",
                            BackColor = Color.DarkGreen,
                            ForeColor = Color.White,
                            Location = new Point(btnSnmpWalk.Right + 10, btnSnmpWalk.Top),
                            Size = new Size(80, btnSnmpWalk.Height)
                        };

                        // Botão para limpar
                        var btnClear = new Button
                        {
                            Text = "Limpar",
                            BackColor = Color.DarkOrange,
                            ForeColor = Color.White,
                            Location = new Point(btnExport.Right + 5, btnSnmpWalk.Top),
                            Size = new Size(80, btnSnmpWalk.Height)
                        };

                        // Botão para analisar OIDs importantes
                        var btnAnalyze = new Button
                        {
                            Text = "Analisar OIDs",
                            BackColor = Color.RoyalBlue,
                            ForeColor = Color.White,
                            Location = new Point(btnClear.Right + 5, btnSnmpWalk.Top),
                            Size = new Size(100, btnSnmpWalk.Height)
                        };

                        // Export and Analyze read _fullWalkResults at click time, not a copy.
                        btnExport.Click += (s, args) => ExportWalkResults();
                        // Clear removes and disposes the three result buttons along with the
                        // results. A new set appears after the next walk that returns lines.
                        btnClear.Click += (s, args) =>
                        {
                            txtSnmpWalkResults.Clear();
                            _fullWalkResults.Clear();
                            this.Controls.Remove(btnExport);
                            this.Controls.Remove(btnClear);
                            this.Controls.Remove(btnAnalyze);
                            btnExport.Dispose();
                            btnClear.Dispose();
                            btnAnalyze.Dispose();
                            SetStatus("Resultados do walk limpos.", false);
                        };
                        // Opens the categorised view of the current results.
                        btnAnalyze.Click += (s, args) => AnalyzeImportantOids();

                        // These buttons go on the form, not the tab page, so the coordinates taken
                        // from btnSnmpWalk are applied to the form.
                        this.Controls.Add(btnExport);
                        this.Controls.Add(btnClear);
                        this.Controls.Add(btnAnalyze);
                        btnExport.BringToFront();
                        btnClear.BringToFront();
                        btnAnalyze.BringToFront();
                    }
                    catch (Exception)
                    {
                        // Ignora erros se o formulário estiver sendo fechado/descartado
                    }
                }

                // Atualiza a mensagem de status com a contagem final
                SetStatus($"SNMP Walk Concluído: {_fullWalkResults.Count} OIDs.", false);
            }
        }

        /// <summary>
        /// Replaces the results box with the walk lines that contain the search text, ignoring
        /// case. _fullWalkResults is not changed, so each search filters the full walk again. An
        /// empty search changes nothing, and the filtered view stays.
        /// </summary>
        private void btnSearchWalk_Click(object sender, EventArgs e)
        {
            string searchText = txtSearchWalk.Text;
            // Also returns when no walk has produced lines yet.
            if (string.IsNullOrWhiteSpace(searchText) || !_fullWalkResults.Any())
                return;

            txtSnmpWalkResults.Clear();

            // The query is lazy and runs twice, once for Any and once for Join. The list is only
            // changed on the UI thread, so both runs see the same lines.
            var filteredResults = _fullWalkResults.Where(line =>
                line.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);

            // Shown instead of an empty box, so the user can tell there were no matches from a
            // blank result.
            if (!filteredResults.Any())
            {
                txtSnmpWalkResults.Text = "Nenhum resultado encontrado para a busca.";
                return;
            }

            // Matches keep their original order from the walk.
            txtSnmpWalkResults.Text = string.Join(Environment.NewLine, filteredResults);
        }

        private void AddPantumDebugButton()
        {
            // Cria o botão apenas se não existir
            if (btnViewPantumLogs != null && this.Controls.Contains(btnViewPantumLogs))
                return;

            // Cria o botão de visualizar logs
            btnViewPantumLogs = new Button
            {
                Text = "Ver Logs Pantum",
                BackColor = Color.LightBlue,
                ForeColor = Color.DarkBlue,
                Location = new Point(btnRecarregar.Right + 10, btnRecarregar.Top),
                Size = new Size(110, btnRecarregar.Height)
            };

            // The handler reads the logs again when clicked, so it shows any logs added since the
            // button appeared.
            btnViewPantumLogs.Click += BtnViewPantumLogs_Click;
            this.Controls.Add(btnViewPantumLogs);
            btnViewPantumLogs.BringToFront();
        }

        private void BtnViewPantumLogs_Click(object sender, EventArgs e)
        {
            // Fetched fresh on each click, by the printer's IP.
            var logs = HttpPrinterHelper.GetPantumDebugLogs(_currentPrinter.IpAddress);
            if (logs.Count > 0)
            {
                // Disposed by the using block once the modal window closes.
                using (var form = new Form())
                {
                    form.Text = $"Logs de Debug - Pantum - {_currentPrinter.IpAddress}";
                    form.Size = new Size(800, 600);
                    form.StartPosition = FormStartPosition.CenterParent;

                    var textBox = new TextBox
                    {
                        Multiline = true,
                        ReadOnly = true,
                        Dock = DockStyle.Fill,
                        ScrollBars = ScrollBars.Both,
                        Font = new Font("Consolas", 9),
                        Text = string.Join(Environment.NewLine, logs)
                    };

                    var btnCopy = new Button
                    {
                        Text = "Copiar para Área de Transferência",
                        Dock = DockStyle.Bottom,
                        Height = 30
                    };

                    btnCopy.Click += (s, args) => {
                        // Copies the full text of the log box, including lines that are scrolled
                        // out of view.
                        Clipboard.SetText(textBox.Text);
                        MessageBox.Show("Logs copiados para a área de transferência!", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    };

                    form.Controls.Add(textBox);
                    form.Controls.Add(btnCopy);

                    form.ShowDialog(this);
                }
            }
            else
            {
                MessageBox.Show("Não há logs de debug disponíveis para esta impressora.", "Sem Logs", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // Método para exportar os resultados do SNMP Walk
        private void ExportWalkResults()
        {
            // Guards direct calls. The Export button only exists when there were results.
            if (_fullWalkResults.Count == 0)
            {
                MessageBox.Show("Não há resultados para exportar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Writes a small header with IP, model, brand, time and count, followed by every walk
            // line in order. The suggested name contains the IP and a second-resolution timestamp.
            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "Arquivo de texto (*.txt)|*.txt|Todos os arquivos (*.*)|*.*";
                saveFileDialog.Title = "Exportar Resultados do SNMP Walk";
                saveFileDialog.FileName = $"SNMPWalk_{_currentPrinter.IpAddress}_{DateTime.Now:yyyyMMdd_HHmmss}.txt";

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // StreamWriter with a path creates the file or overwrites it, and the
                        // using block closes it even when a write throws.
                        using (var writer = new System.IO.StreamWriter(saveFileDialog.FileName))
                        {
                            writer.WriteLine("=== SNMP WALK RESULTS ===");
                            writer.WriteLine($"IP: {_currentPrinter.IpAddress}");
                            writer.WriteLine($"Modelo: {_currentPrinter.ModelName}");
                            writer.WriteLine($"Marca: {_currentPrinter.Brand}");
                            writer.WriteLine($"Data/Hora: {DateTime.Now}");
                            writer.WriteLine($"Total de OIDs: {_fullWalkResults.Count}");
                            writer.WriteLine(new string('-', 50));
                            writer.WriteLine();

                            foreach (var line in _fullWalkResults)
                            {
                                writer.WriteLine(line);
                            }
                        }

                        MessageBox.Show($"Resultados exportados com sucesso para:\n{saveFileDialog.FileName}", "Exportação Concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Erro ao exportar resultados: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        // Analisa e categoriza os OIDs importantes
        private void AnalyzeImportantOids()
        {
            // Sorts the walk lines into five categories by case-insensitive keyword substrings.
            // Each line goes to the first category, in the order written, whose keywords it
            // contains. Lines that match nothing appear only in the Search tab. Example: a line
            // containing both "toner" and "status" goes to Toners, because that category is
            // checked before Status/Erros.
            if (_fullWalkResults.Count == 0)
            {
                MessageBox.Show("Não há resultados para analisar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Palavras-chave para categorizar os OIDs
            var categories = new Dictionary<string, List<string>>
            {
                { "Contadores de Páginas", new List<string>() },
                { "Toners/Suprimentos", new List<string>() },
                { "Informações do Dispositivo", new List<string>() },
                { "Status/Erros", new List<string>() },
                { "Configuração", new List<string>() }
            };

            // Padrões para busca em cada categoria
            var patterns = new Dictionary<string, string[]>
            {
                { "Contadores de Páginas", new[] { "counter", "page", "count", "impressões", "printed", "total", "43.10" } },
                { "Toners/Suprimentos", new[] { "toner", "ink", "cartridge", "supply", "supplies", "43.11", "43.12" } },
                { "Informações do Dispositivo", new[] { "model", "system", "device", "description", "name", "serial", "manufact", "1.1", "hrDevice" } },
                { "Status/Erros", new[] { "status", "state", "error", "alert", "condition", "hrPrinterStatus", "hrPrinterDetectedErrorState" } },
                { "Configuração", new[] { "config", "setting", "network", "address", "community" } }
            };

            // Classifica cada linha de resultado nas categorias
            foreach (var line in _fullWalkResults)
            {
                // Walks the category names as the patterns dictionary lists them. For these five
                // entries, added once and never removed, that is the order written.
                foreach (var category in patterns.Keys)
                {
                    // Plain substring matching, so short keywords such as "1.1" or "total" can
                    // match many lines.
                    if (patterns[category].Any(keyword => line.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        categories[category].Add(line);
                        // Stops at the first match, so no line appears in two categories.
                        break; // Encontrou categoria, não precisa verificar outras
                    }
                }
            }

            // Cria formulário para mostrar os resultados categorizados
            using (var form = new Form())
            {
                form.Text = $"Análise de OIDs - {_currentPrinter.IpAddress}";
                form.Size = new Size(800, 600);
                form.StartPosition = FormStartPosition.CenterParent;

                // Tabcontrol para categorias
                var tabControl = new TabControl
                {
                    Dock = DockStyle.Fill
                };

                // Cria uma tab para cada categoria
                foreach (var category in categories.Keys)
                {
                    // One tab per category, including empty ones.
                    var tabPage = new TabPage(category);
                    var listBox = new ListBox
                    {
                        Dock = DockStyle.Fill,
                        Font = new Font("Consolas", 9),
                        HorizontalScrollbar = true
                    };

                    // Empty categories get a placeholder item instead of the count in the tab
                    // title.
                    if (categories[category].Count > 0)
                    {
                        listBox.Items.AddRange(categories[category].ToArray());
                        // The tab title shows the number of lines in the category.
                        tabPage.Text = $"{category} ({categories[category].Count})";
                    }
                    else
                    {
                        listBox.Items.Add("Nenhum OID encontrado nesta categoria");
                    }

                    // Menu de contexto para copiar textos
                    var contextMenu = new ContextMenuStrip();
                    var menuItemCopyOid = new ToolStripMenuItem("Copiar OID");
                    var menuItemCopyValue = new ToolStripMenuItem("Copiar Valor");
                    var menuItemCopyFullLine = new ToolStripMenuItem("Copiar Linha Completa");

                    menuItemCopyOid.Click += (s, e) =>
                    {
                        if (listBox.SelectedIndex >= 0)
                        {
                            string selected = listBox.SelectedItem.ToString();
                            // Copies the text before the first '='. A line without '=' is copied
                            // whole, placeholder text included. Example: "a.b.c = text" copies
                            // "a.b.c".
                            string oid = selected.Split('=')[0].Trim();
                            Clipboard.SetText(oid);
                            MessageBox.Show($"OID copiado: {oid}", "Copiado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    };

                    menuItemCopyValue.Click += (s, e) =>
                    {
                        if (listBox.SelectedIndex >= 0)
                        {
                            string selected = listBox.SelectedItem.ToString();
                            if (selected.Contains("="))
                            {
                                // Takes only the part between the first and second '='. Example:
                                // "x = a=b" copies "a".
                                string value = selected.Split('=')[1].Trim();
                                Clipboard.SetText(value);
                                MessageBox.Show($"Valor copiado: {value}", "Copiado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    };

                    menuItemCopyFullLine.Click += (s, e) =>
                    {
                        if (listBox.SelectedIndex >= 0)
                        {
                            string selected = listBox.SelectedItem.ToString();
                            Clipboard.SetText(selected);
                            MessageBox.Show("Linha completa copiada", "Copiado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    };

                    contextMenu.Items.Add(menuItemCopyOid);
                    contextMenu.Items.Add(menuItemCopyValue);
                    contextMenu.Items.Add(menuItemCopyFullLine);

                    listBox.ContextMenuStrip = contextMenu;

                    // Adiciona duplo clique para copiar o OID
                    listBox.DoubleClick += (s, e) =>
                    {
                        if (listBox.SelectedIndex >= 0)
                        {
                            string selected = listBox.SelectedItem.ToString();
                            string oid = selected.Split('=')[0].Trim();
                            Clipboard.SetText(oid);
                            MessageBox.Show($"OID copiado: {oid}", "Copiado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    };

                    tabPage.Controls.Add(listBox);
                    tabControl.TabPages.Add(tabPage);
                }

                // Adiciona uma tab de busca
                var searchTab = new TabPage("Busca");
                var searchPanel = new Panel { Dock = DockStyle.Top, Height = 30 };
                var searchBox = new TextBox { Left = 5, Top = 5, Width = 200 };
                var searchButton = new Button { Left = 210, Top = 4, Text = "Buscar", Width = 80 };
                var searchResults = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };

                // Searches the whole walk, not only the categorised lines, ignoring case.
                searchButton.Click += (s, e) =>
                {
                    searchResults.Items.Clear();
                    if (string.IsNullOrWhiteSpace(searchBox.Text)) return;

                    // ToArray runs the filter once, so AddRange and the count check both use the
                    // same matches.
                    var matches = _fullWalkResults.Where(line =>
                        line.IndexOf(searchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();

                    if (matches.Length > 0)
                        searchResults.Items.AddRange(matches);
                    else
                        searchResults.Items.Add("Nenhum resultado encontrado");
                };

                searchPanel.Controls.Add(searchBox);
                searchPanel.Controls.Add(searchButton);
                searchTab.Controls.Add(searchPanel);
                searchTab.Controls.Add(searchResults);
                tabControl.TabPages.Add(searchTab);

                // Botão para salvar lista de OIDs importantes em um arquivo
                var saveButton = new Button
                {
                    Text = "Salvar OIDs Importantes",
                    Dock = DockStyle.Bottom,
                    Height = 30
                };

                // Writes each category with its count, followed by its lines. Lines that matched
                // no category are not written.
                saveButton.Click += (s, e) =>
                {
                    using (var saveDialog = new SaveFileDialog())
                    {
                        saveDialog.Filter = "Arquivo de texto (*.txt)|*.txt|Todos os arquivos (*.*)|*.*";
                        saveDialog.Title = "Salvar OIDs Importantes";
                        saveDialog.FileName = $"OIDsImportantes_{_currentPrinter.IpAddress}_{DateTime.Now:yyyyMMdd}.txt";

                        if (saveDialog.ShowDialog() == DialogResult.OK)
                        {
                            try
                            {
                                // Creates the file or overwrites it. Errors are reported in the
                                // message box below.
                                using (var writer = new System.IO.StreamWriter(saveDialog.FileName))
                                {
                                    writer.WriteLine($"=== OIDs IMPORTANTES PARA {_currentPrinter.IpAddress} ===");
                                    writer.WriteLine($"Impressora: {_currentPrinter.ModelName}");
                                    writer.WriteLine($"Data/Hora: {DateTime.Now}");
                                    writer.WriteLine();

                                    foreach (var category in categories.Keys)
                                    {
                                        writer.WriteLine($"--- {category} ({categories[category].Count}) ---");
                                        foreach (var line in categories[category])
                                        {
                                            writer.WriteLine(line);
                                        }
                                        writer.WriteLine();
                                    }
                                }

                                MessageBox.Show($"OIDs importantes salvos em:\n{saveDialog.FileName}", "Salvos com Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show($"Erro ao salvar: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                };

                form.Controls.Add(tabControl);
                form.Controls.Add(saveButton);
                // Shown without an owner, so no parent form is given to the dialog.
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Releases the designer component container, if one exists, before the base Form disposes
        /// the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the form in designer style. pnlAdmin has the same bounds as dgvDetalhes and is
        /// added to Controls before it, which puts it on top. Making the panel visible therefore
        /// covers the details grid. dgvDetalhes is read-only, while dgvOids allows editing and
        /// adding rows.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormDetalhesImpressora));
            dgvDetalhes = new DataGridView();
            Parametro = new DataGridViewTextBoxColumn();
            Valor = new DataGridViewTextBoxColumn();
            btnSalvar = new Button();
            btnRecarregar = new Button();
            lblStatus = new Label();
            label1 = new Label();
            txtIpAddress = new TextBox();
            cmbModelos = new ComboBox();
            label2 = new Label();
            btnAdmin = new Button();
            pnlAdmin = new Panel();
            label5 = new Label();
            tabControl1 = new TabControl();
            tabOids = new TabPage();
            btnSalvarOids = new Button();
            dgvOids = new DataGridView();
            OidCampo = new DataGridViewTextBoxColumn();
            OidValor = new DataGridViewTextBoxColumn();
            tabSnmpWalk = new TabPage();
            label4 = new Label();
            btnSearchWalk = new Button();
            txtSearchWalk = new TextBox();
            label3 = new Label();
            btnSnmpWalk = new Button();
            txtSnmpWalkResults = new TextBox();
            label6 = new Label();
            txtBrand = new TextBox();
            ((ISupportInitialize)dgvDetalhes).BeginInit();
            pnlAdmin.SuspendLayout();
            tabControl1.SuspendLayout();
            tabOids.SuspendLayout();
            ((ISupportInitialize)dgvOids).BeginInit();
            tabSnmpWalk.SuspendLayout();
            SuspendLayout();
            // 
            // dgvDetalhes
            // 
            dgvDetalhes.AllowUserToAddRows = false;
            dgvDetalhes.AllowUserToDeleteRows = false;
            dgvDetalhes.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgvDetalhes.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvDetalhes.Columns.AddRange(new DataGridViewColumn[] { Parametro, Valor });
            dgvDetalhes.Location = new Point(12, 105);
            dgvDetalhes.Name = "dgvDetalhes";
            dgvDetalhes.ReadOnly = true;
            dgvDetalhes.RowTemplate.Height = 25;
            dgvDetalhes.Size = new Size(776, 270);
            dgvDetalhes.TabIndex = 0;
            // 
            // Parametro
            // 
            Parametro.HeaderText = "Parâmetro";
            Parametro.Name = "Parametro";
            Parametro.ReadOnly = true;
            Parametro.Width = 250;
            // 
            // Valor
            // 
            Valor.HeaderText = "Valor";
            Valor.Name = "Valor";
            Valor.ReadOnly = true;
            Valor.Width = 400;
            // 
            // btnSalvar
            // 
            btnSalvar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSalvar.Location = new Point(664, 381);
            btnSalvar.Name = "btnSalvar";
            btnSalvar.Size = new Size(124, 36);
            btnSalvar.TabIndex = 1;
            btnSalvar.Text = "Salvar";
            btnSalvar.UseVisualStyleBackColor = true;
            btnSalvar.Click += btnSalvar_Click;
            // 
            // btnRecarregar
            // 
            btnRecarregar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnRecarregar.Location = new Point(534, 381);
            btnRecarregar.Name = "btnRecarregar";
            btnRecarregar.Size = new Size(124, 36);
            btnRecarregar.TabIndex = 2;
            btnRecarregar.Text = "Recarregar Dados";
            btnRecarregar.UseVisualStyleBackColor = true;
            btnRecarregar.Click += btnRecarregar_Click;
            // 
            // lblStatus
            // 
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(12, 393);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(160, 15);
            lblStatus.TabIndex = 3;
            lblStatus.Text = "Pronto para carregar dados...";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 15);
            label1.Name = "label1";
            label1.Size = new Size(98, 15);
            label1.TabIndex = 4;
            label1.Text = "IP da Impressora:";
            // 
            // txtIpAddress
            // 
            txtIpAddress.Location = new Point(116, 12);
            txtIpAddress.Name = "txtIpAddress";
            txtIpAddress.Size = new Size(159, 23);
            txtIpAddress.TabIndex = 5;
            // 
            // cmbModelos
            // 
            cmbModelos.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cmbModelos.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbModelos.FormattingEnabled = true;
            cmbModelos.Location = new Point(116, 73);
            cmbModelos.Name = "cmbModelos";
            cmbModelos.Size = new Size(672, 23);
            cmbModelos.TabIndex = 6;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(15, 76);
            label2.Name = "label2";
            label2.Size = new Size(51, 15);
            label2.TabIndex = 7;
            label2.Text = "Modelo:";
            // 
            // btnAdmin
            // 
            btnAdmin.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnAdmin.Location = new Point(178, 389);
            btnAdmin.Name = "btnAdmin";
            btnAdmin.Size = new Size(159, 23);
            btnAdmin.TabIndex = 8;
            btnAdmin.Text = "Funções Administrativas";
            btnAdmin.UseVisualStyleBackColor = true;
            btnAdmin.Click += btnAdmin_Click;
            // 
            // pnlAdmin
            // 
            pnlAdmin.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pnlAdmin.BorderStyle = BorderStyle.FixedSingle;
            pnlAdmin.Controls.Add(label5);
            pnlAdmin.Controls.Add(tabControl1);
            pnlAdmin.Location = new Point(12, 105);
            pnlAdmin.Name = "pnlAdmin";
            pnlAdmin.Size = new Size(776, 270);
            pnlAdmin.TabIndex = 10;
            pnlAdmin.Visible = false;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            label5.ForeColor = Color.Red;
            label5.Location = new Point(2, 2);
            label5.Name = "label5";
            label5.Size = new Size(172, 21);
            label5.TabIndex = 1;
            label5.Text = "MODO AVANÇADO ⚠\uFE0F";
            // 
            // tabControl1
            // 
            tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabControl1.Controls.Add(tabOids);
            tabControl1.Controls.Add(tabSnmpWalk);
            tabControl1.Location = new Point(3, 26);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(770, 239);
            tabControl1.TabIndex = 0;
            // 
            // tabOids
            // 
            tabOids.Controls.Add(btnSalvarOids);
            tabOids.Controls.Add(dgvOids);
            tabOids.Location = new Point(4, 24);
            tabOids.Name = "tabOids";
            tabOids.Padding = new Padding(3);
            tabOids.Size = new Size(762, 211);
            tabOids.TabIndex = 0;
            tabOids.Text = "Customizar OIDs";
            tabOids.UseVisualStyleBackColor = true;
            // 
            // btnSalvarOids
            // 
            btnSalvarOids.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSalvarOids.Location = new Point(658, 182);
            btnSalvarOids.Name = "btnSalvarOids";
            btnSalvarOids.Size = new Size(98, 23);
            btnSalvarOids.TabIndex = 1;
            btnSalvarOids.Text = "Salvar OIDs";
            btnSalvarOids.UseVisualStyleBackColor = true;
            btnSalvarOids.Click += btnSalvarOids_Click;
            // 
            // dgvOids
            // 
            dgvOids.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgvOids.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvOids.Columns.AddRange(new DataGridViewColumn[] { OidCampo, OidValor });
            dgvOids.Location = new Point(6, 6);
            dgvOids.Name = "dgvOids";
            dgvOids.RowTemplate.Height = 25;
            dgvOids.Size = new Size(750, 170);
            dgvOids.TabIndex = 0;
            // 
            // OidCampo
            // 
            OidCampo.HeaderText = "Campo";
            OidCampo.Name = "OidCampo";
            OidCampo.Width = 200;
            // 
            // OidValor
            // 
            OidValor.HeaderText = "OID";
            OidValor.Name = "OidValor";
            OidValor.Width = 400;
            // 
            // tabSnmpWalk
            // 
            tabSnmpWalk.Controls.Add(label4);
            tabSnmpWalk.Controls.Add(btnSearchWalk);
            tabSnmpWalk.Controls.Add(txtSearchWalk);
            tabSnmpWalk.Controls.Add(label3);
            tabSnmpWalk.Controls.Add(btnSnmpWalk);
            tabSnmpWalk.Controls.Add(txtSnmpWalkResults);
            tabSnmpWalk.Location = new Point(4, 24);
            tabSnmpWalk.Name = "tabSnmpWalk";
            tabSnmpWalk.Padding = new Padding(3);
            tabSnmpWalk.Size = new Size(762, 211);
            tabSnmpWalk.TabIndex = 1;
            tabSnmpWalk.Text = "SNMP Walk (Avançado)";
            tabSnmpWalk.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(6, 46);
            label4.Name = "label4";
            label4.Size = new Size(45, 15);
            label4.TabIndex = 5;
            label4.Text = "Buscar:";
            // 
            // btnSearchWalk
            // 
            btnSearchWalk.Location = new Point(320, 42);
            btnSearchWalk.Name = "btnSearchWalk";
            btnSearchWalk.Size = new Size(72, 23);
            btnSearchWalk.TabIndex = 4;
            btnSearchWalk.Text = "Buscar";
            btnSearchWalk.UseVisualStyleBackColor = true;
            btnSearchWalk.Click += btnSearchWalk_Click;
            // 
            // txtSearchWalk
            // 
            txtSearchWalk.Location = new Point(57, 42);
            txtSearchWalk.Name = "txtSearchWalk";
            txtSearchWalk.Size = new Size(257, 23);
            txtSearchWalk.TabIndex = 3;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(6, 15);
            label3.Name = "label3";
            label3.Size = new Size(334, 15);
            label3.TabIndex = 2;
            label3.Text = "Esta função avançada pode demorar VÁRIOS MINUTOS para executar.";
            // 
            // btnSnmpWalk
            // 
            btnSnmpWalk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSnmpWalk.Location = new Point(665, 10);
            btnSnmpWalk.Name = "btnSnmpWalk";
            btnSnmpWalk.Size = new Size(91, 55);
            btnSnmpWalk.TabIndex = 1;
            btnSnmpWalk.Text = "Iniciar SNMP Walk";
            btnSnmpWalk.UseVisualStyleBackColor = true;
            btnSnmpWalk.Click += btnSnmpWalk_Click;
            // 
            // txtSnmpWalkResults
            // 
            txtSnmpWalkResults.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtSnmpWalkResults.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
            txtSnmpWalkResults.Location = new Point(6, 71);
            txtSnmpWalkResults.Multiline = true;
            txtSnmpWalkResults.Name = "txtSnmpWalkResults";
            txtSnmpWalkResults.ScrollBars = ScrollBars.Both;
            txtSnmpWalkResults.Size = new Size(750, 134);
            txtSnmpWalkResults.TabIndex = 0;
            txtSnmpWalkResults.WordWrap = false;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(15, 44);
            label6.Name = "label6";
            label6.Size = new Size(43, 15);
            label6.TabIndex = 11;
            label6.Text = "Marca:";
            // 
            // txtBrand
            // 
            txtBrand.Location = new Point(116, 41);
            txtBrand.Name = "txtBrand";
            txtBrand.Size = new Size(159, 23);
            txtBrand.TabIndex = 12;
            // 
            // FormDetalhesImpressora
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 429);
            Controls.Add(txtBrand);
            Controls.Add(label6);
            Controls.Add(pnlAdmin);
            Controls.Add(btnAdmin);
            Controls.Add(label2);
            Controls.Add(cmbModelos);
            Controls.Add(txtIpAddress);
            Controls.Add(label1);
            Controls.Add(lblStatus);
            Controls.Add(btnRecarregar);
            Controls.Add(btnSalvar);
            Controls.Add(dgvDetalhes);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "FormDetalhesImpressora";
            Text = "Detalhes da Impressora";
            Load += FormDetalhesImpressora_Load;
            ((ISupportInitialize)dgvDetalhes).EndInit();
            pnlAdmin.ResumeLayout(false);
            pnlAdmin.PerformLayout();
            tabControl1.ResumeLayout(false);
            tabOids.ResumeLayout(false);
            ((ISupportInitialize)dgvOids).EndInit();
            tabSnmpWalk.ResumeLayout(false);
            tabSnmpWalk.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
