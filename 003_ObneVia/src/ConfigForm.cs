/*
 * A modal Windows Forms dialog that edits the settings RegistryConfig stores. The constructor
 * first builds every control and then fills them from RegistryConfig. Saving writes each setting
 * back one at a time, including the billed-printer grid as BilledPrinter items. After a successful
 * save the dialog reports success, restarts the Windows service inside a progress window and
 * closes with DialogResult.OK. If saving throws, an error box is shown, the service is not
 * restarted and the dialog stays open.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObneVia.Core;

namespace ObneVia
{
    /// <summary>
    /// Configurações gravadas no Registry (RegistryConfig) e lidas pelo serviço.
    /// </summary>
    public class ConfigForm : Form
    {
        /// <summary>
        /// Name of the Windows service that is checked, stopped and started after saving; it has to
        /// match the installed service name.
        /// </summary>
        private const string ServiceName = "ObneViaService";

        private RadioButton rbServidor1;
        private RadioButton rbServidor2;
        private TextBox txtSlug;
        private Button btnGerarUrl;
        private TextBox txtApiUrl;
        private CheckBox chkAutoScan;
        private CheckBox chkAutoUpdate;
        private TextBox txtUpdateUrl;
        private CheckBox chkPrintJobEnabled;
        private TextBox txtPrintJobApiUrl;
        private TextBox txtClientIdentifier;
        private DataGridView dgvPrintersToBill;
        private Button btnLogs;
        private Button btnHomologacao;
        private Button btnSalvar;
        private Button btnCancelar;

        public ConfigForm()
        {
            // The controls must exist before LoadConfig writes into them, so this order is
            // required.
            InitializeComponents();
            LoadConfig();
        }

        private void InitializeComponents()
        {
            this.Text = "Configurações";
            this.Size = new System.Drawing.Size(640, 640);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Servidor da API
            var grpApi = AddGroup("Servidor da API", 12, 130);
            // Server 1 is only the initial choice; LoadConfig overrides it from the saved setting.
            rbServidor1 = new RadioButton { Text = "Servidor 1", Location = new System.Drawing.Point(12, 22), AutoSize = true, Checked = true };
            rbServidor2 = new RadioButton { Text = "Servidor 2", Location = new System.Drawing.Point(120, 22), AutoSize = true };
            txtSlug = new TextBox { Location = new System.Drawing.Point(140, 52), Size = new System.Drawing.Size(320, 23) };
            btnGerarUrl = new Button { Text = "Gerar URL", Location = new System.Drawing.Point(470, 50), Size = new System.Drawing.Size(110, 27) };
            // The handler reads txtApiUrl only when clicked, so it is fine that the field is
            // assigned on the next line. It passes server number 2 when the second option is
            // selected and 1 otherwise.
            btnGerarUrl.Click += (s, e) => txtApiUrl.Text = RegistryConfig.ConstructUrlFromSlug(txtSlug.Text, rbServidor2.Checked ? 2 : 1);
            txtApiUrl = new TextBox { Location = new System.Drawing.Point(140, 88), Size = new System.Drawing.Size(440, 23) };
            // Coordinates inside a GroupBox are relative to the group, and labels sit about 3
            // pixels below their text boxes so the text lines up.
            grpApi.Controls.AddRange(new Control[] { rbServidor1, rbServidor2, AddLabel("Slug:", 55), txtSlug, btnGerarUrl, AddLabel("URL da API:", 91), txtApiUrl });

            // Varredura e atualização
            var grpGeral = AddGroup("Varredura e Atualização", 150, 110);
            chkAutoScan = new CheckBox { Text = "Varredura automática de novas impressoras (serviço)", Location = new System.Drawing.Point(12, 22), AutoSize = true };
            chkAutoUpdate = new CheckBox { Text = "Atualização automática", Location = new System.Drawing.Point(12, 48), AutoSize = true };
            txtUpdateUrl = new TextBox { Location = new System.Drawing.Point(140, 76), Size = new System.Drawing.Size(440, 23) };
            grpGeral.Controls.AddRange(new Control[] { chkAutoScan, chkAutoUpdate, AddLabel("URL de atualização:", 79), txtUpdateUrl });

            // Tarifação de jobs de impressão
            var grpJobs = AddGroup("Tarifação de Jobs de Impressão", 268, 270);
            chkPrintJobEnabled = new CheckBox { Text = "Habilitar monitoramento de jobs de impressão", Location = new System.Drawing.Point(12, 22), AutoSize = true };
            txtPrintJobApiUrl = new TextBox { Location = new System.Drawing.Point(140, 50), Size = new System.Drawing.Size(440, 23) };
            txtClientIdentifier = new TextBox { Location = new System.Drawing.Point(140, 80), Size = new System.Drawing.Size(440, 23) };
            // With AllowUserToAddRows, the grid always shows an empty trailing row; SaveConfig
            // skips it through IsNewRow.
            dgvPrintersToBill = new DataGridView
            {
                Location = new System.Drawing.Point(12, 112),
                Size = new System.Drawing.Size(568, 148),
                AllowUserToAddRows = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersWidth = 30
            };
            // These column names are the keys SaveConfig reads through row.Cells["..."], so
            // renaming a column would break saving.
            dgvPrintersToBill.Columns.Add("QueueName", "Fila de Impressão");
            dgvPrintersToBill.Columns.Add("IpAddress", "IP");
            dgvPrintersToBill.Columns.Add("SerialNumber", "Número de Série");
            grpJobs.Controls.AddRange(new Control[] { chkPrintJobEnabled, AddLabel("URL da API:", 53), txtPrintJobApiUrl,
                AddLabel("Identificador:", 83), txtClientIdentifier, dgvPrintersToBill });

            // The logs and homologation windows open as modal dialogs owned by this form and are
            // disposed when closed.
            btnLogs = AddButton("Logs do Serviço", 12, (s, e) => { using (var frm = new FormLogViewer()) frm.ShowDialog(this); });
            btnHomologacao = AddButton("Homologação", 132, (s, e) => { using (var frm = new frmHomologacao()) frm.ShowDialog(this); });
            btnSalvar = AddButton("Salvar", 382, BtnSalvar_Click);
            btnCancelar = AddButton("Cancelar", 502, (s, e) => this.Close());
            // Pressing Esc triggers Cancel, which closes without saving.
            this.CancelButton = btnCancelar;
        }

        private GroupBox AddGroup(string text, int top, int height)
        {
            // Every group sits at x 12 with width 600; only its top and height vary.
            var group = new GroupBox { Text = text, Location = new System.Drawing.Point(12, top), Size = new System.Drawing.Size(600, height) };
            this.Controls.Add(group);
            return group;
        }

        private static Label AddLabel(string text, int top)
        {
            // Labels are returned but not added; the caller adds them to its group through
            // AddRange.
            return new Label { Text = text, Location = new System.Drawing.Point(12, top), Size = new System.Drawing.Size(125, 20) };
        }

        private Button AddButton(string text, int left, EventHandler onClick)
        {
            // All bottom buttons share y 552 in the 640-pixel-high form; only their left offset
            // differs.
            var button = new Button { Text = text, Location = new System.Drawing.Point(left, 552), Size = new System.Drawing.Size(110, 30) };
            button.Click += onClick;
            this.Controls.Add(button);
            return button;
        }

        private void LoadConfig()
        {
            // Server 2 is selected only when the stored value is exactly 2; any other value
            // selects server 1.
            rbServidor2.Checked = RegistryConfig.GetSelectedServer() == 2;
            rbServidor1.Checked = !rbServidor2.Checked;
            txtApiUrl.Text = RegistryConfig.GetApiUrl();
            // The slug is not stored on its own; it is recovered from the saved API URL.
            txtSlug.Text = RegistryConfig.ExtractSlugFromUrl(txtApiUrl.Text);

            chkAutoScan.Checked = RegistryConfig.IsAutoScanEnabled();
            chkAutoUpdate.Checked = RegistryConfig.IsAutoUpdateEnabled();
            txtUpdateUrl.Text = RegistryConfig.GetUpdateUrl();

            var printJobConfig = RegistryConfig.GetPrintJobConfig();
            chkPrintJobEnabled.Checked = printJobConfig.IsEnabled;
            txtPrintJobApiUrl.Text = printJobConfig.ApiUrl;
            txtClientIdentifier.Text = printJobConfig.ClientIdentifier;
            // Adds one grid row per billed printer, in stored order, with cells in the column
            // order queue, IP, serial.
            foreach (var printer in printJobConfig.PrintersToBill)
            {
                dgvPrintersToBill.Rows.Add(printer.QueueName, printer.IpAddress, printer.SerialNumber);
            }
        }

        /// <summary>
        /// Grava todas as configurações no Registry.
        /// </summary>
        public void SaveConfig()
        {
            // Settings are written one call at a time with no validation, so an exception partway
            // through leaves the earlier values already saved.
            RegistryConfig.SaveSelectedServer(rbServidor2.Checked ? 2 : 1);
            RegistryConfig.SaveApiUrl(txtApiUrl.Text.Trim());
            RegistryConfig.SaveAutoScanEnabled(chkAutoScan.Checked);
            RegistryConfig.SaveAutoUpdateEnabled(chkAutoUpdate.Checked);
            RegistryConfig.SaveUpdateUrl(txtUpdateUrl.Text.Trim());

            // Each text value is trimmed before saving, and the printer list is rebuilt entirely
            // from the grid.
            var printJobConfig = new PrintJobMonitorConfig
            {
                IsEnabled = chkPrintJobEnabled.Checked,
                ApiUrl = txtPrintJobApiUrl.Text.Trim(),
                ClientIdentifier = txtClientIdentifier.Text.Trim(),
                PrintersToBill = dgvPrintersToBill.Rows.Cast<DataGridViewRow>()
                    .Where(row => !row.IsNewRow)
                    .Select(row => new BilledPrinter
                    {
                        QueueName = row.Cells["QueueName"].Value?.ToString(),
                        IpAddress = row.Cells["IpAddress"].Value?.ToString(),
                        SerialNumber = row.Cells["SerialNumber"].Value?.ToString()
                    }).ToList()
            };
            RegistryConfig.SavePrintJobConfig(printJobConfig);
        }

        private void BtnSalvar_Click(object sender, EventArgs e)
        {
            try
            {
                // If saving throws, the error is shown and the method returns before any restart
                // or close.
                SaveConfig();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao salvar as configurações: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The success message is shown before the restart, so the user confirms it before the
            // progress window opens.
            MessageBox.Show("Configurações salvas com sucesso! O serviço será reiniciado para aplicá-las.", "Sucesso",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            RestartService();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Reinicia o serviço do Windows na janela de progresso, que mostra o status final.
        /// </summary>
        private void RestartService()
        {
            // The progress window is disposed once ShowDialog returns, after the operation has
            // finished and the window has closed.
            using (var progressForm = new FormProgress("Reiniciando o serviço"))
            {
                // The operation starts on Shown, so it runs only once the window is visible. It
                // returns a tuple of success and message to the progress window.
                progressForm.Shown += async (s, e) => await progressForm.ExecuteOperationAsync(async (progress, cancellationToken) =>
                {
                    progress.Report("Verificando o serviço...");
                    // The result of this first check is discarded; only the check after the
                    // restart decides the outcome.
                    await progressForm.CheckServiceStatusAsync(ServiceName);

                    progress.Report("Reiniciando o serviço...");
                    try
                    {
                        // Runs on a worker thread because Stop, Start and WaitForStatus block,
                        // each wait for up to 30 seconds.
                        await Task.Run(() =>
                        {
                            using (var sc = new ServiceController(ServiceName))
                            {
                                // A running service is stopped and awaited first, while a stopped
                                // service is started directly. A wait that exceeds 30 seconds
                                // throws and lands in the catch below.
                                if (sc.Status != ServiceControllerStatus.Stopped)
                                {
                                    sc.Stop();
                                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                }
                                sc.Start();
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                            }
                        }, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        progress.Report("Não foi possível reiniciar o serviço.");
                        return (false, $"Erro ao reiniciar o serviço '{ServiceName}': {ex.Message}");
                    }

                    // The final status comes from this second check, even when Stop and Start
                    // raised no error.
                    bool running = await progressForm.CheckServiceStatusAsync(ServiceName);
                    progress.Report(running ? "Serviço reiniciado com sucesso." : "O serviço não está em execução.");
                    // The message is empty on success and names the service when it did not come
                    // back.
                    return (running, running ? string.Empty : $"O serviço '{ServiceName}' não voltou a executar.");
                });
                progressForm.ShowDialog(this);
            }
        }
    }
}
