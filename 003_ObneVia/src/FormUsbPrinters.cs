/*
 * Manages a list of USB printer records on a Windows Forms screen. Installed printer names fill a
 * drop-down and saved records fill a read-only grid; the add, update and delete handlers change
 * the shared list in memory and then save the whole list through UsbPrinterManager. Picking a grid
 * row loads that record into the fields and sets _isEditing, which stops the drop-down from
 * starting auto-detection and turns off the new-name duplicate check. Choosing a printer while not
 * editing, or pressing the detect or logs buttons, queries UsbPrinterDiscovery on a worker task;
 * _isDetecting disables the buttons until it ends. The send button posts each record to the
 * configured API as JSON, one request per record.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using ObneVia.Core;
using System.Threading.Tasks;

namespace ObneVia
{
    /// <summary>
    /// Formulário para gerenciamento de impressoras USB
    /// </summary>
    public class FormUsbPrinters : Form
    {
        /// <summary>
        /// The saved records. RefreshGrid wraps this same list in a BindingList, so the grid shows
        /// whatever is in it. After each add, update or delete the whole list is passed to
        /// SaveUsbPrinters.
        /// </summary>
        private List<UsbPrinter> _usbPrinters;
        private List<string> _installedPrinters;
        /// <summary>
        /// Points to an object inside _usbPrinters rather than to a copy, so btnUpdate_Click
        /// changes the listed record by assigning this object's properties. It is null when no grid
        /// row is selected.
        /// </summary>
        private UsbPrinter _selectedPrinter;
        /// <summary>
        /// True while a grid record is loaded into the fields. It stops combo changes from starting
        /// auto-detection, and ValidateForm then skips the duplicate-name check for new records.
        /// </summary>
        private bool _isEditing;
        /// <summary>
        /// True while a detection or log query runs. RefreshButtonStates disables every action
        /// button while it is set, and AutoDetectPrinterInfo returns at once if it is already set.
        /// </summary>
        private bool _isDetecting;

        private IContainer components;
        private DataGridView dgvUsbPrinters;
        private GroupBox groupBox1;
        private ComboBox cmbInstalledPrinters;
        private Label label1;
        private TextBox txtSerialNumber;
        private Label label2;
        private Button btnSendToApi;
        private Button btnDelete;
        private Button btnUpdate;
        private Button btnAdd;
        private TextBox txtNotes;
        private Label label4;
        private TextBox txtPageCount;
        private Label label3;
        private Button btnAutoDetect;
        private Button btnShowLogs;

        public FormUsbPrinters()
        {
            // InitializeComponent creates the controls and wires every handler, including Load, so
            // loading data waits until the Load event fires.
            InitializeComponent();
        }

        private void FormUsbPrinters_Load(object sender, EventArgs e)
        {
            LoadData();
            SetupDataGridView();
            RefreshButtonStates();
        }

        /// <summary>
        /// Carrega os dados
        /// </summary>
        private void LoadData()
        {
            // Carrega as impressoras instaladas
            _installedPrinters = UsbPrinterManager.GetInstalledPrinters();

            // Popula o combobox de impressoras
            cmbInstalledPrinters.Items.Clear();
            // Items are plain strings. SelectPrinter's IndexOf(printer.Name) therefore matches
            // only an exact, case-sensitive equal string.
            cmbInstalledPrinters.Items.AddRange(_installedPrinters.ToArray());

            if (cmbInstalledPrinters.Items.Count > 0)
            {
                // Going from no selection to index 0 raises SelectedIndexChanged. Because
                // _isEditing is still false, this starts AutoDetectPrinterInfo for the first
                // printer during loading. With no installed printers the combo stays empty, and
                // RefreshButtonStates and ValidateForm block detection and saving.
                cmbInstalledPrinters.SelectedIndex = 0;
            }

            // Carrega as impressoras USB já cadastradas
            _usbPrinters = UsbPrinterManager.LoadUsbPrinters();

            // Atualiza a grade
            RefreshGrid();
        }

        /// <summary>
        /// Configurar DataGridView
        /// </summary>
        private void SetupDataGridView()
        {
            // Prevents a column per public UsbPrinter property from being created whenever
            // DataSource is set, next to the fixed columns below.
            dgvUsbPrinters.AutoGenerateColumns = false;

            // Definir colunas manualmente
            dgvUsbPrinters.Columns.Clear();

            dgvUsbPrinters.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Name",
                HeaderText = "Nome da Impressora",
                DataPropertyName = "Name",
                Width = 200
            });

            dgvUsbPrinters.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "SerialNumber",
                HeaderText = "Nº de Série",
                DataPropertyName = "SerialNumber",
                Width = 150
            });

            dgvUsbPrinters.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "PageCount",
                HeaderText = "Contador",
                DataPropertyName = "PageCount",
                Width = 100
            });

            // Holds the local time of the last add or update through this form. Sending to the API
            // does not change it.
            dgvUsbPrinters.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "LastReadDate",
                HeaderText = "Última Leitura",
                DataPropertyName = "LastReadDate",
                Width = 150
            });

            dgvUsbPrinters.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Notes",
                HeaderText = "Observações",
                DataPropertyName = "Notes",
                Width = 200
            });
        }

        /// <summary>
        /// Atualiza a grade
        /// </summary>
        private void RefreshGrid()
        {
            // Clearing DataSource first makes the grid rebind, even though the new BindingList
            // wraps the same list, so added, edited and removed records appear. Rebinding can
            // change the selection and raise SelectionChanged, so the add, update and delete
            // handlers call ClearForm afterwards.
            dgvUsbPrinters.DataSource = null;
            // BindingList(IList) wraps the given list instead of copying it, so grid and
            // _usbPrinters share one set of objects.
            dgvUsbPrinters.DataSource = new BindingList<UsbPrinter>(_usbPrinters);
        }

        /// <summary>
        /// Atualiza o estado dos botões
        /// </summary>
        private void RefreshButtonStates()
        {
            // Button states come from the selection and the detection flag, and each state change
            // calls this method again. Example: with a record selected while a detection runs,
            // hasSelection is true but _isDetecting disables Update and Delete.
            bool hasSelection = _selectedPrinter != null;
            btnUpdate.Enabled = hasSelection && !_isDetecting;
            btnDelete.Enabled = hasSelection && !_isDetecting;
            // The null check is needed because the combo selection made in LoadData can start a
            // detection, which calls this method, before LoadUsbPrinters has filled the list.
            btnSendToApi.Enabled = _usbPrinters != null && _usbPrinters.Count > 0 && !_isDetecting;
            btnAutoDetect.Enabled = cmbInstalledPrinters.SelectedItem != null && !_isDetecting;
            btnShowLogs.Enabled = cmbInstalledPrinters.SelectedItem != null && !_isDetecting;
        }

        /// <summary>
        /// Limpa o formulário
        /// </summary>
        private void ClearForm()
        {
            // This runs while _isEditing still holds its old value. After editing a record, the
            // index change does not start detection. After adding, a real change of index starts
            // detection for the first printer, and its progress text in notes is wiped by the
            // lines below until results arrive.
            if (cmbInstalledPrinters.Items.Count > 0)
            {
                cmbInstalledPrinters.SelectedIndex = 0;
            }

            txtSerialNumber.Text = string.Empty;
            txtPageCount.Text = string.Empty;
            txtNotes.Text = string.Empty;

            _selectedPrinter = null;
            _isEditing = false;
            // Tira a seleção da grade (SelectionChanged atualiza os botões), para que um clique na
            // mesma linha volte a editar o registro
            dgvUsbPrinters.ClearSelection();
        }

        /// <summary>
        /// Seleciona uma impressora para edição
        /// </summary>
        private void SelectPrinter(UsbPrinter printer)
        {
            // _isEditing is set before the combo index changes. The SelectedIndexChanged raised
            // below then does not start auto-detection and does not overwrite the record's values
            // loaded after it.
            _selectedPrinter = printer;
            _isEditing = true;

            // The match is exact and case-sensitive. A record saved as "hp laserjet" with "HP
            // LaserJet" installed gives -1 and leaves the combo empty.
            int index = cmbInstalledPrinters.Items.IndexOf(printer.Name);
            // If the saved name is no longer among the installed printers, the combo is left
            // with no item, so Update asks for an installed printer instead of saving another
            // printer's name onto this record.
            if (index >= 0)
            {
                cmbInstalledPrinters.SelectedIndex = index;
            }
            else
            {
                cmbInstalledPrinters.SelectedIndex = -1;
            }

            txtSerialNumber.Text = printer.SerialNumber;
            // The counter is shown as plain digits, so it parses back through long.Parse when
            // Update saves.
            txtPageCount.Text = printer.PageCount.ToString();
            txtNotes.Text = printer.Notes;
        }

        /// <summary>
        /// Valida o formulário
        /// </summary>
        private bool ValidateForm()
        {
            // With a DropDownList combo, -1 only happens when no printers are installed or when
            // the record being edited names a printer that is no longer installed.
            if (cmbInstalledPrinters.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione uma impressora instalada.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Whitespace-only serials are refused here. Add and Update store the trimmed text.
            if (string.IsNullOrWhiteSpace(txtSerialNumber.Text))
            {
                MessageBox.Show("Informe o número de série da impressora.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtPageCount.Text))
            {
                MessageBox.Show("Informe o contador de páginas atual.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // long.TryParse with the default integer style accepts surrounding spaces and a sign,
            // so " -5 " passes as -5. Decimals, group separators such as "1.000", and values
            // beyond the long range fail. Passing here also guarantees that the later long.Parse
            // calls succeed.
            if (!long.TryParse(txtPageCount.Text, out long pageCount))
            {
                MessageBox.Show("O contador de páginas deve ser um número válido.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Verifica se já existe uma impressora com o mesmo nome (apenas ao adicionar novo)
            string selectedPrinterName = cmbInstalledPrinters.SelectedItem.ToString();
            // Only new records are checked here, case-insensitively. With "HP LaserJet" already
            // saved, adding "hp laserjet" is refused. During edits this check is skipped, and
            // btnUpdate_Click runs its own check that leaves out the record being edited.
            if (!_isEditing && _usbPrinters.Any(p => p.Name.Equals(selectedPrinterName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Já existe uma impressora USB cadastrada com este nome.",
                    "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The order is validate, append, save the whole list, rebind the grid, then clear the
        /// form. The new row is bound before ClearForm resets the selection and the editing state.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            if (!ValidateForm())
            {
                return;
            }

            // Cria a nova impressora USB
            UsbPrinter newPrinter = new UsbPrinter
            {
                Name = cmbInstalledPrinters.SelectedItem.ToString(),
                SerialNumber = txtSerialNumber.Text.Trim(),
                PageCount = long.Parse(txtPageCount.Text.Trim()),
                LastReadDate = DateTime.Now,
                Notes = txtNotes.Text.Trim()
            };

            // Adiciona à lista
            _usbPrinters.Add(newPrinter);

            // Salva as impressoras
            UsbPrinterManager.SaveUsbPrinters(_usbPrinters);

            // Atualiza a grade
            RefreshGrid();

            // Limpa o formulário
            ClearForm();

            MessageBox.Show("Impressora USB adicionada com sucesso!", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            // The button is disabled without a selection; this check also returns early if the
            // handler runs anyway.
            if (_selectedPrinter == null)
            {
                MessageBox.Show("Selecione uma impressora para atualizar.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!ValidateForm())
            {
                return;
            }

            // The name check is needed only when the printer changes. With records "A" and "B",
            // moving A's record to "b" is refused because B matches case-insensitively. Moving it
            // to "a" passes because it equals the old name.
            string oldName = _selectedPrinter.Name;
            // SelectedItem is not null here because ValidateForm refused index -1.
            string newName = cmbInstalledPrinters.SelectedItem.ToString();

            // Verifica se o novo nome já existe (se for diferente do atual)
            if (!oldName.Equals(newName, StringComparison.OrdinalIgnoreCase) &&
                _usbPrinters.Any(p => p != _selectedPrinter && p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Já existe uma impressora USB cadastrada com este nome.",
                    "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Atualiza os dados
            _selectedPrinter.Name = newName;
            _selectedPrinter.SerialNumber = txtSerialNumber.Text.Trim();
            _selectedPrinter.PageCount = long.Parse(txtPageCount.Text.Trim());
            // The read date is refreshed on every update, even when only the notes changed.
            _selectedPrinter.LastReadDate = DateTime.Now;
            _selectedPrinter.Notes = txtNotes.Text.Trim();

            // Salva as alterações
            UsbPrinterManager.SaveUsbPrinters(_usbPrinters);

            // Atualiza a grade
            RefreshGrid();

            // Limpa o formulário
            ClearForm();

            MessageBox.Show("Impressora USB atualizada com sucesso!", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (_selectedPrinter == null)
            {
                MessageBox.Show("Selecione uma impressora para excluir.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Nothing is removed, saved or cleared unless the user answers Yes. Then the list is
            // saved before the grid is rebound and the form cleared.
            if (MessageBox.Show($"Tem certeza que deseja excluir a impressora '{_selectedPrinter.Name}'?",
                "Confirmar Exclusão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _usbPrinters.Remove(_selectedPrinter);

                UsbPrinterManager.SaveUsbPrinters(_usbPrinters);

                RefreshGrid();

                ClearForm();

                MessageBox.Show("Impressora USB excluída com sucesso!", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Requests are awaited one at a time in list order, so they never overlap and control
        /// returns to the UI thread after each one. The first non-success status throws and ends
        /// the loop: earlier records have then been posted and later ones have not. One catch
        /// reports that error or any network or configuration failure.
        /// </summary>
        private async void btnSendToApi_Click(object sender, EventArgs e)
        {
            if (_usbPrinters.Count == 0)
            {
                MessageBox.Show("Não há impressoras USB para enviar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Obtém a URL da API do Registro
                string apiUrl = RegistryConfig.GetApiUrl();

                // A missing URL stops the handler before any request is built.
                if (string.IsNullOrWhiteSpace(apiUrl))
                {
                    MessageBox.Show("URL da API não configurada. Configure a API em Ferramentas > Configurações.",
                        "Configuração Necessária", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                using (HttpClient httpClient = new HttpClient())
                {
                    foreach (var printer in _usbPrinters)
                    {
                        // LastReadDate is set to the moment of sending, not the stored record's
                        // date, and ConnectionType is always "USB". Json.NET uses the anonymous
                        // type's property names as the JSON keys.
                        var jsonData = new
                        {
                            Name = printer.Name,
                            SerialNumber = printer.SerialNumber,
                            PageCount = printer.PageCount,
                            LastReadDate = DateTime.Now,
                            Notes = printer.Notes,
                            ConnectionType = "USB"
                        };

                        var content = new StringContent(JsonConvert.SerializeObject(jsonData), Encoding.UTF8, "application/json");

                        // Adiciona o endpoint para impressoras USB
                        string endpoint = $"{apiUrl}/usbprinters";

                        // Every record is posted to the same endpoint: the configured base URL
                        // with "/usbprinters" appended.
                        HttpResponseMessage response = await httpClient.PostAsync(endpoint, content);

                        if (!response.IsSuccessStatusCode)
                        {
                            // The response body goes into the exception text, so the error box
                            // shows both the status code and the server's message.
                            var responseContent = await response.Content.ReadAsStringAsync();
                            throw new Exception($"Erro ao enviar dados para a API: {response.StatusCode} - {responseContent}");
                        }
                    }

                    // Reached only when every record got a success status.
                    MessageBox.Show("Dados de impressoras USB enviados com sucesso para a API!", "Envio Concluído", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao enviar dados para a API: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs for user clicks and for selection changes caused by RefreshGrid and ClearForm. When
        /// no row bound to a UsbPrinter is selected, the editing state is dropped. Add then checks
        /// for duplicates again and combo changes can start detection.
        /// </summary>
        private void dgvUsbPrinters_SelectionChanged(object sender, EventArgs e)
        {
            if (dgvUsbPrinters.SelectedRows.Count > 0 &&
                dgvUsbPrinters.SelectedRows[0].DataBoundItem is UsbPrinter selectedPrinter)
            {
                SelectPrinter(selectedPrinter);
            }
            else
            {
                _selectedPrinter = null;
                _isEditing = false;
            }

            RefreshButtonStates();
        }

        private void cmbInstalledPrinters_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Quando o usuário seleciona uma impressora no combobox, 
            // tenta auto-detectar as informações da impressora
            if (!_isEditing && cmbInstalledPrinters.SelectedItem != null)
            {
                // Skipped while editing, so loading a saved record keeps its serial and counter.
                // Also skipped when SelectedItem is null, as after SelectPrinter sets index -1.
                AutoDetectPrinterInfo(cmbInstalledPrinters.SelectedItem.ToString());
            }
        }

        /// <summary>
        /// Auto-detecta informações da impressora USB selecionada
        /// </summary>
        private async void AutoDetectPrinterInfo(string printerName)
        {
            // The flag is read and set on the UI thread before the first await. A combo change
            // during a running detection therefore returns here instead of starting a second
            // query.
            if (_isDetecting)
            {
                return;
            }

            _isDetecting = true;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                // Mostra mensagem de detecção
                txtSerialNumber.Text = "";
                txtPageCount.Text = "";
                // Serial and counter are emptied first, so a field the detection cannot fill stays
                // blank instead of keeping the previous printer's value.
                txtNotes.Text = "Detectando informações da impressora...";
                RefreshButtonStates();

                // Executa a detecção em uma task separada para não bloquear a UI
                var printerInfo = await Task.Run(() =>
                {
                    // Verifica se é uma impressora USB
                    bool isUsbPrinter = UsbPrinterDiscovery.GetUsbPrinters()
                        .Any(p => p.Name == printerName);

                    if (isUsbPrinter)
                    {
                        // Tenta obter informações via WMI
                        return UsbPrinterDiscovery.GetPrinterInfoViaWmi(printerName);
                    }
                    // A printer missing from the discovery's USB list, by exact name, gets a
                    // one-entry dictionary with an Error key instead of an exception.
                    return new Dictionary<string, string>
                    {
                        { "Error", "Impressora não detectada como USB. Os dados podem precisar ser inseridos manualmente." }
                    };
                });

                // Atualiza UI com os resultados, a menos que um registro salvo tenha sido
                // selecionado para edição durante a detecção
                if (!_isEditing)
                {
                    // UpdateUIWithPrinterInfo runs its own discovery and WMI query on the UI
                    // thread and fills the fields from that result.
                    UpdateUIWithPrinterInfo(printerName);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the worker task arrive here because await rethrows them on the
                // UI thread.
                txtNotes.Text = $"Erro na detecção automática: {ex.Message}";
            }
            finally
            {
                // Runs on success and on failure, so the cursor comes back and the buttons are
                // enabled again whatever happened.
                this.Cursor = Cursors.Default;
                _isDetecting = false;
                RefreshButtonStates();
            }
        }

        /// <summary>
        /// Atualiza a UI com as informações detectadas da impressora
        /// </summary>
        private void UpdateUIWithPrinterInfo(string printerName)
        {
            // A field is written only when the dictionary holds a non-empty value for its key. A
            // missing serial or counter leaves the box as it was, which is empty after
            // AutoDetectPrinterInfo's reset.
            try
            {
                // Verifica se é uma impressora USB
                bool isUsbPrinter = UsbPrinterDiscovery.GetUsbPrinters()
                    .Any(p => p.Name == printerName);

                if (isUsbPrinter)
                {
                    // Obtém informações através do método WMI
                    var printerInfo = UsbPrinterDiscovery.GetPrinterInfoViaWmi(printerName);

                    // Atualiza número de série se disponível
                    if (printerInfo.TryGetValue("SerialNumber", out string serialNumber) && !string.IsNullOrEmpty(serialNumber))
                    {
                        txtSerialNumber.Text = serialNumber;
                    }

                    // Atualiza contador de páginas se disponível
                    if (printerInfo.TryGetValue("EstimatedPageCount", out string pageCount) && !string.IsNullOrEmpty(pageCount))
                    {
                        // The counter text is copied as given. It is checked as a number only when
                        // Add or Update calls ValidateForm, where a value such as "1,234" would be
                        // refused.
                        txtPageCount.Text = pageCount;
                    }

                    // Constrói mensagem de status
                    var statusMessage = new System.Text.StringBuilder();

                    // Each present key among Manufacturer, Model, DriverName, PortName and
                    // StatusInfo adds one labelled line. With none of them, the generic success
                    // text below is shown.
                    if (printerInfo.TryGetValue("Manufacturer", out string manufacturer) && !string.IsNullOrEmpty(manufacturer))
                    {
                        statusMessage.AppendLine($"Fabricante: {manufacturer}");
                    }

                    if (printerInfo.TryGetValue("Model", out string model) && !string.IsNullOrEmpty(model))
                    {
                        statusMessage.AppendLine($"Modelo: {model}");
                    }

                    if (printerInfo.TryGetValue("DriverName", out string driverName) && !string.IsNullOrEmpty(driverName))
                    {
                        statusMessage.AppendLine($"Driver: {driverName}");
                    }

                    if (printerInfo.TryGetValue("PortName", out string portName) && !string.IsNullOrEmpty(portName))
                    {
                        statusMessage.AppendLine($"Porta: {portName}");
                    }

                    if (printerInfo.TryGetValue("StatusInfo", out string statusInfo) && !string.IsNullOrEmpty(statusInfo))
                    {
                        statusMessage.AppendLine($"Status: {statusInfo}");
                    }

                    // Atualiza o campo Notes com as informações
                    if (statusMessage.Length > 0)
                    {
                        txtNotes.Text = statusMessage.ToString();
                    }
                    else
                    {
                        txtNotes.Text = "Informações detectadas com sucesso.";
                    }

                    // Se houve erro, mostra mensagem
                    if (printerInfo.TryGetValue("Error", out string errorMessage) && !string.IsNullOrEmpty(errorMessage))
                    {
                        // The error is appended after the status text, so notes can show detected
                        // fields and an error line together.
                        txtNotes.Text += $"\r\nErro na detecção: {errorMessage}";
                    }
                }
                else
                {
                    // Shown when the name is not in the discovery's USB list by exact,
                    // case-sensitive comparison.
                    txtNotes.Text = "Impressora não detectada como USB. Os dados podem precisar ser inseridos manualmente.";
                }
            }
            catch (Exception ex)
            {
                txtNotes.Text = $"Erro na detecção automática: {ex.Message}";
            }
        }

        /// <summary>
        /// Detecta informações da impressora selecionada
        /// </summary>
        private async void btnAutoDetect_Click(object sender, EventArgs e)
        {
            // Unlike the combo handler, this does not check _isEditing. Detected values can
            // overwrite a loaded record's fields, and Update then saves them.
            if (cmbInstalledPrinters.SelectedItem == null)
            {
                MessageBox.Show("Selecione uma impressora primeiro.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string printerName = cmbInstalledPrinters.SelectedItem.ToString();

            // There is no early return on _isDetecting here. Overlapping runs are prevented only
            // because RefreshButtonStates disables this button while the flag is set.
            _isDetecting = true;
            this.Cursor = Cursors.WaitCursor;

            // Desabilita o botão enquanto faz a detecção
            txtNotes.Text = "Detectando informações detalhadas da impressora...\r\nEste processo pode levar alguns segundos.";
            RefreshButtonStates();

            try
            {
                // Executa a detecção em uma task separada para não bloquear a UI
                var printerInfo = await Task.Run(() =>
                {
                    // Verifica se é uma impressora USB
                    bool isUsbPrinter = UsbPrinterDiscovery.GetUsbPrinters()
                        .Any(p => p.Name == printerName);

                    if (!isUsbPrinter)
                    {
                        // Throwing inside the task makes await rethrow it. A non-USB printer
                        // therefore reaches the catch below and shows an error box, instead of the
                        // Error dictionary that AutoDetectPrinterInfo uses.
                        throw new Exception("Esta impressora não foi detectada como USB.");
                    }

                    // Tenta obter informações completas via WMI
                    return UsbPrinterDiscovery.GetPrinterInfoViaWmi(printerName);
                });

                // Atualiza a UI com todas as informações detectadas
                UpdateUIWithDetailedPrinterInfo(printerName);
            }
            catch (Exception ex)
            {
                // The error is shown both in a message box and in notes, replacing the progress
                // text.
                MessageBox.Show($"Erro ao detectar informações: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtNotes.Text = $"Erro na detecção: {ex.Message}";
            }
            finally
            {
                this.Cursor = Cursors.Default;
                _isDetecting = false;
                RefreshButtonStates();
            }
        }

        /// <summary>
        /// Atualiza a UI com todas as informações detalhadas detectadas
        /// </summary>
        private void UpdateUIWithDetailedPrinterInfo(string printerName)
        {
            // Queries WMI again on the calling thread and builds one text: the known fields first,
            // then every other key, then any error.
            try
            {
                // Obtém informações detalhadas
                var printerInfo = UsbPrinterDiscovery.GetPrinterInfoViaWmi(printerName);

                // Atualiza número de série
                if (printerInfo.TryGetValue("SerialNumber", out string serialNumber) && !string.IsNullOrEmpty(serialNumber))
                {
                    txtSerialNumber.Text = serialNumber;
                }

                // Atualiza contador de páginas
                if (printerInfo.TryGetValue("EstimatedPageCount", out string pageCount) && !string.IsNullOrEmpty(pageCount))
                {
                    txtPageCount.Text = pageCount;
                }

                // Constrói a mensagem com todas as informações disponíveis
                var detailedInfo = new System.Text.StringBuilder();
                detailedInfo.AppendLine("=== INFORMAÇÕES DETALHADAS ===");

                // Adiciona cada campo disponível
                var fieldsToShow = new[] { "Manufacturer", "Model", "DriverName", "PortName", "StatusInfo", "DeviceID" };

                // Fixed fields appear in array order, and only when their value is not empty.
                foreach (var field in fieldsToShow)
                {
                    if (printerInfo.TryGetValue(field, out string value) && !string.IsNullOrEmpty(value))
                    {
                        detailedInfo.AppendLine($"{field}: {value}");
                    }
                }

                detailedInfo.AppendLine("\n=== DADOS ADICIONAIS ===");

                // Mostra todos os outros dados
                foreach (var item in printerInfo)
                {
                    // Every key not shown above, and not the serial, counter or error, is listed
                    // even when its value is empty. An entry TotalJobs with "3" appears as
                    // "TotalJobs: 3".
                    if (!fieldsToShow.Contains(item.Key) &&
                        item.Key != "SerialNumber" &&
                        item.Key != "EstimatedPageCount" &&
                        item.Key != "Error")
                    {
                        detailedInfo.AppendLine($"{item.Key}: {item.Value}");
                    }
                }

                // Mostra erros se houver
                if (printerInfo.TryGetValue("Error", out string error) && !string.IsNullOrEmpty(error))
                {
                    detailedInfo.AppendLine($"\n=== ERROS ===\n{error}");
                }

                // Atualiza o campo de notas
                txtNotes.Text = detailedInfo.ToString();

                // Mostra uma mensagem de resumo
                if (!string.IsNullOrEmpty(txtSerialNumber.Text) && !string.IsNullOrEmpty(txtPageCount.Text))
                {
                    // This branch and the three below pick the summary from the text boxes, not
                    // from the dictionary. A serial or counter already in a box before detection
                    // counts as detected.
                    MessageBox.Show($"Número de série e contador de páginas detectados com sucesso!",
                        "Detecção Completa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (!string.IsNullOrEmpty(txtSerialNumber.Text))
                {
                    MessageBox.Show($"Número de série detectado com sucesso, mas não foi possível obter o contador de páginas.",
                        "Detecção Parcial", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (!string.IsNullOrEmpty(txtPageCount.Text))
                {
                    MessageBox.Show($"Contador de páginas detectado com sucesso, mas não foi possível obter o número de série.",
                        "Detecção Parcial", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show($"Não foi possível detectar automaticamente o número de série e o contador de páginas. Você precisará inserir essas informações manualmente.",
                        "Detecção Falhou", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // WMI or formatting failures appear only in notes. Here, unlike the button's own
                // catch, no message box is shown.
                txtNotes.Text = $"Erro ao processar informações: {ex.Message}";
            }
        }

        /// <summary>
        /// The USB check runs on the UI thread before the flag and wait cursor are set, so a
        /// non-USB printer returns without disabling any button. Only the WMI query moves to a
        /// worker task.
        /// </summary>
        private async void btnShowLogs_Click(object sender, EventArgs e)
        {
            if (cmbInstalledPrinters.SelectedItem == null)
            {
                MessageBox.Show("Selecione uma impressora primeiro.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string printerName = cmbInstalledPrinters.SelectedItem.ToString();

            // Verifica se é uma impressora USB
            bool isUsbPrinter = UsbPrinterDiscovery.GetUsbPrinters()
                .Any(p => p.Name == printerName);

            if (!isUsbPrinter)
            {
                MessageBox.Show("Esta impressora não foi detectada como USB.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _isDetecting = true;
            this.Cursor = Cursors.WaitCursor;
            RefreshButtonStates();

            try
            {
                // Executa em task separada
                var printerInfo = await Task.Run(() =>
                {
                    return UsbPrinterDiscovery.GetPrinterInfoViaWmi(printerName);
                });

                // Cria um StringBuilder para formatar as informações
                StringBuilder info = new StringBuilder();
                // The report lists basic data, counters, identification, status, other keys and
                // errors, in that order. Each section prints only non-empty values.
                info.AppendLine($"=== INFORMAÇÕES DETALHADAS DA IMPRESSORA: {printerName} ===\n");

                // Seção de informações básicas
                var basicFields = new[] { "PortName", "DriverName", "DeviceID", "Manufacturer", "Model" };
                info.AppendLine("INFORMAÇÕES BÁSICAS:");
                foreach (var field in basicFields)
                {
                    if (printerInfo.TryGetValue(field, out string value) && !string.IsNullOrEmpty(value))
                    {
                        info.AppendLine($"{field}: {value}");
                    }
                }
                info.AppendLine();

                // Seção de contadores
                var counterFields = new[] { "EstimatedPageCount", "TotalPages", "TotalJobs" };
                info.AppendLine("CONTADORES:");
                // Each of the counter, identification, status and other sections prints a
                // placeholder line when none of its keys has a non-empty value.
                bool hasCounters = false;
                foreach (var field in counterFields)
                {
                    if (printerInfo.TryGetValue(field, out string value) && !string.IsNullOrEmpty(value))
                    {
                        info.AppendLine($"{field}: {value}");
                        hasCounters = true;
                    }
                }
                if (!hasCounters)
                {
                    info.AppendLine("Nenhum contador disponível");
                }
                info.AppendLine();

                // Seção de identificação
                var identificationFields = new[] { "SerialNumber" };
                info.AppendLine("INFORMAÇÕES DE IDENTIFICAÇÃO:");
                bool hasIdentification = false;
                foreach (var field in identificationFields)
                {
                    if (printerInfo.TryGetValue(field, out string value) && !string.IsNullOrEmpty(value))
                    {
                        info.AppendLine($"{field}: {value}");
                        hasIdentification = true;
                    }
                }
                if (!hasIdentification)
                {
                    info.AppendLine("Número de série não disponível");
                }
                info.AppendLine();

                // Seção de status
                var statusFields = new[] { "StatusInfo", "Status", "State", "StateReason" };
                info.AppendLine("STATUS:");
                bool hasStatus = false;
                foreach (var field in statusFields)
                {
                    if (printerInfo.TryGetValue(field, out string value) && !string.IsNullOrEmpty(value))
                    {
                        info.AppendLine($"{field}: {value}");
                        hasStatus = true;
                    }
                }
                if (!hasStatus)
                {
                    info.AppendLine("Informações de status não disponíveis");
                }
                info.AppendLine();

                // Mostra outras informações
                info.AppendLine("OUTRAS INFORMAÇÕES:");
                bool hasOtherInfo = false;
                // The last section lists the remaining non-empty keys. It excludes every key named
                // in the section arrays and the Error key, so no key is printed in more than one
                // section.
                foreach (var item in printerInfo)
                {
                    if (!basicFields.Contains(item.Key) &&
                        !counterFields.Contains(item.Key) &&
                        !identificationFields.Contains(item.Key) &&
                        !statusFields.Contains(item.Key) &&
                        item.Key != "Error" &&
                        !string.IsNullOrEmpty(item.Value))
                    {
                        info.AppendLine($"{item.Key}: {item.Value}");
                        hasOtherInfo = true;
                    }
                }
                if (!hasOtherInfo)
                {
                    info.AppendLine("Nenhuma informação adicional disponível");
                }

                // Mostra erros se houver
                if (printerInfo.TryGetValue("Error", out string error) && !string.IsNullOrEmpty(error))
                {
                    info.AppendLine("\nERROS:");
                    info.AppendLine(error);
                }

                // Cria um formulário simples para exibir as informações
                using (Form logsForm = new Form())
                {
                    // The dialog is built in code, shown modally with this form as owner, and
                    // disposed by the using block when closed. The finally below runs only after
                    // the dialog closes, so the buttons stay disabled while it is open.
                    logsForm.Text = $"Informações da Impressora: {printerName}";
                    logsForm.Size = new Size(800, 600);
                    logsForm.StartPosition = FormStartPosition.CenterParent;

                    TextBox txtInfo = new TextBox
                    {
                        Multiline = true,
                        ReadOnly = true,
                        ScrollBars = ScrollBars.Both,
                        WordWrap = false,
                        Dock = DockStyle.Fill,
                        Font = new Font("Consolas", 9),
                        Text = info.ToString()
                    };

                    logsForm.Controls.Add(txtInfo);
                    logsForm.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao obter informações da impressora: {ex.Message}",
                    "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
                _isDetecting = false;
                RefreshButtonStates();
            }
        }

        /// <summary>
        /// Disposes the designer container when it exists. base.Dispose then disposes the form and
        /// its child controls.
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
        /// Creates and places the controls and wires their events. The combo uses DropDownList, so
        /// only listed names can be chosen. The grid is read-only with full-row selection, so
        /// clicking any cell fills SelectedRows for the SelectionChanged handler.
        /// </summary>
        private void InitializeComponent()
        {
            dgvUsbPrinters = new DataGridView();
            groupBox1 = new GroupBox();
            btnShowLogs = new Button();
            btnAutoDetect = new Button();
            btnSendToApi = new Button();
            btnDelete = new Button();
            btnUpdate = new Button();
            btnAdd = new Button();
            txtNotes = new TextBox();
            label4 = new Label();
            txtPageCount = new TextBox();
            label3 = new Label();
            txtSerialNumber = new TextBox();
            label2 = new Label();
            cmbInstalledPrinters = new ComboBox();
            label1 = new Label();
            ((ISupportInitialize)dgvUsbPrinters).BeginInit();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // dgvUsbPrinters
            // 
            dgvUsbPrinters.AllowUserToAddRows = false;
            dgvUsbPrinters.AllowUserToDeleteRows = false;
            dgvUsbPrinters.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgvUsbPrinters.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvUsbPrinters.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvUsbPrinters.Location = new Point(12, 196);
            dgvUsbPrinters.Name = "dgvUsbPrinters";
            dgvUsbPrinters.ReadOnly = true;
            dgvUsbPrinters.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvUsbPrinters.Size = new Size(776, 253);
            dgvUsbPrinters.TabIndex = 0;
            dgvUsbPrinters.SelectionChanged += dgvUsbPrinters_SelectionChanged;
            // 
            // groupBox1
            // 
            groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            groupBox1.Controls.Add(btnShowLogs);
            groupBox1.Controls.Add(btnAutoDetect);
            groupBox1.Controls.Add(btnSendToApi);
            groupBox1.Controls.Add(btnDelete);
            groupBox1.Controls.Add(btnUpdate);
            groupBox1.Controls.Add(btnAdd);
            groupBox1.Controls.Add(txtNotes);
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(txtPageCount);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(txtSerialNumber);
            groupBox1.Controls.Add(label2);
            groupBox1.Controls.Add(cmbInstalledPrinters);
            groupBox1.Controls.Add(label1);
            groupBox1.Location = new Point(12, 12);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(776, 178);
            groupBox1.TabIndex = 1;
            groupBox1.TabStop = false;
            groupBox1.Text = "Adicionar/Editar Impressora USB";
            // 
            // btnShowLogs
            // 
            btnShowLogs.Location = new Point(496, 55);
            btnShowLogs.Name = "btnShowLogs";
            btnShowLogs.Size = new Size(132, 30);
            btnShowLogs.TabIndex = 13;
            btnShowLogs.Text = "Exibir Logs";
            btnShowLogs.UseVisualStyleBackColor = true;
            btnShowLogs.Click += btnShowLogs_Click;
            // 
            // btnAutoDetect
            // 
            btnAutoDetect.Location = new Point(496, 19);
            btnAutoDetect.Name = "btnAutoDetect";
            btnAutoDetect.Size = new Size(132, 30);
            btnAutoDetect.TabIndex = 12;
            btnAutoDetect.Text = "Auto-Detectar";
            btnAutoDetect.UseVisualStyleBackColor = true;
            btnAutoDetect.Click += btnAutoDetect_Click;
            // 
            // btnSendToApi
            // 
            btnSendToApi.Location = new Point(634, 127);
            btnSendToApi.Name = "btnSendToApi";
            btnSendToApi.Size = new Size(132, 30);
            btnSendToApi.TabIndex = 11;
            btnSendToApi.Text = "Enviar para API";
            btnSendToApi.UseVisualStyleBackColor = true;
            btnSendToApi.Click += btnSendToApi_Click;
            // 
            // btnDelete
            // 
            btnDelete.Location = new Point(634, 91);
            btnDelete.Name = "btnDelete";
            btnDelete.Size = new Size(132, 30);
            btnDelete.TabIndex = 10;
            btnDelete.Text = "Excluir";
            btnDelete.UseVisualStyleBackColor = true;
            btnDelete.Click += btnDelete_Click;
            // 
            // btnUpdate
            // 
            btnUpdate.Location = new Point(634, 55);
            btnUpdate.Name = "btnUpdate";
            btnUpdate.Size = new Size(132, 30);
            btnUpdate.TabIndex = 9;
            btnUpdate.Text = "Atualizar";
            btnUpdate.UseVisualStyleBackColor = true;
            btnUpdate.Click += btnUpdate_Click;
            // 
            // btnAdd
            // 
            btnAdd.Location = new Point(634, 19);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new Size(132, 30);
            btnAdd.TabIndex = 8;
            btnAdd.Text = "Adicionar";
            btnAdd.UseVisualStyleBackColor = true;
            btnAdd.Click += btnAdd_Click;
            // 
            // txtNotes
            // 
            txtNotes.Location = new Point(135, 112);
            txtNotes.Multiline = true;
            txtNotes.Name = "txtNotes";
            txtNotes.Size = new Size(342, 52);
            txtNotes.TabIndex = 7;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(6, 115);
            label4.Name = "label4";
            label4.Size = new Size(77, 15);
            label4.TabIndex = 6;
            label4.Text = "Observações:";
            // 
            // txtPageCount
            // 
            txtPageCount.Location = new Point(135, 83);
            txtPageCount.Name = "txtPageCount";
            txtPageCount.Size = new Size(100, 23);
            txtPageCount.TabIndex = 5;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(6, 86);
            label3.Name = "label3";
            label3.Size = new Size(113, 15);
            label3.TabIndex = 4;
            label3.Text = "Contador de Páginas:";
            // 
            // txtSerialNumber
            // 
            txtSerialNumber.Location = new Point(135, 51);
            txtSerialNumber.Name = "txtSerialNumber";
            txtSerialNumber.Size = new Size(342, 23);
            txtSerialNumber.TabIndex = 3;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(6, 54);
            label2.Name = "label2";
            label2.Size = new Size(102, 15);
            label2.TabIndex = 2;
            label2.Text = "Número de Série:";
            // 
            // cmbInstalledPrinters
            // 
            cmbInstalledPrinters.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbInstalledPrinters.FormattingEnabled = true;
            cmbInstalledPrinters.Location = new Point(135, 19);
            cmbInstalledPrinters.Name = "cmbInstalledPrinters";
            cmbInstalledPrinters.Size = new Size(342, 23);
            cmbInstalledPrinters.TabIndex = 1;
            cmbInstalledPrinters.SelectedIndexChanged += cmbInstalledPrinters_SelectedIndexChanged;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(6, 22);
            label1.Name = "label1";
            label1.Size = new Size(123, 15);
            label1.TabIndex = 0;
            label1.Text = "Impressora Instalada:";
            // 
            // FormUsbPrinters
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 461);
            Controls.Add(groupBox1);
            Controls.Add(dgvUsbPrinters);
            Name = "FormUsbPrinters";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Gerenciamento de Impressoras USB";
            Load += FormUsbPrinters_Load;
            ((ISupportInitialize)dgvUsbPrinters).EndInit();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
