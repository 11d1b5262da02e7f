/*
 * A progress dialog for a long-running asynchronous operation. ExecuteOperationAsync starts a
 * one-second timer, gives the caller's delegate an IProgress<string> whose reports go to
 * SetStatus, and awaits the delegate's (Success, ErrorDetails) result. OperationComplete then
 * stops the timer, fills the bar and enables Close, and it shows Detalhes only when a failure
 * comes with error text. CheckServiceStatusAsync separately queries a Windows service on a worker
 * thread and colours the service label by its state. The public setters move themselves onto the
 * UI thread, and closing the form cancels the token passed to the operation.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;

namespace ObneVia
{
    public class FormProgress : Form
    {
        private Label lblStatus;
        private ProgressBar progressBar;
        private Label lblElapsedTime;
        private Label lblServiceStatus;
        private Button btnClose;
        private Button btnDetails;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Set only in ExecuteOperationAsync, just before the timer starts, and Timer_Tick measures
        /// elapsed time from it.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Its token is handed to the operation, and FormClosing is the only place that cancels it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Text shown by the Detalhes button. OperationComplete writes it on a failure that has
        /// details, and CheckServiceStatusAsync writes it when it catches an exception.
        /// </summary>
        private string serviceErrorDetails = string.Empty;

        public FormProgress(string title)
        {
            this.Text = title;
            this.Size = new Size(500, 240); 
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // With the title-bar buttons removed, btnClose is the form's own way to close, and it
            // stays disabled until OperationComplete runs.
            this.ControlBox = false; // Remove botões da barra de título
            this.ShowInTaskbar = false;
            this.TopMost = true;

            // Criar layout principal
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(10)
            };
            
            // Configurar estilos de linha
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            // The progress bar row takes whatever height is left after the fixed 30, 30, 40 and 25
            // pixel rows and the 10-pixel padding.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            
            this.Controls.Add(mainLayout);

            // Label de status
            lblStatus = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Text = "Iniciando..."
            };
            mainLayout.Controls.Add(lblStatus, 0, 0);

            // Barra de progresso no estilo Marquee
            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Dock = DockStyle.Fill,
                Height = 25,
                Margin = new Padding(5)
            };
            mainLayout.Controls.Add(progressBar, 0, 1);
            
            // Label para mostrar status do serviço
            lblServiceStatus = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Text = "",
                ForeColor = System.Drawing.Color.DarkBlue,
                Font = new Font(this.Font, FontStyle.Bold)
            };
            mainLayout.Controls.Add(lblServiceStatus, 0, 2);
            
            // Painel para botões
            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 5, 0, 0)
            };
            // Right-to-left flow puts the first-added btnClose at the right edge and btnDetails to
            // its left.
            mainLayout.Controls.Add(buttonsPanel, 0, 3);

            // Botão Fechar (inicialmente desabilitado)
            btnClose = new Button
            {
                Text = "Fechar",
                Width = 100,
                Enabled = false
            };
            btnClose.Click += (s, e) => this.Close();
            buttonsPanel.Controls.Add(btnClose);
            
            // Botão Detalhes (inicialmente invisível)
            btnDetails = new Button
            {
                Text = "Detalhes",
                Width = 100,
                Margin = new Padding(5, 0, 0, 0),
                Visible = false
            };
            btnDetails.Click += (s, e) => ShowErrorDetails();
            buttonsPanel.Controls.Add(btnDetails);

            // Label para tempo decorrido
            lblElapsedTime = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Text = "Tempo decorrido: 0s",
                ForeColor = System.Drawing.Color.Gray,
                Font = new Font(this.Font.FontFamily, 8)
            };
            mainLayout.Controls.Add(lblElapsedTime, 0, 4);

            // Timer para capturar o tempo decorrido
            timer = new System.Windows.Forms.Timer
            {
                Interval = 1000 // 1 segundo
            };
            // Ticks only begin once ExecuteOperationAsync calls Start, so the label reads 0s until
            // then.
            timer.Tick += Timer_Tick;
            
            // Cancellation token source para cancelar operações
            cancellationTokenSource = new CancellationTokenSource();
            
            // Ao fechar o formulário, parar o timer e cancelar a operação em andamento
            this.FormClosing += (s, e) => 
            {
                timer.Stop();
                // Cancel only signals the token. The operation must observe it, and the
                // OperationCanceledException it then throws is handled in ExecuteOperationAsync.
                cancellationTokenSource.Cancel();
            };
            
            // Forçar atualização imediata da interface
            this.Update();
            // DoEvents processes pending window messages so the new form paints before the
            // constructor returns.
            Application.DoEvents();
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            var elapsed = DateTime.Now - startTime;
            // The "0" format rounds to whole seconds, so 12.6 seconds shows as "Tempo decorrido:
            // 13s".
            lblElapsedTime.Text = $"Tempo decorrido: {elapsed.TotalSeconds:0}s";
        }

        public void SetStatus(string status)
        {
            // Off the UI thread, the method re-enters itself through a synchronous Invoke. If the
            // form is already disposed, the ObjectDisposedException is swallowed and the update is
            // dropped.
            if (this.InvokeRequired)
            {
                try
                {
                    this.Invoke(new Action(() => SetStatus(status)));
                }
                catch (ObjectDisposedException) { }
                return;
            }
            
            lblStatus.Text = status;
            
            // Forçar atualização imediata da interface
            this.Update();
            Application.DoEvents();
        }
        
        public void SetServiceStatus(string serviceName, string status)
        {
            if (this.InvokeRequired)
            {
                try
                {
                    this.Invoke(new Action(() => SetServiceStatus(serviceName, status)));
                }
                catch (ObjectDisposedException) { }
                return;
            }
            
            // A null status is what GetServiceStatusAsync returns when creating or querying the
            // ServiceController threw, and it is shown as "not found".
            if (status == null)
            {
                lblServiceStatus.Text = $"Serviço '{serviceName}' não encontrado";
                lblServiceStatus.ForeColor = System.Drawing.Color.Red;
            }
            else
            {
                lblServiceStatus.Text = $"Status do serviço: {status}";
                
                // The status is a ServiceControllerStatus name. For example, "Running" lowercases
                // to "running" and turns green, "Stopped" turns red, and "StartPending" or
                // "Paused" fall to dark orange.
                switch (status.ToLower())
                {
                    case "running":
                        lblServiceStatus.ForeColor = System.Drawing.Color.Green;
                        break;
                    case "stopped":
                        lblServiceStatus.ForeColor = System.Drawing.Color.Red;
                        break;
                    default:
                        lblServiceStatus.ForeColor = System.Drawing.Color.DarkOrange;
                        break;
                }
            }
            
            // Forçar atualização imediata da interface
            this.Update();
            Application.DoEvents();
        }
        
        public async Task<bool> CheckServiceStatusAsync(string serviceName)
        {
            try
            {
                string status = await GetServiceStatusAsync(serviceName);
                SetServiceStatus(serviceName, status);
                // Returns true only for a running service. A null status compares as not equal to
                // "running", so it gives false.
                return status?.ToLower() == "running";
            }
            catch (Exception ex)
            {
                // GetServiceStatusAsync catches its own errors, so this handles exceptions raised
                // afterwards, such as from SetServiceStatus. The message is stored, but this
                // method does not show the Detalhes button.
                serviceErrorDetails = ex.Message;
                return false;
            }
        }
        
        private async Task<string> GetServiceStatusAsync(string serviceName)
        {
            // Task.Run keeps the blocking service query off the UI thread, and the label update
            // happens after the await.
            return await Task.Run(() =>
            {
                try
                {
                    using var sc = new System.ServiceProcess.ServiceController(serviceName);
                    sc.Refresh(); // Atualizar para garantir que obtenha o status mais recente
                    return sc.Status.ToString();
                }
                catch
                {
                    // Serviço não encontrado ou erro de acesso
                    return null;
                }
            });
        }

        public void OperationComplete(bool success, string errorDetails = "")
        {
            if (this.InvokeRequired)
            {
                try
                {
                    this.Invoke(new Action(() => OperationComplete(success, errorDetails)));
                }
                catch (ObjectDisposedException) { }
                return;
            }
            
            timer.Stop();
            // Switching from Marquee to Continuous stops the animation, so Value 100 (the default
            // Maximum) draws a full bar.
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Value = 100;
            
            // Se houver detalhes de erro, mostrar o botão de detalhes
            if (!success && !string.IsNullOrEmpty(errorDetails))
            {
                // A successful result, or a failure with an empty details string, leaves the
                // previous details and the hidden button untouched.
                serviceErrorDetails = errorDetails;
                btnDetails.Visible = true;
            }
            
            // Close is enabled whether the operation succeeded or failed.
            btnClose.Enabled = true;
            
            // Forçar atualização imediata da interface
            this.Update();
            Application.DoEvents();
        }
        
        private void ShowErrorDetails()
        {
            MessageBox.Show(
                serviceErrorDetails,
                "Detalhes do Erro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
        
        // Método para executar operação de longa duração com tratamento de erros
        public async Task<bool> ExecuteOperationAsync(Func<IProgress<string>, CancellationToken, Task<(bool Success, string ErrorDetails)>> operation)
        {
            // startTime is set before the timer starts, so the first tick, about one second later,
            // measures from this call.
            startTime = DateTime.Now;
            timer.Start();
            
            // Progress<string> captures the synchronization context that is current when it is
            // created, so reports from worker threads are posted there. SetStatus's own
            // InvokeRequired check covers the case where no context was captured.
            try
            {
                // Criar um progresso que atualize o status
                var progress = new Progress<string>(status => SetStatus(status));
                
                // Executar a operação
                var result = await operation(progress, cancellationTokenSource.Token);
                
                // Concluir a operação
                OperationComplete(result.Success, result.ErrorDetails);
                // Returns the delegate's own success flag after the dialog has been switched to
                // its finished state.
                return result.Success;
            }
            catch (OperationCanceledException)
            {
                // Reached when the operation throws OperationCanceledException, for example after
                // FormClosing cancelled the token. It is reported as a failure, with the same
                // fixed message used as both status and details.
                SetStatus("Operação cancelada pelo usuário.");
                OperationComplete(false, "Operação cancelada pelo usuário.");
                return false;
            }
            catch (Exception ex)
            {
                SetStatus($"Erro: {ex.Message}");
                // The status label gets only the message, while Detalhes gets ex.ToString(), which
                // includes the exception type and stack trace.
                OperationComplete(false, ex.ToString());
                return false;
            }
        }
    }
}
