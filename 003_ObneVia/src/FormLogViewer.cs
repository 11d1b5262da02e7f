/*
 * Displays text log files from a single directory in a read-only window, so the service's logs can
 * be read, reloaded, cleared or opened in Explorer. The Load handler picks the directory, creating
 * it if needed, builds the auto-refresh timer and then calls LoadLogFiles. LoadLogFiles fills the
 * combo box with file names and keeps full paths in a parallel list that shares its indexes.
 * Selecting an index loads that file into the text box. The refresh, timer and clear handlers all
 * map the combo's selected index back to a path through that list, and the timer exists only after
 * Load has run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ObneVia
{
    public class FormLogViewer : Form
    {
        // Nome do serviço que usa esses logs
        private const string ServiceName = "ObneViaService";

        // Diretório de logs
        private string logDirectory;

        // Lista de todos os arquivos de log encontrados
        private List<string> logFiles = new List<string>();

        // Timer para auto-atualização
        private System.Windows.Forms.Timer autoRefreshTimer;

        // Componentes do formulário
        private ComboBox cmbLogFiles;
        private TextBox txtLogContent;
        private Button btnRefresh;
        private Button btnOpenExplorer;
        private CheckBox chkAutoRefresh;
        private Button btnClear;
        private Button btnClose;
        private Panel panelTop;
        private Panel panelBottom;
        private TableLayoutPanel tableLayoutPanel1;
        private Label lblEventLog;
        private Button btnViewEventLog;

        public FormLogViewer()
        {
            // The Load handler is added after the controls are built, so directory discovery and
            // timer creation happen when the window first loads rather than in the constructor.
            InitializeComponent();
            
            // Adicionar manipulador de evento Load
            this.Load += new System.EventHandler(this.FormLogViewer_Load);
        }

        private void InitializeComponent()
        {
            this.panelTop = new Panel();
            this.lblEventLog = new Label();
            this.btnViewEventLog = new Button();
            this.chkAutoRefresh = new CheckBox();
            this.btnOpenExplorer = new Button();
            this.btnRefresh = new Button();
            this.cmbLogFiles = new ComboBox();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.txtLogContent = new TextBox();
            this.panelBottom = new Panel();
            this.btnClear = new Button();
            this.btnClose = new Button();

            this.panelTop.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.panelBottom.SuspendLayout();
            this.SuspendLayout();

            // 
            // panelTop
            // 
            this.panelTop.Controls.Add(this.lblEventLog);
            this.panelTop.Controls.Add(this.btnViewEventLog);
            this.panelTop.Controls.Add(this.chkAutoRefresh);
            this.panelTop.Controls.Add(this.btnOpenExplorer);
            this.panelTop.Controls.Add(this.btnRefresh);
            this.panelTop.Controls.Add(this.cmbLogFiles);
            this.panelTop.Dock = DockStyle.Top;
            this.panelTop.Location = new Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new Size(800, 60);
            this.panelTop.TabIndex = 0;

            // 
            // lblEventLog
            // 
            this.lblEventLog.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblEventLog.AutoSize = true;
            this.lblEventLog.Location = new Point(554, 22);
            this.lblEventLog.Name = "lblEventLog";
            this.lblEventLog.Size = new Size(125, 15);
            this.lblEventLog.TabIndex = 5;
            this.lblEventLog.Text = "Ver logs do Windows:";

            // 
            // btnViewEventLog
            // 
            this.btnViewEventLog.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnViewEventLog.Location = new Point(685, 18);
            this.btnViewEventLog.Name = "btnViewEventLog";
            this.btnViewEventLog.Size = new Size(103, 23);
            this.btnViewEventLog.TabIndex = 4;
            this.btnViewEventLog.Text = "Event Viewer";
            this.btnViewEventLog.UseVisualStyleBackColor = true;
            this.btnViewEventLog.Click += new EventHandler(this.btnViewEventLog_Click);

            // 
            // chkAutoRefresh
            // 
            this.chkAutoRefresh.AutoSize = true;
            this.chkAutoRefresh.Location = new Point(412, 21);
            this.chkAutoRefresh.Name = "chkAutoRefresh";
            this.chkAutoRefresh.Size = new Size(100, 19);
            this.chkAutoRefresh.TabIndex = 3;
            this.chkAutoRefresh.Text = "Auto-Refresh";
            this.chkAutoRefresh.UseVisualStyleBackColor = true;
            this.chkAutoRefresh.CheckedChanged += new EventHandler(this.chkAutoRefresh_CheckedChanged);

            // 
            // btnOpenExplorer
            // 
            this.btnOpenExplorer.Location = new Point(354, 18);
            this.btnOpenExplorer.Name = "btnOpenExplorer";
            this.btnOpenExplorer.Size = new Size(52, 23);
            this.btnOpenExplorer.TabIndex = 2;
            this.btnOpenExplorer.Text = "Pasta";
            this.btnOpenExplorer.UseVisualStyleBackColor = true;
            this.btnOpenExplorer.Click += new EventHandler(this.btnOpenExplorer_Click);

            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new Point(296, 18);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new Size(52, 23);
            this.btnRefresh.TabIndex = 1;
            this.btnRefresh.Text = "Atualizar";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);

            // 
            // cmbLogFiles
            // 
            this.cmbLogFiles.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbLogFiles.FormattingEnabled = true;
            this.cmbLogFiles.Location = new Point(12, 18);
            this.cmbLogFiles.Name = "cmbLogFiles";
            this.cmbLogFiles.Size = new Size(278, 23);
            this.cmbLogFiles.TabIndex = 0;
            this.cmbLogFiles.SelectedIndexChanged += new EventHandler(this.cmbLogFiles_SelectedIndexChanged);

            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.txtLogContent, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panelBottom, 0, 1);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 60);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            this.tableLayoutPanel1.Size = new Size(800, 390);
            this.tableLayoutPanel1.TabIndex = 1;

            // 
            // txtLogContent
            // 
            this.txtLogContent.BackColor = Color.White;
            this.txtLogContent.Dock = DockStyle.Fill;
            this.txtLogContent.Font = new Font("Consolas", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            this.txtLogContent.Location = new Point(3, 3);
            this.txtLogContent.Multiline = true;
            this.txtLogContent.Name = "txtLogContent";
            this.txtLogContent.ReadOnly = true;
            this.txtLogContent.ScrollBars = ScrollBars.Both;
            this.txtLogContent.Size = new Size(794, 334);
            this.txtLogContent.TabIndex = 0;
            this.txtLogContent.WordWrap = false;

            // 
            // panelBottom
            // 
            this.panelBottom.Controls.Add(this.btnClear);
            this.panelBottom.Controls.Add(this.btnClose);
            this.panelBottom.Dock = DockStyle.Fill;
            this.panelBottom.Location = new Point(3, 343);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Size = new Size(794, 44);
            this.panelBottom.TabIndex = 1;

            // 
            // btnClear
            // 
            this.btnClear.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.btnClear.Location = new Point(9, 9);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new Size(75, 23);
            this.btnClear.TabIndex = 1;
            this.btnClear.Text = "Limpar";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new EventHandler(this.btnClear_Click);

            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnClose.Location = new Point(710, 9);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(75, 23);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Fechar";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);

            // 
            // FormLogViewer
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.panelTop);
            this.MinimumSize = new Size(600, 400);
            this.Name = "FormLogViewer";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Visualizador de Logs";
            
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.panelBottom.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void FormLogViewer_Load(object sender, EventArgs e)
        {
            // Inicializar o timer para atualização automática
            autoRefreshTimer = new System.Windows.Forms.Timer();
            // 5000 ms, so with auto-refresh on the displayed file is re-read every five seconds.
            autoRefreshTimer.Interval = 5000; // 5 segundos
            autoRefreshTimer.Tick += new EventHandler(AutoRefreshTimer_Tick);
            // O timer não pertence a nenhum container: é parado e liberado junto com o formulário
            this.Disposed += (s, args) => autoRefreshTimer.Dispose();

            // Compartilhar o mesmo diretório de logs que é usado pelo serviço
            logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ObneVia",
                "Logs"
            );

            // Verificar se o diretório existe
            if (!Directory.Exists(logDirectory))
            {
                // Se o diretório comum não existir, tentar outro local (o mesmo do serviço)
                logDirectory = Path.Combine(AppContext.BaseDirectory, "Logs");
            }

            // Verificar se o diretório existe
            if (!Directory.Exists(logDirectory))
            {
                // If creation fails, only a message is shown; loading continues, LoadLogFiles
                // finds no directory, and the combo box stays empty.
                try
                {
                    Directory.CreateDirectory(logDirectory);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Não foi possível criar o diretório de logs: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // Carregar os logs
            LoadLogFiles();
            
            // Se não há logs disponíveis, mostrar mensagem informativa
            if (cmbLogFiles.Items.Count == 0)
            {
                // Shown whenever the list is empty, whether the directory is missing or simply has
                // no .log or .txt files.
                txtLogContent.Text = $"Nenhum arquivo de log encontrado em:\r\n{logDirectory}\r\n\r\n" +
                                    "Possíveis motivos:\r\n" +
                                    "1. O serviço ainda não gerou logs\r\n" +
                                    "2. O serviço está configurado para usar outro diretório\r\n" +
                                    "3. Os logs foram excluídos";
            }
        }

        /// <summary>
        /// The combo box and the path list are rebuilt from scratch; if the directory is missing,
        /// both stay empty.
        /// </summary>
        private void LoadLogFiles()
        {
            cmbLogFiles.Items.Clear();
            logFiles.Clear();

            if (Directory.Exists(logDirectory))
            {
                // The query is fully materialised by ToList before the loop, so if enumeration
                // throws, nothing has been added and both lists remain empty.
                try
                {
                    // Carregar todos os arquivos de log e ordenar por data decrescente
                    var allLogFiles = Directory.GetFiles(logDirectory, "*.log")
                        .Concat(Directory.GetFiles(logDirectory, "*.txt"))
                        .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                        .ToList();

                    foreach (var file in allLogFiles)
                    {
                        string fileName = Path.GetFileName(file);
                        cmbLogFiles.Items.Add(fileName);
                        logFiles.Add(file);
                    }

                    // Selecionar o primeiro item (mais recente) se houver
                    if (cmbLogFiles.Items.Count > 0)
                    {
                        // Items.Clear reset the selection to -1, so setting 0 raises
                        // SelectedIndexChanged and loads the newest file right away.
                        cmbLogFiles.SelectedIndex = 0;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erro ao carregar arquivos de log: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Errors are written into the text box rather than shown as a dialog, so a failing read
        /// during auto-refresh does not open a message box every five seconds.
        /// </summary>
        private void LoadLogContent(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // Ler o arquivo com um encoding que suporte caracteres especiais e emojis
                    string content = File.ReadAllText(filePath, Encoding.UTF8);
                    // The whole file replaces the previous text on every call, so reload cost
                    // grows with file size.
                    txtLogContent.Text = content;
                    
                    // Rolar para o final do texto
                    txtLogContent.SelectionStart = txtLogContent.TextLength;
                    // Moving the caret to the end scrolls to the newest lines; on each timer
                    // reload the view jumps back to the bottom.
                    txtLogContent.ScrollToCaret();
                }
                else
                {
                    txtLogContent.Text = $"O arquivo {filePath} não existe ou foi removido.";
                }
            }
            catch (Exception ex)
            {
                txtLogContent.Text = $"Erro ao ler o arquivo de log: {ex.Message}";
            }
        }

        private void cmbLogFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Guards against index -1, which occurs while items are cleared during a reload.
            if (cmbLogFiles.SelectedIndex >= 0 && cmbLogFiles.SelectedIndex < logFiles.Count)
            {
                LoadLogContent(logFiles[cmbLogFiles.SelectedIndex]);
            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            RefreshLogs();
        }

        private void RefreshLogs()
        {
            // The name is kept instead of the index because the reload re-sorts by write time. For
            // example, if b.log is at index 0 and c.log is then written, b.log moves to index 1,
            // and IndexOf finds it there.
            string currentSelectedFile = cmbLogFiles.SelectedIndex >= 0 ? cmbLogFiles.Text : null;
            
            LoadLogFiles();
            
            // Tenta restaurar a seleção anterior
            if (!string.IsNullOrEmpty(currentSelectedFile))
            {
                int index = cmbLogFiles.Items.IndexOf(currentSelectedFile);
                if (index >= 0)
                {
                    // If the name is no longer listed, the newest file that LoadLogFiles already
                    // selected stays shown.
                    cmbLogFiles.SelectedIndex = index;
                }
            }
            else if (cmbLogFiles.Items.Count > 0)
            {
                // Covers the case where nothing was selected before the reload, selecting the
                // newest file.
                cmbLogFiles.SelectedIndex = 0;
            }
        }

        private void btnOpenExplorer_Click(object sender, EventArgs e)
        {
            try
            {
                if (Directory.Exists(logDirectory))
                {
                    // Explorer receives the directory path as its argument and opens a window on
                    // that folder.
                    Process.Start("explorer.exe", logDirectory);
                }
                else
                {
                    MessageBox.Show($"O diretório de logs não existe: {logDirectory}", "Diretório não encontrado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao abrir o diretório: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void chkAutoRefresh_CheckedChanged(object sender, EventArgs e)
        {
            if (chkAutoRefresh.Checked)
            {
                // Each tick only re-reads the selected file; the directory is not rescanned, so
                // new files appear only after Atualizar.
                autoRefreshTimer.Start();
            }
            else
            {
                autoRefreshTimer.Stop();
            }
        }

        private void AutoRefreshTimer_Tick(object sender, EventArgs e)
        {
            // Apenas atualizar o arquivo atualmente exibido
            if (cmbLogFiles.SelectedIndex >= 0 && cmbLogFiles.SelectedIndex < logFiles.Count)
            {
                LoadLogContent(logFiles[cmbLogFiles.SelectedIndex]);
            }
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            if (cmbLogFiles.SelectedIndex >= 0 && cmbLogFiles.SelectedIndex < logFiles.Count)
            {
                // The path is taken before the dialog opens, so the file that was confirmed is the
                // one overwritten.
                string selectedFile = logFiles[cmbLogFiles.SelectedIndex];
                
                if (MessageBox.Show($"Tem certeza que deseja limpar o arquivo '{Path.GetFileName(selectedFile)}'?\n\nEsta operação não pode ser desfeita.", 
                                  "Confirmação", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // If another process has the file open so that writing fails, the error is
                    // shown and the displayed text is left as it was.
                    try
                    {
                        // Limpar o conteúdo do arquivo, mas manter o arquivo
                        File.WriteAllText(selectedFile, $"Log limpo em {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}\r\n");
                        
                        // Recarregar o conteúdo
                        LoadLogContent(selectedFile);
                    }
                    catch (Exception ex)
                    {
                        // Reached only on a write or read failure; cancelling the confirmation
                        // skips the whole block.
                        MessageBox.Show($"Erro ao limpar o arquivo de log: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnViewEventLog_Click(object sender, EventArgs e)
        {
            // The /c:Application argument asks eventvwr.exe to open directly on the Application
            // log.
            try
            {
                // Tenta abrir diretamente o Event Viewer no caminho certo
                Process.Start("eventvwr.exe", "/c:Application");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao abrir o Event Viewer: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
