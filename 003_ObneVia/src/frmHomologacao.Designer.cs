namespace ObneVia
{
    partial class frmHomologacao
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            btnBuscar = new Button();
            label1 = new Label();
            txtIp = new TextBox();
            rtbResultadoSnmp = new RichTextBox();
            btnSalvar = new Button();
            txtNomeModelo = new TextBox();
            txtOidContadorGeral = new TextBox();
            txtOidContadorPB = new TextBox();
            txtOidContadorColor = new TextBox();
            txtOidNivelTonerPB = new TextBox();
            txtOidNivelTonerCyan = new TextBox();
            txtOidNivelTonerMage = new TextBox();
            txtOidNivelTonerYell = new TextBox();
            txtOidNumeroSerie = new TextBox();
            Modelo = new Label();
            textBox10 = new TextBox();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            label5 = new Label();
            label6 = new Label();
            label7 = new Label();
            label8 = new Label();
            label9 = new Label();
            SuspendLayout();
            // 
            // btnBuscar
            // 
            btnBuscar.Location = new Point(317, 7);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new Size(125, 23);
            btnBuscar.TabIndex = 0;
            btnBuscar.Text = "Buscar";
            btnBuscar.UseVisualStyleBackColor = true;
            btnBuscar.Click += btnBuscar_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(75, 15);
            label1.TabIndex = 1;
            label1.Text = "Endereco IP :";
            // 
            // txtIp
            // 
            txtIp.Location = new Point(93, 7);
            txtIp.Name = "txtIp";
            txtIp.Size = new Size(138, 23);
            txtIp.TabIndex = 2;
            // 
            // rtbResultadoSnmp
            // 
            rtbResultadoSnmp.Location = new Point(12, 35);
            rtbResultadoSnmp.Name = "rtbResultadoSnmp";
            rtbResultadoSnmp.Size = new Size(430, 371);
            rtbResultadoSnmp.TabIndex = 3;
            rtbResultadoSnmp.Text = "";
            // 
            // btnSalvar
            // 
            btnSalvar.Location = new Point(647, 334);
            btnSalvar.Name = "btnSalvar";
            btnSalvar.Size = new Size(75, 23);
            btnSalvar.TabIndex = 4;
            btnSalvar.Text = "Salvar";
            btnSalvar.UseVisualStyleBackColor = true;
            btnSalvar.Click += btnSalvar_Click;
            // 
            // txtNomeModelo
            // 
            txtNomeModelo.Location = new Point(584, 35);
            txtNomeModelo.Name = "txtNomeModelo";
            txtNomeModelo.Size = new Size(138, 23);
            txtNomeModelo.TabIndex = 5;
            // 
            // txtOidContadorGeral
            // 
            txtOidContadorGeral.Location = new Point(584, 73);
            txtOidContadorGeral.Name = "txtOidContadorGeral";
            txtOidContadorGeral.Size = new Size(138, 23);
            txtOidContadorGeral.TabIndex = 6;
            // 
            // txtOidContadorPB
            // 
            txtOidContadorPB.Location = new Point(584, 102);
            txtOidContadorPB.Name = "txtOidContadorPB";
            txtOidContadorPB.Size = new Size(138, 23);
            txtOidContadorPB.TabIndex = 7;
            // 
            // txtOidContadorColor
            // 
            txtOidContadorColor.Location = new Point(584, 131);
            txtOidContadorColor.Name = "txtOidContadorColor";
            txtOidContadorColor.Size = new Size(138, 23);
            txtOidContadorColor.TabIndex = 8;
            // 
            // txtOidNivelTonerPB
            // 
            txtOidNivelTonerPB.Location = new Point(584, 160);
            txtOidNivelTonerPB.Name = "txtOidNivelTonerPB";
            txtOidNivelTonerPB.Size = new Size(138, 23);
            txtOidNivelTonerPB.TabIndex = 9;
            // 
            // txtOidNivelTonerCyan
            // 
            txtOidNivelTonerCyan.Location = new Point(584, 189);
            txtOidNivelTonerCyan.Name = "txtOidNivelTonerCyan";
            txtOidNivelTonerCyan.Size = new Size(138, 23);
            txtOidNivelTonerCyan.TabIndex = 10;
            // 
            // txtOidNivelTonerMage
            // 
            txtOidNivelTonerMage.Location = new Point(584, 218);
            txtOidNivelTonerMage.Name = "txtOidNivelTonerMage";
            txtOidNivelTonerMage.Size = new Size(138, 23);
            txtOidNivelTonerMage.TabIndex = 10;
            // 
            // txtOidNivelTonerYell
            // 
            txtOidNivelTonerYell.Location = new Point(584, 247);
            txtOidNivelTonerYell.Name = "txtOidNivelTonerYell";
            txtOidNivelTonerYell.Size = new Size(138, 23);
            txtOidNivelTonerYell.TabIndex = 10;
            // 
            // txtOidNumeroSerie
            // 
            txtOidNumeroSerie.Location = new Point(584, 289);
            txtOidNumeroSerie.Name = "txtOidNumeroSerie";
            txtOidNumeroSerie.Size = new Size(138, 23);
            txtOidNumeroSerie.TabIndex = 10;
            // 
            // Modelo
            // 
            Modelo.AutoSize = true;
            Modelo.Location = new Point(461, 38);
            Modelo.Name = "Modelo";
            Modelo.Size = new Size(51, 15);
            Modelo.TabIndex = 1;
            Modelo.Text = "Modelo:";
            Modelo.TextAlign = ContentAlignment.TopRight;
            // 
            // textBox10
            // 
            textBox10.Location = new Point(982, 306);
            textBox10.Name = "textBox10";
            textBox10.Size = new Size(138, 23);
            textBox10.TabIndex = 10;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.ImageAlign = ContentAlignment.MiddleLeft;
            label2.Location = new Point(461, 73);
            label2.Name = "label2";
            label2.RightToLeft = RightToLeft.No;
            label2.Size = new Size(113, 15);
            label2.TabIndex = 1;
            label2.Text = "OID Contador Geral:";
            label2.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.ImageAlign = ContentAlignment.MiddleLeft;
            label3.Location = new Point(461, 102);
            label3.Name = "label3";
            label3.RightToLeft = RightToLeft.No;
            label3.Size = new Size(100, 15);
            label3.TabIndex = 1;
            label3.Text = "OID Contador PB:";
            label3.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.ImageAlign = ContentAlignment.MiddleLeft;
            label4.Location = new Point(461, 131);
            label4.Name = "label4";
            label4.RightToLeft = RightToLeft.No;
            label4.Size = new Size(115, 15);
            label4.TabIndex = 1;
            label4.Text = "OID Contador Color:";
            label4.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.ImageAlign = ContentAlignment.MiddleLeft;
            label5.Location = new Point(461, 160);
            label5.Name = "label5";
            label5.RightToLeft = RightToLeft.No;
            label5.Size = new Size(79, 15);
            label5.TabIndex = 1;
            label5.Text = "OID Toner PB:";
            label5.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.ImageAlign = ContentAlignment.MiddleLeft;
            label6.Location = new Point(460, 189);
            label6.Name = "label6";
            label6.RightToLeft = RightToLeft.No;
            label6.Size = new Size(96, 15);
            label6.TabIndex = 1;
            label6.Text = "OID Toner Ciano:";
            label6.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.ImageAlign = ContentAlignment.MiddleLeft;
            label7.Location = new Point(461, 218);
            label7.Name = "label7";
            label7.RightToLeft = RightToLeft.No;
            label7.Size = new Size(112, 15);
            label7.TabIndex = 1;
            label7.Text = "OID Toner Magenta:";
            label7.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.ImageAlign = ContentAlignment.MiddleLeft;
            label8.Location = new Point(460, 247);
            label8.Name = "label8";
            label8.RightToLeft = RightToLeft.No;
            label8.Size = new Size(110, 15);
            label8.TabIndex = 1;
            label8.Text = "OID Toner Amarelo:";
            label8.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.ImageAlign = ContentAlignment.MiddleLeft;
            label9.Location = new Point(461, 289);
            label9.Name = "label9";
            label9.RightToLeft = RightToLeft.No;
            label9.Size = new Size(90, 15);
            label9.TabIndex = 1;
            label9.Text = "OID Toner Serie:";
            label9.TextAlign = ContentAlignment.MiddleRight;
            // 
            // frmHomologacao
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(textBox10);
            Controls.Add(txtOidNumeroSerie);
            Controls.Add(txtOidNivelTonerYell);
            Controls.Add(txtOidNivelTonerMage);
            Controls.Add(txtOidNivelTonerCyan);
            Controls.Add(txtOidNivelTonerPB);
            Controls.Add(txtOidContadorColor);
            Controls.Add(txtOidContadorPB);
            Controls.Add(txtOidContadorGeral);
            Controls.Add(txtNomeModelo);
            Controls.Add(btnSalvar);
            Controls.Add(rtbResultadoSnmp);
            Controls.Add(label9);
            Controls.Add(label8);
            Controls.Add(label7);
            Controls.Add(label6);
            Controls.Add(label5);
            Controls.Add(label4);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(Modelo);
            Controls.Add(txtIp);
            Controls.Add(label1);
            Controls.Add(btnBuscar);
            Name = "frmHomologacao";
            Text = "frmHomologacao";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private Button btnBuscar;
        private Label label1;
        private TextBox txtIp;
        private RichTextBox rtbResultadoSnmp;
        private Button btnSalvar;
        private TextBox txtNomeModelo;
        private TextBox txtOidContadorGeral;
        private TextBox txtOidContadorPB;
        private TextBox txtOidContadorColor;
        private TextBox txtOidNivelTonerPB;
        private TextBox txtOidNivelTonerCyan;
        private TextBox txtOidNivelTonerMage;
        private TextBox txtOidNivelTonerYell;
        private TextBox txtOidNumeroSerie;
        private Label Modelo;
        private TextBox textBox10;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label label8;
        private Label label9;
    }
}
