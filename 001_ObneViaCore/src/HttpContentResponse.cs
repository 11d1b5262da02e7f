using HtmlAgilityPack;
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace ObneVia.Core
{
    /// <summary>
    /// Representa a resposta de uma coleta de conteúdo via HTTP.
    /// </summary>
    public class HttpContentResponse
    {
        /// <summary>
        /// URL original que foi solicitada.
        /// </summary>
        public string OriginalUrl { get; set; } = string.Empty;

        /// <summary>
        /// URL de fallback (caso aplicável).
        /// </summary>
        public string? FallbackUrl { get; set; }

        /// <summary>
        /// Indica se a requisição foi bem-sucedida.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Código de status HTTP da resposta.
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Conteúdo da resposta.
        /// </summary>
        public string? Content { get; set; }

        /// <summary>
        /// Tamanho do conteúdo em bytes.
        /// </summary>
        public int ContentLength { get; set; }

        /// <summary>
        /// Tipo de conteúdo da resposta.
        /// </summary>
        public string? ContentType { get; set; }

        /// <summary>
        /// Mensagem de erro, caso a requisição tenha falhado.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Indica se foi usado o URL de fallback.
        /// </summary>
        public bool UsedFallback { get; set; }

        /// <summary>
        /// Documento JSON parseado (se o conteúdo for JSON).
        /// </summary>
        public JsonElement? JsonDocument { get; set; }

        /// <summary>
        /// Documento XML parseado (se o conteúdo for XML).
        /// </summary>
        public XmlDocument? XmlDocument { get; set; }

        /// <summary>
        /// Documento HTML parseado (se o conteúdo for HTML).
        /// </summary>
        public HtmlDocument? HtmlDocument { get; set; }

        /// <summary>
        /// Extrai um valor do conteúdo XML/HTML usando XPath.
        /// </summary>
        /// <param name="xpath">Expressão XPath.</param>
        /// <returns>Valor extraído ou null se não encontrado.</returns>
        public string? ExtractValueWithXPath(string xpath)
        {
            // A null or empty expression yields null rather than reaching SelectSingleNode.
            if (string.IsNullOrEmpty(xpath))
                return null;

            // Any XPath error, malformed expression included, ends in null, so callers cannot tell
            // a bad expression from a missing node.
            try
            {
                // Tenta XML primeiro
                if (ContentType?.Contains("xml") == true && XmlDocument != null)
                {
                    // XML is tried first and needs both an "xml" content type and a parsed
                    // XmlDocument; when it applies, its result is returned even if null, and HTML
                    // is never tried.
                    var node = XmlDocument.SelectSingleNode(xpath);
                    return node?.InnerText?.Trim();
                }

                // Tenta HTML
                if (ContentType?.Contains("html") == true && HtmlDocument != null)
                {
                    // HtmlAgilityPack's InnerText keeps entities such as &amp; undecoded; only the
                    // surrounding whitespace is trimmed.
                    var node = HtmlDocument.DocumentNode.SelectSingleNode(xpath);
                    return node?.InnerText?.Trim();
                }
            }
            catch
            {
                // Ignora erros de parsing XPath
            }

            // A content type that names neither xml nor html, or one without a parsed document,
            // also ends here with null.
            return null;
        }

        /// <summary>
        /// Extrai um valor do conteúdo usando regex.
        /// </summary>
        /// <param name="pattern">Padrão regex.</param>
        /// <returns>Valor extraído ou null se não encontrado.</returns>
        public string? ExtractValueWithRegex(string pattern)
        {
            // Works on the raw Content, so it needs no parsed document and ignores ContentType.
            if (string.IsNullOrEmpty(Content) || string.IsNullOrEmpty(pattern))
                return null;

            try
            {
                // The match is case-insensitive, and only the first match in Content is examined.
                var match = Regex.Match(Content, pattern, RegexOptions.IgnoreCase);
                // Group 0, the whole match, is never returned, so a pattern with no capture group
                // always yields null.
                if (match.Success)
                {
                    // Tenta grupos na ordem
                    for (int i = 1; i < match.Groups.Count; i++)
                    {
                        var group = match.Groups[i];
                        // Groups that did not take part or captured only whitespace are skipped;
                        // for "(\s*)(\d+)" against " 42", group 2 gives "42".
                        if (group.Success && !string.IsNullOrWhiteSpace(group.Value))
                        {
                            return group.Value.Trim();
                        }
                    }
                }
            }
            catch
            {
                // Ignora erros de regex
            }

            return null;
        }

        /// <summary>
        /// Extrai um valor do conteúdo JSON usando um caminho de propriedade.
        /// </summary>
        /// <param name="jsonPath">Caminho da propriedade separado por pontos (ex: "data.status.value").</param>
        /// <returns>Valor extraído ou null se não encontrado.</returns>
        public string? ExtractValueFromJson(string jsonPath)
        {
            // A null ContentType does not stop the lookup, because ?. yields null, which is not
            // equal to false; only a type that is known and lacks "json" is rejected.
            if (string.IsNullOrEmpty(jsonPath) || ContentType?.Contains("json") == false || 
                JsonDocument == null || JsonDocument.Value.ValueKind == JsonValueKind.Undefined)
                return null;

            try
            {
                var parts = jsonPath.Split('.');
                var current = JsonDocument.Value;

                foreach (var part in parts)
                {
                    // Suporta índices de array: "items[0]"
                    if (part.EndsWith("]"))
                    {
                        var bracketIndex = part.IndexOf('[');
                        if (bracketIndex > 0)
                        {
                            var propertyName = part.Substring(0, bracketIndex);
                            // For "items[0]" the name is "items" and the index text is "0"; the
                            // closing bracket is dropped by the length arithmetic.
                            var indexStr = part.Substring(bracketIndex + 1, part.Length - bracketIndex - 2);
                            
                            // TryGetProperty throws when current is not an object; that exception
                            // is caught below and null is returned.
                            if (int.TryParse(indexStr, out int index) && 
                                current.TryGetProperty(propertyName, out var array))
                            {
                                // A negative index passes this check, and the indexer throw that
                                // follows is caught below.
                                if (array.ValueKind == JsonValueKind.Array && index < array.GetArrayLength())
                                {
                                    current = array[index];
                                    continue;
                                }
                            }
                            // A non-numeric index, a missing property or an index past the end all
                            // give null.
                            return null;
                        }
                        // A segment such as "[0]", with the bracket at position 0, is skipped and
                        // does not index into the current element.
                        continue;
                    }

                    // Property names match case-sensitively, as JsonElement.TryGetProperty does.
                    if (current.TryGetProperty(part, out var property))
                    {
                        current = property;
                    }
                    else
                    {
                        return null;
                    }
                }

                // Numbers keep their raw text, such as "1.50"; objects and arrays come back as raw
                // JSON.
                return current.ValueKind switch
                {
                    JsonValueKind.String => current.GetString(),
                    JsonValueKind.Number => current.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Null => null,
                    _ => current.GetRawText()
                };
            }
            catch
            {
                // Ignora erros de parsing JSON
                return null;
            }
        }
    }
}
