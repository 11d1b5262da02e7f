/*
 * Opens a modal editor for how one printer field is read over HTTP, and writes or deletes that
 * field's setting both on the in-memory printer and on its persisted record. The editor starts
 * from the printer's own setting, else the model default, else an empty config. Every test and
 * save builds a fresh config from the form fields through BuildConfig. Loading a page fills the
 * HTML view, which HtmlElementSelector reads to turn a text selection into an XPath. Saving first
 * goes through GetConfigProblem and then through SaveHttpConfig, which reloads the printer list,
 * matches the printer by IP and rewrites the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObneVia.Core;

namespace ObneVia
{
    /// <summary>
    /// Configura e remove a extração HTTP de um campo, na impressora aberta e na impressora salva
    /// (localizada pelo IP).
    /// </summary>
    public static class HttpDataManager
    {
        /// <summary>
        /// Abre o diálogo de configuração; retorna true quando a configuração foi salva.
        /// </summary>
        public static bool ConfigureHttpExtraction(IWin32Window owner, MonitoredPrinter printer, string fieldName)
        {
            // Parte da configuração atual da impressora, ou do padrão do modelo, sem alterar o original
            HttpDataConfig current = null;
            // When the printer has no dictionary, the null-conditional skips the lookup and
            // current stays null, so the next line falls through to the model default.
            printer.HttpDataConfigs?.TryGetValue(fieldName, out current);
            current = current ?? HttpPrinterHelper.GetHttpConfigForOid(printer.ModelName, fieldName) ?? new HttpDataConfig();

            using (var dialog = new Form())
            {
                dialog.Text = $"Configurar Extração HTTP - {fieldName} ({printer.IpAddress})";
                dialog.ClientSize = new Size(900, 640);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;

                int y = 12;
                // Local helper that shares the running y with the rest of the layout: each call
                // places a label and a box on one row and moves y down 28 pixels, so the call
                // order below is the visual order.
                TextBox AddField(string label, string value)
                {
                    dialog.Controls.Add(new Label { Text = label, Left = 12, Top = y + 3, Width = 130 });
                    var box = new TextBox { Left = 145, Top = y, Width = 440, Text = value ?? "" };
                    dialog.Controls.Add(box);
                    y += 28;
                    return box;
                }

                var txtNome = AddField("Nome de exibição:", current.DisplayName ?? fieldName);
                var txtUrl = AddField("URL (relativa ao IP):", current.Url);
                var txtFallback = AddField("URL alternativa:", current.FallbackUrl);

                dialog.Controls.Add(new Label { Text = "Tipo de extração:", Left = 12, Top = y + 3, Width = 130 });
                var cmbTipo = new ComboBox { Left = 145, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
                // The items are the enum names themselves, which lets BuildConfig turn the
                // selected text back into the enum with Enum.Parse.
                cmbTipo.Items.AddRange(Enum.GetNames(typeof(HttpExtractorType)));
                cmbTipo.SelectedItem = current.ExtractorType.ToString();
                dialog.Controls.Add(cmbTipo);
                y += 28;

                var txtXPath = AddField("XPath:", current.XPath);
                var txtRegex = AddField("Regex:", current.RegexPattern);
                var txtJson = AddField("Caminho JSON:", current.JsonPath);
                // The list is shown as one semicolon-joined line, and BuildConfig splits it back.
                var txtSomar = AddField("XPaths para somar (;):", string.Join(";", current.XPathsToSum ?? new List<string>()));

                var btnCarregar = new Button { Text = "Carregar Página", Left = 600, Top = 12, Width = 140, Height = 26 };
                var btnSelecao = new Button { Text = "XPath da Seleção", Left = 600, Top = 44, Width = 140, Height = 26 };
                var btnDestacar = new Button { Text = "Destacar XPath", Left = 600, Top = 76, Width = 140, Height = 26 };
                var btnTestar = new Button { Text = "Testar Extração", Left = 600, Top = 108, Width = 140, Height = 26 };
                var lblResultado = new Label { Left = 600, Top = 140, Width = 290, Height = 80, Text = "Selecione o valor na página para gerar o XPath." };
                // The HTML view takes the space left between the fields and the bottom buttons.
                // After seven text rows and the combo row, y is 236, so the view starts at 244
                // with height 324 and ends at 568, above the buttons at 600.
                var rtbHtml = new RichTextBox { Left = 12, Top = y + 8, Width = 876, Height = 560 - y, ReadOnly = true, WordWrap = false, Font = new Font("Consolas", 9) };
                var btnSalvar = new Button { Text = "Salvar", Left = 702, Top = 600, Width = 90, Height = 30 };
                var btnCancelar = new Button { Text = "Cancelar", Left = 798, Top = 600, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { btnCarregar, btnSelecao, btnDestacar, btnTestar, lblResultado, rtbHtml, btnSalvar, btnCancelar });
                dialog.CancelButton = btnCancelar;

                var selector = new HtmlElementSelector(rtbHtml);

                // Each call returns a new object, so testing or saving never touches current. A
                // blank fallback becomes null, while the other empty fields stay as empty strings.
                // For the sum list, "a; ;b" splits into a, a blank and b, and the blank is dropped
                // after trimming, giving a and b.
                HttpDataConfig BuildConfig() => new HttpDataConfig
                {
                    DisplayName = txtNome.Text.Trim(),
                    Url = txtUrl.Text.Trim(),
                    FallbackUrl = string.IsNullOrWhiteSpace(txtFallback.Text) ? null : txtFallback.Text.Trim(),
                    ExtractorType = (HttpExtractorType)Enum.Parse(typeof(HttpExtractorType), cmbTipo.SelectedItem.ToString()),
                    XPath = txtXPath.Text.Trim(),
                    RegexPattern = txtRegex.Text.Trim(),
                    JsonPath = txtJson.Text.Trim(),
                    XPathsToSum = txtSomar.Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
                };

                btnCarregar.Click += async (s, e) =>
                {
                    lblResultado.Text = "Carregando página...";
                    // Only the typed URL is fetched, through a config that holds nothing else. On
                    // failure the previously loaded HTML is left in place.
                    var page = await HttpPrinterHelper.FetchAsync(printer.IpAddress, new HttpDataConfig { Url = txtUrl.Text.Trim() });
                    if (!page.Success)
                    {
                        lblResultado.Text = $"Erro ao carregar página: {page.ErrorMessage}";
                        return;
                    }
                    // O seletor lê de novo o texto da caixa quando ele muda
                    rtbHtml.Text = page.Content;
                    lblResultado.Text = $"Página carregada ({page.Content.Length} caracteres).";
                };

                btnSelecao.Click += (s, e) =>
                {
                    string xpath = selector.GetXPathFromSelection();
                    if (string.IsNullOrEmpty(xpath))
                    {
                        MessageBox.Show("Selecione na página o texto do valor desejado.", "Seleção Necessária", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    txtXPath.Text = xpath;
                    // A path taken from a selection is an HTML XPath, so the extractor type is
                    // switched to match it.
                    cmbTipo.SelectedItem = HttpExtractorType.HtmlXPath.ToString();
                    selector.HighlightXPath(xpath);
                };

                btnDestacar.Click += (s, e) => selector.HighlightXPath(txtXPath.Text.Trim());

                btnTestar.Click += async (s, e) =>
                {
                    lblResultado.Text = "Testando...";
                    // Runs the whole extraction with the unsaved form values, so the result shows
                    // what saving would give.
                    string value = await HttpPrinterHelper.GetValueViaHttpAsync(printer.ModelName, printer.IpAddress, fieldName, BuildConfig());
                    lblResultado.Text = $"Resultado: {value}";
                };

                btnSalvar.Click += (s, e) =>
                {
                    var config = BuildConfig();
                    string problem = HttpConfigDebugger.GetConfigProblem(config);
                    // A non-null text names what is missing, and the dialog stays open so the user
                    // can finish the config.
                    if (problem != null)
                    {
                        MessageBox.Show($"Configuração incompleta: {problem}.", "Configuração HTTP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    SaveHttpConfig(printer, fieldName, config);
                    // Only this path sets OK. Closing the window or pressing Cancel leaves Cancel,
                    // so the method returns false and nothing is saved.
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };

                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Remove a configuração do campo da impressora e da impressora salva; true se algo foi removido.
        /// </summary>
        public static bool RemoveHttpConfig(MonitoredPrinter printer, string fieldName)
        {
            // A missing dictionary counts as nothing removed.
            bool removed = printer.HttpDataConfigs?.Remove(fieldName) ?? false;

            var printers = PersistenceManager.LoadPrinters();
            var saved = printers.FirstOrDefault(p => p.IpAddress == printer.IpAddress);
            // The saved record is matched by ordinal string equality on IP. The list is written
            // back only when that record actually held the field, and the result is true if either
            // copy lost it.
            if (saved?.HttpDataConfigs != null && saved.HttpDataConfigs.Remove(fieldName))
            {
                PersistenceManager.SavePrinters(printers);
                removed = true;
            }
            return removed;
        }

        private static void SaveHttpConfig(MonitoredPrinter printer, string fieldName, HttpDataConfig config)
        {
            if (printer.HttpDataConfigs == null)
                printer.HttpDataConfigs = new Dictionary<string, HttpDataConfig>();
            // Overwrites any earlier config for the field, so saving twice keeps only the latest.
            printer.HttpDataConfigs[fieldName] = config;

            // Impressora nova ainda não salva: a configuração fica na memória até o Salvar da tela de detalhes
            var printers = PersistenceManager.LoadPrinters();
            var saved = printers.FirstOrDefault(p => p.IpAddress == printer.IpAddress);
            if (saved != null)
            {
                if (saved.HttpDataConfigs == null)
                    saved.HttpDataConfigs = new Dictionary<string, HttpDataConfig>();
                saved.HttpDataConfigs[fieldName] = config;
                // The same config instance goes into both dictionaries. The whole reloaded list is
                // written back, including the other printers as they were read.
                PersistenceManager.SavePrinters(printers);
            }
        }
    }
}
