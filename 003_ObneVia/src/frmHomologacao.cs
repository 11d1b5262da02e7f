using Lextm.SharpSnmpLib;
using ObneVia.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObneVia
{
    public partial class frmHomologacao : Form
    {
        public frmHomologacao()
        {
            InitializeComponent();
        }

        private async void btnBuscar_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtIp.Text))
            {
                MessageBox.Show("Por favor, digite o endereço IP da impressora.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button stays disabled for the whole walk so a second walk cannot start on top of
            // it. Only the completion callback turns it back on.
            btnBuscar.Enabled = false;
            rtbResultadoSnmp.Clear();
            rtbResultadoSnmp.AppendText("Iniciando busca SNMP. Para OIDs amplos, isso pode levar vários minutos. Por favor, aguarde...\n\n");

            string ipAddress = txtIp.Text;
            string community = "public";
            string startOid = "1.3.6.1";
            int timeoutParaWalkCompleto = 300000; // 5 minutos
            VersionCode snmpVersion = VersionCode.V1;

            // The callbacks fire on the worker thread, so every control access below has to be
            // marshalled back with Invoke, and none once the window is closed and disposed.
            await Task.Run(() =>
            {
                SnmpHelper.WalkWithProgress(
                    ipAddress, community, startOid, timeoutParaWalkCompleto, snmpVersion,
                    dataLine => {
                        if (!IsHandleCreated) return; // Janela fechada: o walk segue, mas não escreve mais nela
                        // Invoke blocks the worker until the UI thread has added the line, so
                        // lines show up in the order they came in. The direct branch covers a
                        // callback made on the UI thread itself.
                        if (rtbResultadoSnmp.InvokeRequired)
                        {
                            rtbResultadoSnmp.Invoke(new Action(() =>
                            {
                                rtbResultadoSnmp.AppendText(dataLine + Environment.NewLine);
                                rtbResultadoSnmp.ScrollToCaret();
                            }));
                        }
                        else
                        {
                            rtbResultadoSnmp.AppendText(dataLine + Environment.NewLine);
                            rtbResultadoSnmp.ScrollToCaret();
                        }
                    },
                    errorMessage => {
                        if (!IsHandleCreated) return; // Janela fechada: o walk segue, mas não escreve mais nela
                        // Same marshalling as the data callback. The "ERRO: " prefix keeps
                        // failures apart from OID lines in the same box.
                        if (rtbResultadoSnmp.InvokeRequired)
                        {
                            rtbResultadoSnmp.Invoke(new Action(() =>
                            {
                                rtbResultadoSnmp.AppendText("ERRO: " + errorMessage + Environment.NewLine);
                                rtbResultadoSnmp.ScrollToCaret();
                            }));
                        }
                        else
                        {
                            rtbResultadoSnmp.AppendText("ERRO: " + errorMessage + Environment.NewLine);
                            rtbResultadoSnmp.ScrollToCaret();
                        }
                    },
                    () => {
                        if (!IsHandleCreated) return; // Janela fechada: o walk segue, mas não escreve mais nela
                        // This is the only place the button is enabled again. It also writes the
                        // end marker, so the user can see the walk has finished.
                        if (btnBuscar.InvokeRequired)
                        {
                            btnBuscar.Invoke(new Action(() =>
                            {
                                btnBuscar.Enabled = true;
                                rtbResultadoSnmp.AppendText(Environment.NewLine + "--- Busca SNMP concluída ---" + Environment.NewLine);
                                rtbResultadoSnmp.ScrollToCaret();
                            }));
                        }
                        else
                        {
                            btnBuscar.Enabled = true;
                            rtbResultadoSnmp.AppendText(Environment.NewLine + "--- Busca SNMP concluída ---" + Environment.NewLine);
                            rtbResultadoSnmp.ScrollToCaret();
                        }
                    }
                );
            });
        }

        private void btnSalvar_Click(object sender, EventArgs e)
        {
            // Only the model name is required. Every OID box may be left empty.
            if (string.IsNullOrWhiteSpace(txtNomeModelo.Text))
            {
                MessageBox.Show("O Nome do Modelo é um campo obrigatório.", "Erro de Validação", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // variavel de apoio
            Dictionary<string, string> oidsDictionary = new Dictionary<string, string>();

            // auxliar linha de codigo
            Action<string, TextBox> helperAdicionarOid = (key, textBox) =>
            {
                // Blank or whitespace-only boxes are skipped, so the JSON holds only the keys that
                // were filled in. For example, filling only Geral and NumeroSerie gives a
                // dictionary with two entries. Each key literal below is distinct, so Add never
                // meets a duplicate.
                if(!string.IsNullOrWhiteSpace(textBox.Text))
                {
                    oidsDictionary.Add(key, textBox.Text.Trim());
                }
            };

            // adicionar OIds na lista
            helperAdicionarOid("ContadorPaginasGeral", txtOidContadorGeral);
            helperAdicionarOid("ContadorPaginasPB", txtOidContadorPB);
            helperAdicionarOid("ContadorPaginasColor", txtOidContadorColor);
            helperAdicionarOid("NivelTonerPB", txtOidNivelTonerPB);
            helperAdicionarOid("NivelTonerCyan", txtOidNivelTonerCyan);
            helperAdicionarOid("NivelTonerMage", txtOidNivelTonerMage);
            helperAdicionarOid("NivelTonerYell", txtOidNivelTonerYell);
            helperAdicionarOid("NumeroSerie", txtOidNumeroSerie);

            // Recolhe todos os dados para o objeto de modelo
            var novoModelo = new PrinterModel
            {
                NomeModelo = txtNomeModelo.Text.Trim(),
                Oids = oidsDictionary
            };

            // Tenta serializar o objeto para uma string no formato JSON

            try
            {
                // Serializing, showing the dialog and writing the file all sit inside the try. A
                // failure in any of them ends in the error box and the form stays open.
                string jsonParaSalvar = JsonConvert.SerializeObject(novoModelo, Formatting.Indented);

                using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.Filter = "JSON File (*.json)|*.json";
                    saveFileDialog.Title = "Salvar Arquivo de Modelo";
                    // The suggested file name comes from the trimmed model name, so "X100 "
                    // becomes "X100.json".
                    saveFileDialog.FileName = novoModelo.NomeModelo + ".json";

                    // On Cancel nothing is written and the form stays open for changes.
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        System.IO.File.WriteAllText(saveFileDialog.FileName, jsonParaSalvar);

                        MessageBox.Show($"Modelo salvo com sucesso no arquivo:\n{saveFileDialog.FileName}\n\nAgora, você pode usar o conteúdo deste arquivo para atualizar a lista central de modelos.", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // The form closes only after the file has been written and confirmed.
                        this.Close();
                    }
                }// Fim do bloco 'using'
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ocorreu um erro ao gerar o arquivo JSON: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }    
    }
}
