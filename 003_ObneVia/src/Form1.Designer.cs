namespace ObneVia
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.DataGridView dgvPrinters;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button btnProcurarImpressoras;
        private System.Windows.Forms.Button btnAbrirConfig;
        private System.Windows.Forms.Button btnUsbPrinters;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.TextBox txtIpAddress;
        private System.Windows.Forms.Button btnAddPrinter;
        private System.Windows.Forms.Button btnReload;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            dgvPrinters = new System.Windows.Forms.DataGridView();
            panel1 = new System.Windows.Forms.Panel();
            txtIpAddress = new System.Windows.Forms.TextBox();
            btnAddPrinter = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            panel2 = new System.Windows.Forms.Panel();
            btnReload = new System.Windows.Forms.Button();
            btnUsbPrinters = new System.Windows.Forms.Button();
            btnAbrirConfig = new System.Windows.Forms.Button();
            btnProcurarImpressoras = new System.Windows.Forms.Button();
            notifyIcon1 = new System.Windows.Forms.NotifyIcon(components);
            ((System.ComponentModel.ISupportInitialize)dgvPrinters).BeginInit();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            SuspendLayout();
            // 
            // dgvPrinters
            // 
            dgvPrinters.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            dgvPrinters.BackgroundColor = System.Drawing.SystemColors.Control;
            dgvPrinters.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvPrinters.Location = new System.Drawing.Point(12, 121);
            dgvPrinters.Name = "dgvPrinters";
            dgvPrinters.RowTemplate.Height = 25;
            dgvPrinters.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            dgvPrinters.Size = new System.Drawing.Size(895, 270);
            dgvPrinters.TabIndex = 0;
            // 
            // panel1
            // 
            panel1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            panel1.Controls.Add(txtIpAddress);
            panel1.Controls.Add(btnAddPrinter);
            panel1.Controls.Add(label1);
            panel1.Location = new System.Drawing.Point(12, 12);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(895, 50);
            panel1.TabIndex = 1;
            // 
            // txtIpAddress
            // 
            txtIpAddress.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            txtIpAddress.Location = new System.Drawing.Point(109, 13);
            txtIpAddress.Name = "txtIpAddress";
            txtIpAddress.Size = new System.Drawing.Size(170, 25);
            txtIpAddress.TabIndex = 4;
            txtIpAddress.Leave += new System.EventHandler(txtIpAddress_Leave);
            // 
            // btnAddPrinter
            // 
            btnAddPrinter.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            btnAddPrinter.Location = new System.Drawing.Point(285, 13);
            btnAddPrinter.Name = "btnAddPrinter";
            btnAddPrinter.Size = new System.Drawing.Size(200, 25);
            btnAddPrinter.TabIndex = 7;
            btnAddPrinter.Text = "Adicionar Nova Impressora";
            btnAddPrinter.UseVisualStyleBackColor = true;
            btnAddPrinter.Click += new System.EventHandler(btnAddPrinter_Click);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            label1.Location = new System.Drawing.Point(8, 16);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(95, 19);
            label1.TabIndex = 0;
            label1.Text = "IP Impressora:";
            // 
            // panel2
            // 
            panel2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            panel2.Controls.Add(btnReload);
            panel2.Controls.Add(btnUsbPrinters);
            panel2.Controls.Add(btnAbrirConfig);
            panel2.Controls.Add(btnProcurarImpressoras);
            panel2.Location = new System.Drawing.Point(12, 72);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(895, 43);
            panel2.TabIndex = 2;
            // 
            // btnReload
            // 
            btnReload.BackColor = System.Drawing.SystemColors.ButtonFace;
            btnReload.FlatStyle = System.Windows.Forms.FlatStyle.System;
            btnReload.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            btnReload.ForeColor = System.Drawing.SystemColors.ControlText;
            btnReload.Location = new System.Drawing.Point(182, 8);
            btnReload.Name = "btnReload";
            btnReload.Size = new System.Drawing.Size(137, 28);
            btnReload.TabIndex = 3;
            btnReload.Text = "🔄 Atualizar Lista";
            btnReload.UseVisualStyleBackColor = false;
            btnReload.Click += new System.EventHandler(btnReload_Click);
            // 
            // btnUsbPrinters
            // 
            btnUsbPrinters.Location = new System.Drawing.Point(325, 8);
            btnUsbPrinters.Name = "btnUsbPrinters";
            btnUsbPrinters.Size = new System.Drawing.Size(160, 28);
            btnUsbPrinters.TabIndex = 2;
            btnUsbPrinters.Text = "Ver Impressoras USB";
            btnUsbPrinters.UseVisualStyleBackColor = true;
            btnUsbPrinters.Click += new System.EventHandler(btnUsbPrinters_Click);
            // 
            // btnAbrirConfig
            // 
            btnAbrirConfig.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnAbrirConfig.Location = new System.Drawing.Point(753, 8);
            btnAbrirConfig.Name = "btnAbrirConfig";
            btnAbrirConfig.Size = new System.Drawing.Size(135, 28);
            btnAbrirConfig.TabIndex = 1;
            btnAbrirConfig.Text = "Configurações";
            btnAbrirConfig.UseVisualStyleBackColor = true;
            btnAbrirConfig.Click += new System.EventHandler(btnAbrirConfig_Click);
            // 
            // btnProcurarImpressoras
            // 
            btnProcurarImpressoras.Location = new System.Drawing.Point(8, 8);
            btnProcurarImpressoras.Name = "btnProcurarImpressoras";
            btnProcurarImpressoras.Size = new System.Drawing.Size(168, 28);
            btnProcurarImpressoras.TabIndex = 0;
            btnProcurarImpressoras.Text = "Procurar na Rede";
            btnProcurarImpressoras.UseVisualStyleBackColor = true;
            btnProcurarImpressoras.Click += new System.EventHandler(btnProcurarImpressoras_Click);
            // 
            // notifyIcon1
            // 
            notifyIcon1.Icon = (System.Drawing.Icon)resources.GetObject("notifyIcon1.Icon");
            notifyIcon1.Text = "ObneVia";
            notifyIcon1.Visible = true;
            // 
            // Form1
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(919, 403);
            Controls.Add(panel2);
            Controls.Add(panel1);
            Controls.Add(dgvPrinters);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MinimumSize = new System.Drawing.Size(800, 400);
            Name = "Form1";
            Text = "ObneVia";
            Load += new System.EventHandler(Form1_Load);
            ((System.ComponentModel.ISupportInitialize)dgvPrinters).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            panel2.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
