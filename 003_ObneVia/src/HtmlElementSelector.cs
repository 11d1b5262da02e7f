using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using HtmlAgilityPack;

namespace ObneVia
{
    /// <summary>
    /// Classe responsável por gerenciar a seleção e destaque de elementos HTML
    /// </summary>
    public class HtmlElementSelector
    {
        private readonly RichTextBox _htmlTextBox;
        private HtmlAgilityPack.HtmlDocument _htmlDoc;
        private Dictionary<string, HtmlNode> _nodeCache;

        public HtmlElementSelector(RichTextBox htmlTextBox)
        {
            _htmlTextBox = htmlTextBox;
            _nodeCache = new Dictionary<string, HtmlNode>();
        }

        /// <summary>
        /// Atualiza a seleção atual no editor de HTML
        /// </summary>
        public void UpdateSelection()
        {
        }

        /// <summary>
        /// Obtém o XPath do texto selecionado no editor de HTML
        /// </summary>
        /// <returns>String com o XPath do texto selecionado ou null</returns>
        public string GetXPathFromSelection()
        {
            // With no selection there is nothing to locate, and null is returned.
            if (_htmlTextBox.SelectionLength == 0)
                return null;

            try
            {
                string selectedText = _htmlTextBox.SelectedText;
                int selectionStart = _htmlTextBox.SelectionStart;

                // Carregar o HTML completo
                string htmlContent = _htmlTextBox.Text;

                // The document is parsed again whenever the box text differs from the text last
                // parsed, so the paths always refer to the current content.
                if ((_htmlDoc == null || _htmlDoc.ParsedText != htmlContent) && !string.IsNullOrEmpty(htmlContent))
                {
                    _htmlDoc = new HtmlAgilityPack.HtmlDocument();
                    _htmlDoc.LoadHtml(htmlContent);
                    _nodeCache.Clear();
                }

                return GenerateXPathForSelection(htmlContent, selectedText, selectionStart);
            }
            catch (Exception)
            {
                // Any failure while parsing or building the path ends in null, the same result as
                // having no selection.
                return null;
            }
        }

        /// <summary>
        /// Gera um literal XPath seguro para o texto informado
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // Each single quote becomes its own double-quoted piece, so a'b turns into concat('a',
            // "'", 'b'). XPath 1.0 literals have no escape sequences.
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        /// <summary>
        /// Gera um XPath para o texto selecionado
        /// </summary>
        private string GenerateXPathForSelection(string htmlContent, string selectedText, int selectionStart)
        {
            try
            {
                // Primeiro tente encontrar o texto exato
                string exactTextXPath = $"//*[contains(text(), {ToXPathLiteral(selectedText)})]";

                // Tentar encontrar em elementos de tabela (muito comum em logs HTML)
                string tableXPath = $"//table//td[contains(text(), {ToXPathLiteral(selectedText)})]";

                // Se for um número (potencialmente um contador), tente ver se está próximo de palavras-chave
                string contextualXPath = "";
                // Only whole-digit or uppercase-alphanumeric selections, such as counters or
                // serials, get the keyword-based path.
                if (Regex.IsMatch(selectedText, @"^\d+$") || Regex.IsMatch(selectedText, @"^[A-Z0-9]+$"))
                {
                    // Verificar se há palavras-chave próximas antes da posição selecionada
                    int contextStart = Math.Max(0, selectionStart - 100);
                    // The window covers at most the 100 characters just before the selection. With
                    // selectionStart 40, it starts at 0 and is 40 long; with 250, it starts at 150
                    // and is 100 long.
                    int contextLength = Math.Min(selectionStart - contextStart, 100);

                    // This is zero when the selection starts at offset 0, and Substring is
                    // skipped.
                    if (contextLength > 0)
                    {
                        string context = htmlContent.Substring(contextStart, contextLength);
                        var keywordMatches = Regex.Matches(context, @"(Serial|Número de Série|Contador|Counter|Total|Pages|Páginas|Toner)[^<>]*</", RegexOptions.IgnoreCase);

                        if (keywordMatches.Count > 0)
                        {
                            // The last match is the keyword nearest to the selection, because the
                            // window ends where the selection begins.
                            string keyword = keywordMatches[keywordMatches.Count - 1].Groups[1].Value;
                            // This assumes a label/value table layout, where the value sits in the
                            // cell right after the cell holding the keyword.
                            contextualXPath = $"//td[contains(text(), '{keyword}')]/following-sibling::td[1]";
                        }
                    }
                }

                // Usar encadeamento para tentar várias possibilidades de XPath antes de recorrer a uma mais genérica
                HtmlNodeCollection nodes = _htmlDoc.DocumentNode.SelectNodes(exactTextXPath) ??
                                          _htmlDoc.DocumentNode.SelectNodes(tableXPath) ??
                                          (string.IsNullOrEmpty(contextualXPath) ? null : _htmlDoc.DocumentNode.SelectNodes(contextualXPath));

                // The queries are tried in order, from exact text to table cell to keyword
                // context, and the first non-null result wins.
                if (nodes != null && nodes.Count > 0)
                {
                    // Retorne o XPath do nó mais específico (geralmente o mais curto)
                    HtmlNode bestNode = nodes.OrderBy(n => n.InnerText.Length).FirstOrDefault();

                    if (bestNode != null)
                    {
                        return GetXPathToNode(bestNode);
                    }
                }

                // Como último recurso, tente um XPath genérico
                return $"//*[contains(text(), {ToXPathLiteral(selectedText)})]";
            }
            catch
            {
                // Em qualquer erro, voltar ao método mais simples
                return $"//text()[contains(., {ToXPathLiteral(selectedText)})]";
            }
        }

