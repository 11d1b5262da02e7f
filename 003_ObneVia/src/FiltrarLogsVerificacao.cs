/*
 * Shows network scan log entries in a grid, colours each row by its outcome, counts totals,
 * exports the entries to a semicolon-separated file and narrows the view through a modal filter
 * dialog. frmScanLogs keeps the list given to its constructor and, on Load, builds the columns,
 * fills the rows and writes the totals line. Its filter button opens a new frmScanLogFilter and
 * reads that dialog's four properties only after OK. It then redraws the grid from a reduced list,
 * while clear-filter redraws it from the full list. Export and the totals always use the full
 * list, whatever the grid shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;

namespace ObneVia
{
    /// <summary>
    /// Formulário de filtro para os logs de varredura
    /// </summary>
    public class frmScanLogFilter : Form
    {
        /// <summary>
        /// The first group box holds the three status check boxes and the second holds the IP text
        /// box with its caption; both are placed at fixed coordinates in InitializeComponentManual.
        /// </summary>
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private Button btnApply;
        private Button btnCancel;
        /// <summary>
        /// The check box states and the IP text are copied into the public properties only when
        /// Apply is pressed; cancelling leaves those properties at their defaults, false and null.
        /// </summary>
        private CheckBox chkOnlySNMP;
        private CheckBox chkOnlyPrinters;
        private CheckBox chkOnlySuccess;
        private TextBox txtIPFilter;
        private Label label1;
        /// <summary>
        /// Dispose releases this container only when it is non-null; the controls themselves are
        /// released as children of the form by base.Dispose.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Construtor principal
        /// </summary>
        public frmScanLogFilter()
        {
            // Construction failures are shown in a message box with the stack trace rather than
            // thrown to the caller.
            try
            {
                // The controls must exist before the Click handlers below are attached, so this
                // call comes first.
                InitializeComponentManual();
                
                // Both handlers set DialogResult, so ShowDialog in the caller returns OK or Cancel
                // depending on which button ended the dialog.
                btnApply.Click += new EventHandler(btnApply_Click);
                btnCancel.Click += new EventHandler(btnCancel_Click);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao inicializar o formulário de filtro: " + ex.Message + 
                    "\n\nDetalhes: " + ex.StackTrace, "Erro de Inicialização", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Inicializa o formulário manualmente
        /// </summary>
        private void InitializeComponentManual()
        {
            // All controls are created first so the Controls.Add calls below can refer to them.
            this.groupBox1 = new GroupBox();
            this.chkOnlySNMP = new CheckBox();
            this.chkOnlyPrinters = new CheckBox();
            this.chkOnlySuccess = new CheckBox();
            this.groupBox2 = new GroupBox();
            this.txtIPFilter = new TextBox();
            this.label1 = new Label();
            this.btnApply = new Button();
            this.btnCancel = new Button();
            
            // Layout is suspended on each container while sizes and positions are assigned and
            // resumed at the end, so the controls are arranged once rather than after every
            // property change.
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            
            // groupBox1 - Filtros de Status
            this.groupBox1.Controls.Add(this.chkOnlySNMP);
            this.groupBox1.Controls.Add(this.chkOnlyPrinters);
            this.groupBox1.Controls.Add(this.chkOnlySuccess);
            // This box spans x 12 to 372 and y 12 to 112; the second box starts 6 pixels lower at
            // y 118 and ends at 186, and the buttons sit at y 192 to 224, inside the
            // 236-pixel-high client area.
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(360, 100);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Filtros de Status";
            
            // chkOnlySNMP
            this.chkOnlySNMP.AutoSize = true;
            // The check boxes are stacked 25 pixels apart (y 24, 49, 74), and their TabIndex
            // values 0, 1, 2 follow that top-to-bottom order rather than the order they were added
            // to the group box.
            this.chkOnlySNMP.Location = new System.Drawing.Point(20, 74);
            this.chkOnlySNMP.Name = "chkOnlySNMP";
            this.chkOnlySNMP.Size = new System.Drawing.Size(192, 19);
            this.chkOnlySNMP.TabIndex = 2;
            this.chkOnlySNMP.Text = "Mostrar apenas com resposta SNMP";
            this.chkOnlySNMP.UseVisualStyleBackColor = true;
            
            // chkOnlyPrinters
            this.chkOnlyPrinters.AutoSize = true;
            this.chkOnlyPrinters.Location = new System.Drawing.Point(20, 49);
            this.chkOnlyPrinters.Name = "chkOnlyPrinters";
            this.chkOnlyPrinters.Size = new System.Drawing.Size(184, 19);
            this.chkOnlyPrinters.TabIndex = 1;
            this.chkOnlyPrinters.Text = "Mostrar apenas as impressoras";
            this.chkOnlyPrinters.UseVisualStyleBackColor = true;
            
            // chkOnlySuccess
            this.chkOnlySuccess.AutoSize = true;
            this.chkOnlySuccess.Location = new System.Drawing.Point(20, 24);
            this.chkOnlySuccess.Name = "chkOnlySuccess";
            this.chkOnlySuccess.Size = new System.Drawing.Size(200, 19);
            this.chkOnlySuccess.TabIndex = 0;
            this.chkOnlySuccess.Text = "Mostrar apenas dispositivos ativos";
            this.chkOnlySuccess.UseVisualStyleBackColor = true;
            
            // Adicionar controles ao groupBox2 - Filtro de endereço de IP
            this.groupBox2.Controls.Add(this.txtIPFilter);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Location = new System.Drawing.Point(12, 118);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(360, 68);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Filtro de IP";
            
            // txtIPFilter
            this.txtIPFilter.Location = new System.Drawing.Point(20, 37);
            this.txtIPFilter.Name = "txtIPFilter";
            this.txtIPFilter.Size = new System.Drawing.Size(334, 23);
            this.txtIPFilter.TabIndex = 1;
            
            // label1
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(259, 15);
            this.label1.TabIndex = 0;
            // The caption's examples match the substring test in frmScanLogs: 192.168 keeps
            // addresses containing that text and .100 keeps those containing .100 anywhere.
            this.label1.Text = "Filtrar IPs que contenham (ex: 192.168 ou .100):";
            
            // btnApply
            this.btnApply.Location = new System.Drawing.Point(216, 192);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(75, 32);
            this.btnApply.TabIndex = 2;
            this.btnApply.Text = "Aplicar";
            this.btnApply.UseVisualStyleBackColor = true;
            
            // btnCancel
            this.btnCancel.Location = new System.Drawing.Point(297, 192);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 32);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancelar";
            this.btnCancel.UseVisualStyleBackColor = true;
            
            // Configurar form
            this.Text = "Filtrar Logs de Varredura";
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            // Scaling is by font against a 7 by 15 base, so the coordinates above are scaled when
            // the system font differs from that size.
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "frmScanLogFilter";
            // A fixed dialog border with no maximize or minimize box keeps the fixed-coordinate
            // layout from being stretched.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(384, 236);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            // Enter triggers Apply and Esc triggers Cancel, both going through the Click handlers
            // wired in the constructor.
            this.AcceptButton = this.btnApply;
            this.CancelButton = this.btnCancel;
            
            // Resuming with false and then calling PerformLayout applies the pending layout of
            // each group box's children before the form's own layout resumes.
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// Aplica os filtros selecionados
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            try
            {
                // Values are captured from the controls here because the caller reads only these
                // properties after the dialog has closed.
                ShowOnlySuccess = chkOnlySuccess.Checked;
                ShowOnlyPrinters = chkOnlyPrinters.Checked;
                ShowOnlySNMP = chkOnlySNMP.Checked;
                // Surrounding spaces are dropped, so " 192.168 " becomes "192.168", and a blank
                // entry becomes an empty string that the caller treats as no IP filter; the
                // null-conditional and coalesce make IPFilter non-null after Apply.
                IPFilter = txtIPFilter.Text?.Trim() ?? string.Empty;
                
                // Setting DialogResult on a modal form ends ShowDialog with OK; Close is called as
                // well.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao aplicar filtro: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Cancela a aplicação de filtros
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // Cancel leaves every filter property untouched, and the caller reads them only
                // when ShowDialog returns OK.
                DialogResult = DialogResult.Cancel;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao fechar: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Indica se deve mostrar apenas dispositivos que responderam com sucesso
        /// </summary>
        public bool ShowOnlySuccess { get; private set; }
        
        /// <summary>
        /// Indica se deve mostrar apenas dispositivos que são impressoras
        /// </summary>
        public bool ShowOnlyPrinters { get; private set; }
        
        /// <summary>
        /// Indica se deve mostrar apenas dispositivos com resposta SNMP
        /// </summary>
        public bool ShowOnlySNMP { get; private set; }
        
        /// <summary>
        /// Texto para filtrar por IP (contém)
        /// </summary>
        public string IPFilter { get; private set; }

        /// <summary>
        /// Limpa os recursos do formulário
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is released only on an explicit Dispose and only if it was assigned;
            // base.Dispose then releases the form and its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Formulário para visualizar os logs de varredura
    /// </summary>
    public class frmScanLogs : Form
    {
        // Armazena a lista de logs a ser exibida
        private List<ScanLogEntry> _logEntries;

        /// <summary>
        /// The grid shows either the whole _logEntries list, after Load or clear-filter, or the
        /// latest filtered subset; panel1 holds the action buttons at the top and panel2 the
        /// statistics and filter labels at the bottom.
        /// </summary>
        private ListView listViewLogs;
        private Panel panel1;
        private Button btnClearFilter;
        private Button btnFilter;
        private Button btnExport;
        private Panel panel2;
        private Label lblFilter;
        private Label lblStats;
        private IContainer components;

        /// <summary>
        /// Construtor principal
        /// </summary>
        /// <param name="logEntries">Lista de logs a serem exibidos</param>
        public frmScanLogs(List<ScanLogEntry> logEntries)
        {
            try
            {
                // A null argument is replaced by an empty list, so later code never sees null
                // here; otherwise the form keeps the caller's list object itself rather than a
                // copy.
                _logEntries = logEntries ?? new List<ScanLogEntry>();
                InitializeComponentManual();
                
                // Adicionar handlers de eventos
                this.Load += new EventHandler(frmScanLogs_Load);
                btnExport.Click += new EventHandler(btnExport_Click);
                btnFilter.Click += new EventHandler(btnFilter_Click);
                btnClearFilter.Click += new EventHandler(btnClearFilter_Click);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao inicializar o formulário de logs: " + ex.Message + 
                    "\n\nDetalhes: " + ex.StackTrace, "Erro de Inicialização", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Inicializa o formulário manualmente
        /// </summary>
        private void InitializeComponentManual()
        {
            this.listViewLogs = new ListView();
            this.panel1 = new Panel();
            this.btnClearFilter = new Button();
            this.btnFilter = new Button();
            this.btnExport = new Button();
            this.panel2 = new Panel();
            this.lblFilter = new Label();
            this.lblStats = new Label();
            
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            
            // listViewLogs
            this.listViewLogs.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) 
                | AnchorStyles.Left) | AnchorStyles.Right));
            this.listViewLogs.FullRowSelect = true;
            this.listViewLogs.GridLines = true;
            this.listViewLogs.Location = new System.Drawing.Point(12, 59);
            this.listViewLogs.Name = "listViewLogs";
            this.listViewLogs.Size = new System.Drawing.Size(1044, 350);
            this.listViewLogs.TabIndex = 0;
            this.listViewLogs.UseCompatibleStateImageBehavior = false;
            this.listViewLogs.View = View.Details;
            
            // panel1
            this.panel1.Controls.Add(this.btnClearFilter);
            this.panel1.Controls.Add(this.btnFilter);
            this.panel1.Controls.Add(this.btnExport);
            // Docked panels keep the buttons and labels fixed to the top and bottom edges as the
            // form is resized.
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1068, 53);
            this.panel1.TabIndex = 1;
            
            // btnClearFilter
            this.btnClearFilter.Location = new System.Drawing.Point(280, 12);
            this.btnClearFilter.Name = "btnClearFilter";
            this.btnClearFilter.Size = new System.Drawing.Size(123, 29);
            this.btnClearFilter.TabIndex = 2;
            this.btnClearFilter.Text = "Limpar Filtro";
            this.btnClearFilter.UseVisualStyleBackColor = true;
            
            // btnFilter
            this.btnFilter.Location = new System.Drawing.Point(141, 12);
            this.btnFilter.Name = "btnFilter";
            this.btnFilter.Size = new System.Drawing.Size(123, 29);
            this.btnFilter.TabIndex = 1;
            this.btnFilter.Text = "Filtrar Resultados";
            this.btnFilter.UseVisualStyleBackColor = true;
            
            // btnExport
            this.btnExport.Location = new System.Drawing.Point(12, 12);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(123, 29);
            this.btnExport.TabIndex = 0;
            this.btnExport.Text = "Exportar CSV";
            this.btnExport.UseVisualStyleBackColor = true;
            
            // panel2
            this.panel2.Controls.Add(this.lblFilter);
            this.panel2.Controls.Add(this.lblStats);
            this.panel2.Dock = DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 415);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1068, 47);
            this.panel2.TabIndex = 2;
            
            // lblFilter
            this.lblFilter.AutoSize = true;
            this.lblFilter.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Italic);
            this.lblFilter.ForeColor = System.Drawing.Color.Blue;
            this.lblFilter.Location = new System.Drawing.Point(12, 25);
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Size = new System.Drawing.Size(179, 15);
            this.lblFilter.TabIndex = 1;
            // This text and the one in lblStats are placeholders; lblFilter stays hidden until a
            // filter is applied, and lblStats is rewritten by UpdateStatistics on Load.
            this.lblFilter.Text = "Filtro aplicado: 10 de 100 registros";
            this.lblFilter.Visible = false;
            
            // lblStats
            this.lblStats.AutoSize = true;
            this.lblStats.Location = new System.Drawing.Point(12, 10);
            this.lblStats.Name = "lblStats";
            this.lblStats.Size = new System.Drawing.Size(474, 15);
            this.lblStats.TabIndex = 0;
            this.lblStats.Text = "Total de IPs verificados: 100 | Dispositivos respondendo: 50 | Com resposta SNMP: 30 | Impressoras: 20";
            
            // Configurar form
            this.Text = "Logs de Varredura de Rede";
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "frmScanLogs";
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(1068, 462);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.listViewLogs);
            
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// Evento de carregamento do formulário
        /// </summary>
        private void frmScanLogs_Load(object sender, EventArgs e)
        {
            // The order matters: the columns must exist before rows are added, since each row
            // supplies seven cells matching the seven columns.
            try
            {
                SetupListView();
                PopulateListView();
                UpdateStatistics();
            }
            catch (Exception ex)
            {
                // A failure in any of the three steps skips the remaining ones and is shown with
                // its stack trace; the form still opens.
                MessageBox.Show("Erro ao carregar logs: " + ex.Message + 
                    "\n\nDetalhes: " + ex.StackTrace, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Configura as colunas do ListView
        /// </summary>
        private void SetupListView()
        {
            // These repeat the settings from InitializeComponentManual, so the grid is in details
            // mode even if this method runs on its own.
            listViewLogs.View = View.Details;
            listViewLogs.FullRowSelect = true;
            listViewLogs.GridLines = true;
            
            // Limpar colunas existentes
            listViewLogs.Columns.Clear();
            
            // Adicionar colunas
            listViewLogs.Columns.Add("IP", 120);
            listViewLogs.Columns.Add("Tempo", 100);
            listViewLogs.Columns.Add("Resultado", 100);
            listViewLogs.Columns.Add("Resposta SNMP", 100);
            listViewLogs.Columns.Add("Dispositivo", 200);
            listViewLogs.Columns.Add("Modelo", 200);
            listViewLogs.Columns.Add("Nº Série", 150);
        }
        
        /// <summary>
        /// Preenche o ListView com os logs
        /// </summary>
        private void PopulateListView()
        {
            // The constructor replaces null with an empty list, so an empty list reaches the loop
            // below and produces an empty grid without a message.
            if (_logEntries == null)
            {
                MessageBox.Show("Nenhum log disponível.", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
                
            // Rows are cleared before each fill, so this method also restores the full view after
            // a filter; BeginUpdate and EndUpdate suppress redrawing while the rows are added.
            listViewLogs.Items.Clear();
            listViewLogs.BeginUpdate();
            
            foreach (var entry in _logEntries)
            {
                // Null entries are skipped here and in the filter, export and statistics code, so
                // they never produce a row.
                if (entry == null) continue;
                
                var item = new ListViewItem(entry.IPAddress ?? "");
                // Only the time of day is shown; the export writes the full date and time.
                item.SubItems.Add(entry.Timestamp.ToString("HH:mm:ss"));
                item.SubItems.Add(entry.WasSuccess ? "Sucesso" : "Falha");
                item.SubItems.Add(entry.HasSNMPResponse ? "Sim" : "Não");
                item.SubItems.Add(entry.DeviceName ?? "N/A");
                item.SubItems.Add(entry.DeviceModel ?? "N/A");
                item.SubItems.Add(entry.SerialNumber ?? "N/A");
                
                // Colorir as linhas de acordo com o status
                if (!entry.WasSuccess)
                {
                    // Failed entries are pink; successful ones with an SNMP reply are green if
                    // marked as printers and yellow otherwise; successful ones without SNMP keep
                    // the default background. For example, WasSuccess true, HasSNMPResponse true
                    // and IsPrinter false gives yellow, while WasSuccess false gives pink whatever
                    // the other flags are.
                    item.BackColor = System.Drawing.Color.LightPink;
                }
                else if (entry.HasSNMPResponse)
                {
                    if (entry.IsPrinter)
                    {
                        item.BackColor = System.Drawing.Color.LightGreen;
                    }
                    else
                    {
                        item.BackColor = System.Drawing.Color.LightYellow;
                    }
                }
                
                listViewLogs.Items.Add(item);
            }
            
            listViewLogs.EndUpdate();
            
            // Ajusta a largura das colunas
            foreach (ColumnHeader column in listViewLogs.Columns)
            {
                // A width of -2 asks the ListView to size each column automatically, replacing the
                // fixed widths set in SetupListView once all rows are in place.
                column.Width = -2;
            }
        }
        
        /// <summary>
        /// Atualiza as estatísticas do log
        /// </summary>
        private void UpdateStatistics()
        {
            if (_logEntries == null)
            {
                lblStats.Text = "Nenhum log disponível.";
                return;
            }
                
            // The counts are independent and can overlap, so a successful printer that answered
            // SNMP appears in all of the last three; for example, 100 entries of which 50
            // succeeded, 30 answered SNMP and 20 are printers give the sample line from the
            // designer.
            int total = _logEntries.Count;
            int success = _logEntries.Count(e => e != null && e.WasSuccess);
            int withSNMP = _logEntries.Count(e => e != null && e.HasSNMPResponse);
            int printers = _logEntries.Count(e => e != null && e.IsPrinter);
            
            lblStats.Text = $"Total de IPs verificados: {total} | " +
                            $"Dispositivos respondendo: {success} | " +
                            $"Com resposta SNMP: {withSNMP} | " +
                            $"Impressoras: {printers}";
        }
        
        /// <summary>
        /// Evento de clique do botão de exportar
        /// </summary>
        private void btnExport_Click(object sender, EventArgs e)
        {
            // Export always writes the full list, not just the rows shown after a filter.
            if (_logEntries == null || _logEntries.Count == 0)
            {
                MessageBox.Show("Não há logs para exportar.", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
                
            // The using block disposes the save dialog whether or not the user confirms.
            using (SaveFileDialog saveDialog = new SaveFileDialog())
            {
                saveDialog.Filter = "Arquivos CSV (*.csv)|*.csv|Todos os arquivos (*.*)|*.*";
                saveDialog.Title = "Exportar Logs de Varredura";
                // The suggested name embeds the current local time as yyyyMMdd_HHmmss, so
                // successive exports get distinct default names unless they fall in the same
                // second.
                saveDialog.FileName = $"ScanLogs_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                
                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Passing false for append overwrites an existing file, and Encoding.UTF8
                        // writes a byte-order mark first, which lets readers detect UTF-8 for
                        // accented text such as the header's Número.
                        using (StreamWriter writer = new StreamWriter(saveDialog.FileName, false, System.Text.Encoding.UTF8))
                        {
                            // Escreve o cabeçalho
                            writer.WriteLine("IP;Timestamp;Sucesso;SNMP;Dispositivo;Modelo;Número de Série");
                            
                            // Escreve os dados
                            foreach (var entry in _logEntries)
                            {
                                if (entry == null) continue;
                                
                                // IP, timestamp and the two Sim/Não flags are written bare, while
                                // the three text fields are wrapped in quotes with inner quotes
                                // doubled, so a device name such as A;B is written as "A;B" and
                                // stays one field.
                                writer.WriteLine($"{entry.IPAddress};" +
                                    $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss};" +
                                    $"{(entry.WasSuccess ? "Sim" : "Não")};" +
                                    $"{(entry.HasSNMPResponse ? "Sim" : "Não")};" +
                                    $"\"{EscapeCsvField(entry.DeviceName ?? "N/A")}\";" +
                                    $"\"{EscapeCsvField(entry.DeviceModel ?? "N/A")}\";" +
                                    $"\"{EscapeCsvField(entry.SerialNumber ?? "N/A")}\"");
                            }
                        }
                        
                        // Success is reported only after the using block has flushed and closed
                        // the file; any I/O failure, such as a locked target, goes to the catch
                        // instead.
                        MessageBox.Show("Logs exportados com sucesso para " + saveDialog.FileName, 
                            "Exportação Concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erro ao exportar logs: " + ex.Message, "Erro", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        
        /// <summary>
        /// Escapa campos para CSV
        /// </summary>
        private string EscapeCsvField(string field)
        {
            // Null or empty gives an empty string, which the caller wraps as two quote characters;
            // otherwise each quote is doubled, so 5" tray becomes 5"" tray, the usual escape
            // inside a quoted CSV field.
            if (string.IsNullOrEmpty(field))
                return string.Empty;
                
            // Escapa aspas para CSV
            return field.Replace("\"", "\"\"");
        }
        
        /// <summary>
        /// Evento de clique do botão de filtrar
        /// </summary>
        private void btnFilter_Click(object sender, EventArgs e)
        {
            // An empty list has nothing to narrow, so the filter dialog is not opened.
            if (_logEntries == null || _logEntries.Count == 0)
            {
                MessageBox.Show("Não há logs para filtrar.", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
                
            try
            {
                // A new dialog is created for every click, so its check boxes start cleared and
                // earlier choices are not remembered; the using block disposes it only after its
                // properties have been read.
                using (var filterForm = new frmScanLogFilter())
                {
                    if (filterForm.ShowDialog() == DialogResult.OK)
                    {
                        // Começa com todos os registros
                        var filteredLogs = _logEntries;
                        
                        // Aplica filtros
                        if (filterForm.ShowOnlySuccess)
                        {
                            // filteredLogs starts as the same list object as _logEntries, and each
                            // active criterion replaces it with a new list from Where and ToList,
                            // so _logEntries itself is never modified. Criteria combine with AND:
                            // choosing printers with the IP text .100 keeps only printer entries
                            // whose address contains .100.
                            filteredLogs = filteredLogs.Where(entry => entry != null && entry.WasSuccess).ToList();
                        }
                        
                        if (filterForm.ShowOnlyPrinters)
                        {
                            filteredLogs = filteredLogs.Where(entry => entry != null && entry.IsPrinter).ToList();
                        }
                        
                        if (filterForm.ShowOnlySNMP)
                        {
                            filteredLogs = filteredLogs.Where(entry => entry != null && entry.HasSNMPResponse).ToList();
                        }
                        
                        if (!string.IsNullOrWhiteSpace(filterForm.IPFilter))
                        {
                            filteredLogs = filteredLogs.Where(entry => entry != null && 
                                                     entry.IPAddress != null &&
                                                     entry.IPAddress.Contains(filterForm.IPFilter)).ToList();
                        }
                        
                        // Atualiza a visualização com os logs filtrados
                        listViewLogs.Items.Clear();
                        // This loop repeats the row building and colouring of PopulateListView for
                        // the reduced list, so a change to the columns or colours must be made in
                        // both places.
                        listViewLogs.BeginUpdate();
                        
                        foreach (var entry in filteredLogs)
                        {
                            if (entry == null) continue;
                            
                            var item = new ListViewItem(entry.IPAddress ?? "");
                            item.SubItems.Add(entry.Timestamp.ToString("HH:mm:ss"));
                            item.SubItems.Add(entry.WasSuccess ? "Sucesso" : "Falha");
                            item.SubItems.Add(entry.HasSNMPResponse ? "Sim" : "Não");
                            item.SubItems.Add(entry.DeviceName ?? "N/A");
                            item.SubItems.Add(entry.DeviceModel ?? "N/A");
                            item.SubItems.Add(entry.SerialNumber ?? "N/A");
                            
                            // Colorir as linhas de acordo com o status
                            if (!entry.WasSuccess)
                            {
                                item.BackColor = System.Drawing.Color.LightPink;
                            }
                            else if (entry.HasSNMPResponse)
                            {
                                if (entry.IsPrinter)
                                {
                                    item.BackColor = System.Drawing.Color.LightGreen;
                                }
                                else
                                {
                                    item.BackColor = System.Drawing.Color.LightYellow;
                                }
                            }
                            
                            listViewLogs.Items.Add(item);
                        }
                        
                        listViewLogs.EndUpdate();
                        
                        // Atualiza o texto do filtro aplicado
                        lblFilter.Text = $"Filtro aplicado: {filteredLogs.Count} de {_logEntries.Count} registros.";
                        // The label reports the reduced count against the full count, e.g. 12 de
                        // 100; lblStats is not recomputed and keeps describing the full list.
                        lblFilter.Visible = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao aplicar filtro: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Evento de clique do botão de limpar filtro
        /// </summary>
        private void btnClearFilter_Click(object sender, EventArgs e)
        {
            try
            {
                // Restaura a visualização completa
                PopulateListView();
                // PopulateListView rebuilds every row from _logEntries, which filtering left
                // unchanged, and hiding lblFilter shows that no filter is active.
                lblFilter.Visible = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao limpar filtro: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Limpa os recursos do formulário
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
