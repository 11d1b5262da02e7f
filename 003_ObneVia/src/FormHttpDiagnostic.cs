/*
 * A dialog for inspecting and repairing the per-printer HTTP data configurations kept by
 * PersistenceManager. The first tab shows a text report for all printers from HttpConfigDebugger,
 * can run a repair over all of them, and can export that text to a file. The second tab works on
 * one printer chosen from a combo box: it shows its report, lists its HttpDataConfigs entries,
 * repairs it, or removes one entry. Every change made here is saved by writing the whole loaded
 * list back with PersistenceManager.SavePrinters, and the view is then refreshed.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using ObneVia.Core;

namespace ObneVia
{
    public class FormHttpDiagnostic : Form
    {
        private TextBox txtDiagnosticOutput;
        private Button btnVerifyAll;
        private Button btnRepairAll;
        private Button btnExportDiagnostic;
        private Button btnClose;
        private TabControl tabControl;
        private TabPage tabDiagnostic;
        private TabPage tabPrinterDetail;
        private ComboBox cmbPrinters;
        private TextBox txtPrinterDetail;
        private Button btnVerifyPrinter;
        private Button btnRepairPrinter;
        private Button btnReload;
        private ListBox lstHttpConfigs;
        private Label lblPrinterHttpConfigs;
        private Button btnRemoveConfig;
        
        /// <summary>
        /// Loaded list whose order matches cmbPrinters item by item, so a combo index is also an
        /// index into this list; saves always write this whole list.
        /// </summary>
        private List<MonitoredPrinter> _allPrinters;
        /// <summary>
        /// Always an element of _allPrinters or null, so edits made through it are included when
        /// _allPrinters is saved; null disables the per-printer buttons.
        /// </summary>
        private MonitoredPrinter _selectedPrinter;
        
        public FormHttpDiagnostic()
        {
            // Controls must exist before LoadPrinters fills them, so this order is required.
            InitializeComponent();
            LoadPrinters();
        }
        
        private void LoadPrinters()
        {
            try
            {
                // Any exception here or in the summary below is caught and shown as a message, and
                // the form stays open.
                _allPrinters = PersistenceManager.LoadPrinters();
                cmbPrinters.Items.Clear();
                
                foreach (var p in _allPrinters)
                {
                    cmbPrinters.Items.Add($"{p.IpAddress} - {p.ModelName}");
                }
                
                // Setting SelectedIndex raises cmbPrinters_SelectedIndexChanged, which fills the
                // detail tab. With zero printers no event fires, so the previous _selectedPrinter
                // is dropped here and the detail tab shows that none is selected.
                if (cmbPrinters.Items.Count > 0)
                    cmbPrinters.SelectedIndex = 0;
                else
                {
                    _selectedPrinter = null;
                    UpdatePrinterDetail();
                }
                
                UpdateDiagnosticSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao carregar impressoras: {ex.Message}", "Erro", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        private void UpdateDiagnosticSummary()
        {
            // No printer list is passed in, so this report does not depend on _allPrinters; its
            // text comes entirely from HttpConfigDebugger.
            txtDiagnosticOutput.Text = HttpConfigDebugger.GetAllPrintersDebugInfo();
        }
        
        /// <summary>
        /// Rebuilds the detail tab from _selectedPrinter; it runs after a selection change, a
        /// single-printer repair and an entry removal.
        /// </summary>
        private void UpdatePrinterDetail()
        {
            if (_selectedPrinter == null)
            {
                txtPrinterDetail.Text = "Nenhuma impressora selecionada";
                lstHttpConfigs.Items.Clear();
                btnVerifyPrinter.Enabled = false;
                btnRepairPrinter.Enabled = false;
                btnRemoveConfig.Enabled = false;
                return;
            }
            
            txtPrinterDetail.Text = HttpConfigDebugger.GetHttpConfigDebugInfo(_selectedPrinter);
            btnVerifyPrinter.Enabled = true;
            // btnRemoveConfig is not enabled here; only lstHttpConfigs_SelectedIndexChanged
            // enables it once an entry is picked.
            btnRepairPrinter.Enabled = true;
            
            // Atualizar lista de configurações HTTP
            lstHttpConfigs.Items.Clear();
            
            if (_selectedPrinter.HttpDataConfigs != null && _selectedPrinter.HttpDataConfigs.Count > 0)
            {
                foreach (var kvp in _selectedPrinter.HttpDataConfigs)
                {
                    string displayName = kvp.Value?.DisplayName;
                    string key = kvp.Key;
                    // For key "Toner" with DisplayName "Nível" the item reads "Toner (Nível)"; a
                    // null value or empty name gives just "Toner". btnRemoveConfig_Click depends
                    // on this format to recover the key.
                    string displayText = string.IsNullOrEmpty(displayName) ? key : $"{key} ({displayName})";
                    lstHttpConfigs.Items.Add(displayText);
                }
                
                lblPrinterHttpConfigs.Text = $"Configurações HTTP ({_selectedPrinter.HttpDataConfigs.Count}):";
            }
            else
            {
                lblPrinterHttpConfigs.Text = "Configurações HTTP (0):";
            }
        }
        
        private void cmbPrinters_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Rejects -1, which the combo reports when nothing is selected, and any index beyond
            // the loaded list.
            if (cmbPrinters.SelectedIndex >= 0 && cmbPrinters.SelectedIndex < _allPrinters.Count)
            {
                _selectedPrinter = _allPrinters[cmbPrinters.SelectedIndex];
                UpdatePrinterDetail();
            }
        }
        
        private void btnVerifyAll_Click(object sender, EventArgs e)
        {
            txtDiagnosticOutput.Text = "Verificando todas as impressoras...\r\n\r\n";
            // Unlike UpdateDiagnosticSummary, a status line is written first and the report is
            // appended after it.
            txtDiagnosticOutput.Text += HttpConfigDebugger.GetAllPrintersDebugInfo();
        }
        
        private void btnRepairAll_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Tem certeza que deseja reparar todas as impressoras?\r\n\r\n" +
                "Esta operação irá verificar e corrigir problemas nas configurações HTTP " +
                "de todas as impressoras no banco de dados.", "Confirmar Reparo",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                txtDiagnosticOutput.Text = "Reparando todas as impressoras...\r\n\r\n";
                // LoadPrinters ends by calling UpdateDiagnosticSummary, so after reloading the box
                // shows a fresh summary in place of this repair text.
                txtDiagnosticOutput.Text += HttpConfigDebugger.RepairAllPrinters();
                
                // Recarregar impressoras
                LoadPrinters();
            }
        }
        
        private void btnExportDiagnostic_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog saveDialog = new SaveFileDialog())
            {
                saveDialog.Filter = "Arquivo de texto (*.txt)|*.txt";
                saveDialog.Title = "Exportar Diagnóstico";
                // The yyyyMMdd_HHmmss stamp gives each export a distinct default name that sorts
                // by time.
                saveDialog.FileName = $"DiagnosticoHTTP_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                
                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Only the general report currently in the first tab is written; the
                        // printer detail text is not included.
                        System.IO.File.WriteAllText(saveDialog.FileName, txtDiagnosticOutput.Text);
                        MessageBox.Show($"Diagnóstico exportado para:\r\n{saveDialog.FileName}", 
                            "Exportação Concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Erro ao exportar diagnóstico: {ex.Message}", 
                            "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        
        private void btnVerifyPrinter_Click(object sender, EventArgs e)
        {
            if (_selectedPrinter == null)
                return;
                
            // Refreshes only the report text; the config list and its label stay as they were.
            txtPrinterDetail.Text = HttpConfigDebugger.GetHttpConfigDebugInfo(_selectedPrinter);
        }
        
        private void btnRepairPrinter_Click(object sender, EventArgs e)
        {
            if (_selectedPrinter == null)
                return;
            
            // A true result leads to saving and a success message; a false result is reported as
            // no problems found, and nothing is saved.
            if (HttpConfigDebugger.VerifyAndRepairHttpConfigs(_selectedPrinter))
            {
                // Salvar alterações
                PersistenceManager.SavePrinters(_allPrinters);
                
                MessageBox.Show("Impressora reparada com sucesso!", "Reparo Concluído",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                UpdatePrinterDetail();
            }
            else
            {
                MessageBox.Show("Nenhum problema encontrado na impressora.", "Verificação Concluída",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        
        private void btnReload_Click(object sender, EventArgs e)
        {
            LoadPrinters();
        }
        
        private void lstHttpConfigs_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnRemoveConfig.Enabled = lstHttpConfigs.SelectedIndex >= 0;
        }
        
        private void btnRemoveConfig_Click(object sender, EventArgs e)
        {
            if (_selectedPrinter == null || lstHttpConfigs.SelectedIndex < 0)
                return;
            
            try
            {
                // Extrair o nome da chave da configuração selecionada (removendo o nome de exibição se existir)
                string selectedItem = lstHttpConfigs.SelectedItem.ToString();
                // The key is the text before the first " (", so "Toner (Nível)" becomes "Toner";
                // an item with no display name is used whole.
                string key = selectedItem.Contains(" (") ? selectedItem.Substring(0, selectedItem.IndexOf(" (")) : selectedItem;
                
                if (_selectedPrinter.HttpDataConfigs.ContainsKey(key))
                {
                    // The entry is removed only after the user answers Yes, and the change is
                    // saved at once for all printers.
                    if (MessageBox.Show($"Tem certeza que deseja remover a configuração HTTP para o campo '{key}'?\r\n\r\n" +
                        "Esta operação não pode ser desfeita.", "Confirmar Remoção",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Remover a configuração
                        _selectedPrinter.HttpDataConfigs.Remove(key);
                        
                        // Salvar todas as impressoras
                        PersistenceManager.SavePrinters(_allPrinters);
                        
                        // Atualizar a interface
                        MessageBox.Show($"Configuração HTTP para '{key}' removida com sucesso!", 
                            "Remoção Concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            
                        // Rebuilds the list and the count in the label, so the removed entry
                        // disappears and the selection is cleared.
                        UpdatePrinterDetail();
                    }
                }
                else
                {
                    MessageBox.Show($"Configuração HTTP para '{key}' não encontrada.", 
                        "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao remover configuração HTTP: {ex.Message}", 
                    "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Builds all controls in code. The per-printer buttons start disabled until a printer is
        /// selected, and both tabs reuse the same button coordinates because each set sits on its
        /// own page. Close is both AcceptButton and CancelButton, so Enter and Esc also close the
        /// dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl = new TabControl();
            this.tabDiagnostic = new TabPage();
            this.tabPrinterDetail = new TabPage();
            this.txtDiagnosticOutput = new TextBox();
            this.btnVerifyAll = new Button();
            this.btnRepairAll = new Button();
            this.btnExportDiagnostic = new Button();
            this.btnClose = new Button();
            this.cmbPrinters = new ComboBox();
            this.txtPrinterDetail = new TextBox();
            this.btnVerifyPrinter = new Button();
            this.btnRepairPrinter = new Button();
            this.btnReload = new Button();
            this.lstHttpConfigs = new ListBox();
            this.lblPrinterHttpConfigs = new Label();
            this.btnRemoveConfig = new Button();
            
            // TabControl
            this.tabControl.Dock = DockStyle.Fill;
            this.tabControl.Controls.Add(this.tabDiagnostic);
            this.tabControl.Controls.Add(this.tabPrinterDetail);
            
            // TabDiagnostic
            this.tabDiagnostic.Text = "Diagnóstico Geral";
            this.tabPrinterDetail.Text = "Detalhes da Impressora";
            
            this.tabDiagnostic.Controls.Add(this.txtDiagnosticOutput);
            this.tabDiagnostic.Controls.Add(this.btnVerifyAll);
            this.tabDiagnostic.Controls.Add(this.btnRepairAll);
            this.tabDiagnostic.Controls.Add(this.btnExportDiagnostic);
            
            this.tabPrinterDetail.Controls.Add(this.cmbPrinters);
            this.tabPrinterDetail.Controls.Add(this.txtPrinterDetail);
            this.tabPrinterDetail.Controls.Add(this.btnVerifyPrinter);
            this.tabPrinterDetail.Controls.Add(this.btnRepairPrinter);
            this.tabPrinterDetail.Controls.Add(this.btnReload);
            this.tabPrinterDetail.Controls.Add(this.lstHttpConfigs);
            this.tabPrinterDetail.Controls.Add(this.lblPrinterHttpConfigs);
            this.tabPrinterDetail.Controls.Add(this.btnRemoveConfig);
            
            // txtDiagnosticOutput
            this.txtDiagnosticOutput.Location = new Point(12, 12);
            this.txtDiagnosticOutput.Multiline = true;
            this.txtDiagnosticOutput.ScrollBars = ScrollBars.Both;
            this.txtDiagnosticOutput.Size = new Size(656, 400);
            this.txtDiagnosticOutput.ReadOnly = true;
            this.txtDiagnosticOutput.Font = new Font("Consolas", 9);
            
            // btnVerifyAll
            this.btnVerifyAll.Location = new Point(12, 418);
            this.btnVerifyAll.Size = new Size(120, 30);
            this.btnVerifyAll.Text = "Verificar Todas";
            this.btnVerifyAll.Click += btnVerifyAll_Click;
            
            // btnRepairAll
            this.btnRepairAll.Location = new Point(138, 418);
            this.btnRepairAll.Size = new Size(120, 30);
            this.btnRepairAll.Text = "Reparar Todas";
            this.btnRepairAll.Click += btnRepairAll_Click;
            
            // btnExportDiagnostic
            this.btnExportDiagnostic.Location = new Point(264, 418);
            this.btnExportDiagnostic.Size = new Size(120, 30);
            this.btnExportDiagnostic.Text = "Exportar";
            this.btnExportDiagnostic.Click += btnExportDiagnostic_Click;
            
            // cmbPrinters
            this.cmbPrinters.Location = new Point(12, 12);
            this.cmbPrinters.Size = new Size(535, 23);
            this.cmbPrinters.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbPrinters.SelectedIndexChanged += cmbPrinters_SelectedIndexChanged;
            
            // btnReload
            this.btnReload.Location = new Point(553, 12);
            this.btnReload.Size = new Size(115, 23);
            this.btnReload.Text = "Recarregar";
            this.btnReload.Click += btnReload_Click;
            
            // txtPrinterDetail
            this.txtPrinterDetail.Location = new Point(12, 41);
            this.txtPrinterDetail.Multiline = true;
            this.txtPrinterDetail.ScrollBars = ScrollBars.Both;
            this.txtPrinterDetail.Size = new Size(656, 280);
            this.txtPrinterDetail.ReadOnly = true;
            this.txtPrinterDetail.Font = new Font("Consolas", 9);
            
            // lblPrinterHttpConfigs
            this.lblPrinterHttpConfigs.Location = new Point(12, 324);
            this.lblPrinterHttpConfigs.Size = new Size(200, 20);
            this.lblPrinterHttpConfigs.Text = "Configurações HTTP (0):";
            this.lblPrinterHttpConfigs.AutoSize = true;
            
            // lstHttpConfigs
            this.lstHttpConfigs.Location = new Point(12, 344);
            this.lstHttpConfigs.Size = new Size(535, 60);
            this.lstHttpConfigs.SelectedIndexChanged += new EventHandler(this.lstHttpConfigs_SelectedIndexChanged);
            
            // btnRemoveConfig
            this.btnRemoveConfig.Location = new Point(553, 344);
            this.btnRemoveConfig.Size = new Size(115, 30);
            this.btnRemoveConfig.Text = "Remover Config";
            this.btnRemoveConfig.Enabled = false;
            this.btnRemoveConfig.Click += new EventHandler(this.btnRemoveConfig_Click);
            
            // btnVerifyPrinter
            this.btnVerifyPrinter.Location = new Point(12, 418);
            this.btnVerifyPrinter.Size = new Size(120, 30);
            this.btnVerifyPrinter.Text = "Verificar";
            this.btnVerifyPrinter.Enabled = false;
            this.btnVerifyPrinter.Click += btnVerifyPrinter_Click;
            
            // btnRepairPrinter
            this.btnRepairPrinter.Location = new Point(138, 418);
            this.btnRepairPrinter.Size = new Size(120, 30);
            this.btnRepairPrinter.Text = "Reparar";
            this.btnRepairPrinter.Enabled = false;
            this.btnRepairPrinter.Click += btnRepairPrinter_Click;
            
            // btnClose
            this.btnClose.Location = new Point(593, 465);
            this.btnClose.Size = new Size(90, 30);
            this.btnClose.Text = "Fechar";
            this.btnClose.DialogResult = DialogResult.Cancel;
            this.btnClose.Click += (s, e) => this.Close();
            
            // FormHttpDiagnostic
            this.ClientSize = new Size(700, 500);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.btnClose);
            this.btnClose.BringToFront(); // Acima do TabControl que preenche o formulário
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Diagnóstico de Configurações HTTP";
            this.AcceptButton = this.btnClose;
            this.CancelButton = this.btnClose;
            
        }
    }
}
