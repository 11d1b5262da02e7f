/*
 * Two WinForms dialogs for editing the IP ranges used in a printer scan. frmNetworkRanges loads a
 * NetworkScanConfig through PersistenceManager and shows each entry of CustomRanges as a row, with
 * the range object itself kept in the row's Tag. Adding and editing open frmEditNetworkRange,
 * which works on its own NetworkRange instance and hands it back through Range when the result is
 * OK. Checkbox toggles, additions and removals change the loaded config in memory right away. Only
 * the Save button writes it back to storage.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ObneVia.Core;

namespace ObneVia
{
    public class frmNetworkRanges : Form
    {
        /// <summary>
        /// Working copy of the scan configuration. Every list action mutates this object directly,
        /// and BtnSave_Click is the only path that persists it.
        /// </summary>
        private NetworkScanConfig _config;
        private ListView listViewRanges;
        private Button btnAdd;
        private Button btnEdit;
        private Button btnRemove;
        private Button btnSave;
        private Button btnCancel;
        private Label lblInfo;
        private Label lblTotalIPs;

        public frmNetworkRanges()
        {
            InitializeComponents();
            // Must run after InitializeComponents, because RefreshListView fills listViewRanges
            // and lblTotalIPs, which are created there.
            LoadConfig();
        }

        private void InitializeComponents()
        {
            this.Text = "Configurar Redes para Varredura";
            this.Size = new System.Drawing.Size(700, 450);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Label de informação
            lblInfo = new Label
            {
                Text = "Configure os ranges de IP para varredura de impressoras. Cada linha representa um range de IPs que será escaneado.",
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(660, 40),
                AutoSize = false
            };
            this.Controls.Add(lblInfo);

            // ListView de ranges
            listViewRanges = new ListView
            {
                Location = new System.Drawing.Point(12, 55),
                Size = new System.Drawing.Size(550, 300),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                CheckBoxes = true
            };
            listViewRanges.Columns.Add("Habilitado", 70, HorizontalAlignment.Center);
            listViewRanges.Columns.Add("IP Inicial", 130);
            listViewRanges.Columns.Add("IP Final", 130);
            listViewRanges.Columns.Add("Descrição", 150);
            listViewRanges.Columns.Add("Total IPs", 70, HorizontalAlignment.Right);
            // The checkbox column is bound by hand: this handler copies each toggle into the
            // range's Enabled flag and recomputes the total.
            listViewRanges.ItemChecked += ListViewRanges_ItemChecked;
            listViewRanges.SelectedIndexChanged += ListViewRanges_SelectedIndexChanged;
            this.Controls.Add(listViewRanges);

            // Botões de ação
            btnAdd = new Button
            {
                Text = "Adicionar",
                Location = new System.Drawing.Point(575, 55),
                Size = new System.Drawing.Size(100, 30)
            };
            btnAdd.Click += BtnAdd_Click;
            this.Controls.Add(btnAdd);

            btnEdit = new Button
            {
                Text = "Editar",
                Location = new System.Drawing.Point(575, 95),
                Size = new System.Drawing.Size(100, 30),
                Enabled = false
            };
            btnEdit.Click += BtnEdit_Click;
            this.Controls.Add(btnEdit);

            btnRemove = new Button
            {
                Text = "Remover",
                Location = new System.Drawing.Point(575, 135),
                Size = new System.Drawing.Size(100, 30),
                Enabled = false
            };
            btnRemove.Click += BtnRemove_Click;
            this.Controls.Add(btnRemove);

            // Label de total de IPs
            lblTotalIPs = new Label
            {
                Text = "Total de IPs: 0",
                Location = new System.Drawing.Point(12, 360),
                Size = new System.Drawing.Size(300, 20),
                Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold)
            };
            this.Controls.Add(lblTotalIPs);

            // Botões inferiores
            btnSave = new Button
            {
                Text = "Salvar",
                Location = new System.Drawing.Point(480, 375),
                Size = new System.Drawing.Size(90, 30),
                DialogResult = DialogResult.OK
            };
            // Because btnSave also carries DialogResult.OK, the form closes with OK after this
            // handler runs, unless the handler resets DialogResult to None.
            btnSave.Click += BtnSave_Click;
            this.Controls.Add(btnSave);

            btnCancel = new Button
            {
                Text = "Cancelar",
                Location = new System.Drawing.Point(580, 375),
                Size = new System.Drawing.Size(90, 30),
                DialogResult = DialogResult.Cancel
            };
            this.Controls.Add(btnCancel);

            // Pressing Enter goes through BtnSave_Click, including the invalid-range prompt, just
            // like clicking Save.
            this.AcceptButton = btnSave;
            this.CancelButton = btnCancel;
        }

        private void LoadConfig()
        {
            _config = PersistenceManager.LoadNetworkScanConfig();
            RefreshListView();
        }

        private void RefreshListView()
        {
            listViewRanges.Items.Clear();
            foreach (var range in _config.CustomRanges)
            {
                // The first column's text stays empty because that column only shows the checkbox.
                // The sub-items below follow the column order set in InitializeComponents.
                var item = new ListViewItem("");
                item.Checked = range.Enabled;
                item.SubItems.Add(range.StartIP);
                item.SubItems.Add(range.EndIP);
                item.SubItems.Add(range.Description ?? "");
                // "N0" formats with the current culture's group separator and no decimals, so 1024
                // shows as "1,024" under en-US.
                item.SubItems.Add(range.GetTotalIPs().ToString("N0"));
                // The Tag holds the same object that sits in _config.CustomRanges. The check, edit
                // and remove handlers rely on that reference to find and change the config entry.
                item.Tag = range;

                // Invalid ranges are still listed so they can be fixed or removed, but they are
                // tinted to stand out.
                if (!range.IsValid())
                {
                    item.BackColor = System.Drawing.Color.LightCoral;
                    item.ToolTipText = "Range inválido: IP inicial deve ser menor ou igual ao IP final";
                }

                listViewRanges.Items.Add(item);
            }

            UpdateTotalIPs();
        }

        private void UpdateTotalIPs()
        {
            // The warning threshold is strict: a total of exactly 10000 stays in the normal
            // colour, while 10001 turns OrangeRed and gets the suffix.
            var totalIPs = _config.GetTotalIPsToScan();
            lblTotalIPs.Text = $"Total de IPs a escanear: {totalIPs:N0}";
            
            if (totalIPs > 10000)
            {
                lblTotalIPs.ForeColor = System.Drawing.Color.OrangeRed;
                lblTotalIPs.Text += " (pode demorar)";
            }
            else
            {
                // The colour is reset explicitly because this label is reused on every update and
                // may still be OrangeRed from an earlier total.
                lblTotalIPs.ForeColor = System.Drawing.SystemColors.ControlText;
            }
        }

        private void ListViewRanges_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // The type pattern skips rows whose Tag is not a NetworkRange, so a stray row cannot
            // throw here.
            if (e.Item.Tag is NetworkRange range)
            {
                range.Enabled = e.Item.Checked;
                UpdateTotalIPs();
            }
        }

        private void ListViewRanges_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Edit and Remove are enabled only while at least one row is selected, matching the
            // early returns in their handlers.
            bool hasSelection = listViewRanges.SelectedItems.Count > 0;
            btnEdit.Enabled = hasSelection;
            btnRemove.Enabled = hasSelection;
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            using var frm = new frmEditNetworkRange();
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                // frm.Range is a fresh object the dialog filled in. The list is rebuilt from
                // _config so the new row gets its Tag and validity colouring.
                _config.CustomRanges.Add(frm.Range);
                RefreshListView();
            }
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (listViewRanges.SelectedItems.Count == 0) return;

            // Only the first selected row is edited, even when several are selected.
            var range = listViewRanges.SelectedItems[0].Tag as NetworkRange;
            if (range != null)
            {
                // The dialog copies this range, so cancelling leaves the config entry untouched.
                using var frm = new frmEditNetworkRange(range);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    // Locates the original entry so the edited copy takes its place at the same
                    // position. If it is no longer found, nothing is replaced, but the list is
                    // still refreshed.
                    var index = _config.CustomRanges.IndexOf(range);
                    if (index >= 0)
                    {
                        _config.CustomRanges[index] = frm.Range;
                    }
                    RefreshListView();
                }
            }
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            if (listViewRanges.SelectedItems.Count == 0) return;

            var result = MessageBox.Show(
                "Deseja remover o(s) range(s) selecionado(s)?",
                "Confirmar Remoção",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                // Collects the range objects behind every selected row, dropping rows without one,
                // so a multi-row selection removes all of its ranges.
                var rangesToRemove = listViewRanges.SelectedItems.Cast<ListViewItem>()
                    .Select(item => item.Tag as NetworkRange)
                    .Where(range => range != null)
                    .ToList();

                foreach (var range in rangesToRemove)
                {
                    _config.CustomRanges.Remove(range);
                }

                RefreshListView();
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Verificar se existem ranges inválidos
            var invalidRanges = _config.CustomRanges.Where(r => !r.IsValid()).ToList();
            // Invalid ranges do not block saving. The user can only choose to keep them or stay in
            // the dialog.
            if (invalidRanges.Any())
            {
                var result = MessageBox.Show(
                    $"Existem {invalidRanges.Count} range(s) com configuração inválida. Deseja salvá-los mesmo assim?\n\nRanges inválidos serão ignorados durante a varredura.",
                    "Ranges Inválidos",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result != DialogResult.Yes)
                {
                    // Overrides the OK that btnSave set, so the form stays open for corrections
                    // and nothing is saved.
                    this.DialogResult = DialogResult.None;
                    return;
                }
            }

            // Habilitar ranges customizados automaticamente se existirem ranges válidos habilitados
            _config.UseCustomRanges = _config.CustomRanges.Any(r => r.Enabled && r.IsValid());

            // UseCustomRanges was just derived from the ranges. If every range is disabled or
            // invalid, it is saved as false.
            PersistenceManager.SaveNetworkScanConfig(_config);
            MessageBox.Show("Configurações salvas com sucesso!", "Sucesso",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the live object, including in-memory changes made before the dialog was
        /// cancelled.
        /// </summary>
        public NetworkScanConfig GetConfig() => _config;
    }

    public class frmEditNetworkRange : Form
    {
        /// <summary>
        /// Working range for the dialog. It is either a new instance or a copy of the caller's
        /// range, and UpdatePreview overwrites its IPs on every keystroke.
        /// </summary>
        public NetworkRange Range { get; private set; }
        
        private TextBox txtStartIP;
        private TextBox txtEndIP;
        private TextBox txtDescription;
        private CheckBox chkEnabled;
        private Button btnOk;
        private Button btnCancel;
        private Label lblPreview;

        public frmEditNetworkRange() : this(null)
        {
        }

        /// <summary>
        /// Copies StartIP, EndIP, Description, Enabled and CreatedAt into a new object, so live
        /// edits and a cancelled dialog never touch the caller's instance.
        /// </summary>
        public frmEditNetworkRange(NetworkRange existingRange)
        {
            if (existingRange == null)
            {
                Range = new NetworkRange();
            }
            else
            {
                Range = new NetworkRange
                {
                    StartIP = existingRange.StartIP,
                    EndIP = existingRange.EndIP,
                    Description = existingRange.Description,
                    Enabled = existingRange.Enabled,
                    CreatedAt = existingRange.CreatedAt
                };
            }
            // The controls must exist before LoadRange assigns their text, and Range must be set
            // first because InitializeComponents reads Range.StartIP for the title.
            InitializeComponents();
            LoadRange();
        }

        private void InitializeComponents()
        {
            // The title is chosen from whether StartIP is null on the working range, which is
            // decided before any text box writes into it.
            this.Text = Range.StartIP == null ? "Adicionar Range de Rede" : "Editar Range de Rede";
            this.Size = new System.Drawing.Size(400, 280);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Labels e TextBoxes
            var lblStartIP = new Label
            {
                Text = "IP Inicial:",
                Location = new System.Drawing.Point(12, 20),
                Size = new System.Drawing.Size(100, 20)
            };
            this.Controls.Add(lblStartIP);

            txtStartIP = new TextBox
            {
                Location = new System.Drawing.Point(120, 17),
                Size = new System.Drawing.Size(150, 23)
            };
            // Both IP boxes share one handler, so the preview and Range stay in step with either
            // field.
            txtStartIP.TextChanged += TxtIP_TextChanged;
            this.Controls.Add(txtStartIP);

            var lblEndIP = new Label
            {
                Text = "IP Final:",
                Location = new System.Drawing.Point(12, 55),
                Size = new System.Drawing.Size(100, 20)
            };
            this.Controls.Add(lblEndIP);

            txtEndIP = new TextBox
            {
                Location = new System.Drawing.Point(120, 52),
                Size = new System.Drawing.Size(150, 23)
            };
            txtEndIP.TextChanged += TxtIP_TextChanged;
            this.Controls.Add(txtEndIP);

            var lblDesc = new Label
            {
                Text = "Descrição:",
                Location = new System.Drawing.Point(12, 90),
                Size = new System.Drawing.Size(100, 20)
            };
            this.Controls.Add(lblDesc);

            txtDescription = new TextBox
            {
                Location = new System.Drawing.Point(120, 87),
                Size = new System.Drawing.Size(250, 23)
            };
            this.Controls.Add(txtDescription);

            // Starts checked, but LoadRange then replaces this with the range's own Enabled value.
            chkEnabled = new CheckBox
            {
                Text = "Range Habilitado",
                Location = new System.Drawing.Point(120, 120),
                Size = new System.Drawing.Size(150, 23),
                Checked = true
            };
            this.Controls.Add(chkEnabled);

            // Preview
            lblPreview = new Label
            {
                Text = "Total de IPs: 0",
                Location = new System.Drawing.Point(12, 155),
                Size = new System.Drawing.Size(360, 40),
                ForeColor = System.Drawing.Color.Gray
            };
            this.Controls.Add(lblPreview);

            // Buttons
            btnOk = new Button
            {
                Text = "OK",
                Location = new System.Drawing.Point(200, 200),
                Size = new System.Drawing.Size(80, 30),
                DialogResult = DialogResult.OK
            };
            // Like btnSave in the list form, this button closes with OK after its Click handler
            // unless the handler sets DialogResult to None.
            btnOk.Click += BtnOk_Click;
            this.Controls.Add(btnOk);

            btnCancel = new Button
            {
                Text = "Cancelar",
                Location = new System.Drawing.Point(290, 200),
                Size = new System.Drawing.Size(80, 30),
                DialogResult = DialogResult.Cancel
            };
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        private void LoadRange()
        {
            var endIP = Range.EndIP; // o TextChanged do IP inicial já grava o IP final (ainda vazio) em Range
            txtStartIP.Text = Range.StartIP ?? "";
            txtEndIP.Text = endIP ?? "";
            txtDescription.Text = Range.Description ?? "";
            // Overwrites the checkbox's default of true with the stored flag.
            chkEnabled.Checked = Range.Enabled;
            UpdatePreview();
        }

        private void TxtIP_TextChanged(object sender, EventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Writes the trimmed text straight into Range, so IsValid and GetTotalIPs always judge
            // what is on screen. For an existing range this overwrites the copied values, not the
            // caller's object.
            Range.StartIP = txtStartIP.Text.Trim();
            Range.EndIP = txtEndIP.Text.Trim();

            if (Range.IsValid())
            {
                var total = Range.GetTotalIPs();
                lblPreview.Text = $"Total de IPs: {total:N0}";
                
                // Softer threshold than the confirmation in BtnOk_Click: 1000 IPs show green, and
                // 1001 already turn the preview OrangeRed.
                if (total > 1000)
                {
                    lblPreview.Text += "\n⚠️ Este range é grande e pode demorar para escanear.";
                    lblPreview.ForeColor = System.Drawing.Color.OrangeRed;
                }
                else
                {
                    lblPreview.ForeColor = System.Drawing.Color.Green;
                }
            }
            else
            {
                lblPreview.Text = "❌ Range inválido. Verifique os IPs informados.";
                lblPreview.ForeColor = System.Drawing.Color.Red;
            }
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // Description and Enabled have no change handlers, so all four fields are read again
            // here before validating.
            Range.StartIP = txtStartIP.Text.Trim();
            Range.EndIP = txtEndIP.Text.Trim();
            Range.Description = txtDescription.Text.Trim();
            Range.Enabled = chkEnabled.Checked;

            if (!Range.IsValid())
            {
                MessageBox.Show(
                    "O range de IP informado é inválido.\n\nVerifique se:\n- Os IPs estão no formato correto (ex: 192.168.1.1)\n- O IP inicial é menor ou igual ao IP final",
                    "Range Inválido",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // Cancels the pending OK so the dialog stays open with the user's input intact.
                this.DialogResult = DialogResult.None;
                return;
            }

            // Alertar se o range for muito grande
            if (Range.GetTotalIPs() > 65000)
            {
                // Only totals above 65000 ask for confirmation. For example, 65000 passes
                // silently, while 65001 prompts.
                var result = MessageBox.Show(
                    $"Este range contém {Range.GetTotalIPs():N0} IPs, o que é muito grande e pode demorar muito tempo para escanear.\n\nDeseja continuar mesmo assim?",
                    "Range Muito Grande",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result != DialogResult.Yes)
                {
                    // Declining keeps the dialog open. Range still holds the large range, but the
                    // caller only reads it after an OK result.
                    this.DialogResult = DialogResult.None;
                    return;
                }
            }
        }
    }
}