        /// <summary>
        /// Tenta encontrar o XPath para um nó HTML
        /// </summary>
        private string GetXPathToNode(HtmlNode node)
        {
            var pathSegments = new List<string>();

            for (HtmlNode current = node; current != null; current = current.ParentNode)
            {
                // The walk stops at the document node so that the path begins at the top element.
                if (current == _htmlDoc.DocumentNode)
                    break;

                string nodeName = current.Name.ToLower();

                // Encontrar o índice deste nó entre os irmãos com o mesmo nome
                int index = 1;
                // XPath positions are 1-based, so the index is one plus the count of earlier
                // siblings with the same name. A td with two td siblings before it gets td[3].
                for (HtmlNode sibling = current.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
                {
                    if (sibling.Name.ToLower() == nodeName)
                        index++;
                }

                // The position is written only when the parent has more than one child with this
                // name, which keeps single-child steps short.
                if (current.ParentNode != null && current.ParentNode.ChildNodes.Count(n => n.Name.ToLower() == nodeName) > 1)
                {
                    pathSegments.Add($"{nodeName}[{index}]");
                }
                else
                {
                    pathSegments.Add(nodeName);
                }
            }

            // Segments are collected from leaf to root, so they are reversed to read from root to
            // leaf.
            pathSegments.Reverse();
            return "//" + string.Join("/", pathSegments);
        }

        /// <summary>
        /// Método para estabelecer destaque baseado em um XPath
        /// </summary>
        /// <param name="xpath">O XPath para destacar</param>
        public void HighlightXPath(string xpath)
        {
            if (string.IsNullOrEmpty(xpath) || _htmlTextBox.Text.Length == 0)
                return;

            try
            {
                // Carregue o documento se ainda não estiver carregado ou se o texto mudou
                if (_htmlDoc == null || _htmlDoc.ParsedText != _htmlTextBox.Text)
                {
                    _htmlDoc = new HtmlAgilityPack.HtmlDocument();
                    _htmlDoc.LoadHtml(_htmlTextBox.Text);
                }

                // Limpar qualquer seleção atual
                _htmlTextBox.SelectAll();
                // The background of the whole text is reset first, so highlights from a previous
                // call do not remain.
                _htmlTextBox.SelectionBackColor = _htmlTextBox.BackColor;

                // Selecione os nós que correspondem ao XPath
                HtmlNodeCollection nodes = _htmlDoc.DocumentNode.SelectNodes(xpath);

                if (nodes != null && nodes.Count > 0)
                {
                    // Destacar o texto dos nós correspondentes
                    foreach (var node in nodes)
                    {
                        string nodeText = node.InnerText;
                        if (!string.IsNullOrEmpty(nodeText))
                        {
                            // Only the first occurrence of the node's text in the source is
                            // highlighted, even if the same text appears earlier inside other
                            // markup.
                            int index = _htmlTextBox.Text.IndexOf(nodeText);
                            if (index >= 0)
                            {
                                _htmlTextBox.Select(index, nodeText.Length);
                                _htmlTextBox.SelectionBackColor = System.Drawing.Color.Yellow;
                                _htmlTextBox.Focus();
                                _htmlTextBox.ScrollToCaret();
                            }
                        }
                    }
                }
                else
                {
                    // The user is told when the path matches nothing. An exception in this method,
                    // by contrast, stays silent.
                    MessageBox.Show($"Nenhum elemento encontrado com o XPath:\n{xpath}",
                                  "XPath não encontrado",
                                  MessageBoxButtons.OK,
                                  MessageBoxIcon.Information);
                }
            }
            catch (Exception)
            {
                // Silenciosamente ignorar - não é crítico para o funcionamento
            }
        }
    }
}
