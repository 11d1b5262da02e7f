/*
 * xUnit tests for the desktop app's repair and removal of per-printer HTTP configs, the HTML
 * element selector and the OID grid save; several go through PersistenceManager and assume it uses
 * the JSON file at FilePath. xUnit builds a new instance per test, so the constructor snapshots
 * that file before each test and Dispose restores or deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ObneVia;
using ObneVia.Core;
using Xunit;

// Guarda e devolve o arquivo de impressoras salvas do desenvolvedor em volta de cada teste
public class HttpConfigTests : IDisposable
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObneViaApp", "impressoras_salvas.json");
    private readonly byte[] _backup;

    public HttpConfigTests()
    {
        // The folder must exist because RepairAllPrinters_SavesPrinterWhoseJsonHadNullMaps writes
        // the file directly with File.WriteAllText, which fails on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // Null means no file existed before the test, which Dispose turns into deleting whatever
        // the test left.
        _backup = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
    }

    public void Dispose()
    {
        if (_backup != null) File.WriteAllBytes(FilePath, _backup);
        else File.Delete(FilePath);
    }

    private static HttpDataConfig XPathConfig(string xpath) =>
        new HttpDataConfig { ExtractorType = HttpExtractorType.HtmlXPath, XPath = xpath };

    [Fact]
    public void Repair_FixesNullMapsNullEntriesAndConfigsThatCannotRun()
    {
        var valid = XPathConfig("//td[@id='TotalPageCount']");
        valid.XPathsToSum = null;
        // Null OidOverrides, a null entry, a whitespace-only XPath and a MultiXPathSum with
        // nothing to sum must all be repaired or dropped; only the last entry should survive.
        var printer = new MonitoredPrinter
        {
            OidOverrides = null,
            HttpDataConfigs = new Dictionary<string, HttpDataConfig>
            {
                ["Nulo"] = null,
                ["SemXPath"] = XPathConfig(" "),
                ["SomaVazia"] = new HttpDataConfig { ExtractorType = HttpExtractorType.MultiXPathSum },
                ["ContadorPaginasGeral"] = valid
            }
        };

        Assert.True(HttpConfigDebugger.VerifyAndRepairHttpConfigs(printer));
        Assert.NotNull(printer.OidOverrides);
        Assert.Equal(new[] { "ContadorPaginasGeral" }, printer.HttpDataConfigs.Keys);
        Assert.NotNull(valid.XPathsToSum);
        // A second pass finds nothing to change and returns false, so the repair reports only real
        // changes.
        Assert.False(HttpConfigDebugger.VerifyAndRepairHttpConfigs(printer));
    }

    [Fact]
    public void RepairAllPrinters_SavesPrinterWhoseJsonHadNullMaps()
    {
        File.WriteAllText(FilePath, "[{\"IpAddress\":\"10.77.0.99\",\"OidOverrides\":null,\"HttpDataConfigs\":null}]");

        string report = HttpConfigDebugger.RepairAllPrinters();

        Assert.Contains("10.77.0.99: reparada", report);
        var saved = PersistenceManager.LoadPrinters()[0];
        Assert.NotNull(saved.OidOverrides);
        Assert.NotNull(saved.HttpDataConfigs);
    }

    [Fact]
    public void RemoveHttpConfig_RemovesFromPrinterAndSavedPrinter()
    {
        var saved = new MonitoredPrinter { IpAddress = "10.77.0.99" };
        saved.HttpDataConfigs["ContadorPaginasGeral"] = XPathConfig("//td");
        // The saved and open printers are separate objects sharing only the address, so the empty
        // saved map below shows that removal also rewrites the stored record.
        PersistenceManager.SavePrinters(new List<MonitoredPrinter> { saved });
        var open = new MonitoredPrinter { IpAddress = "10.77.0.99" };
        open.HttpDataConfigs["ContadorPaginasGeral"] = XPathConfig("//td");

        Assert.True(HttpDataManager.RemoveHttpConfig(open, "ContadorPaginasGeral"));
        Assert.Empty(open.HttpDataConfigs);
        Assert.Empty(PersistenceManager.LoadPrinters()[0].HttpDataConfigs);
        Assert.False(HttpDataManager.RemoveHttpConfig(open, "ContadorPaginasGeral"));
    }

    [Fact]
    public void ElementSelector_PathFollowsTheEditorText()
    {
        using (var box = new RichTextBox())
        {
            var selector = new HtmlElementSelector(box);
            // The text is set after the selector is built and replaced again below, so the path
            // must come from the box's current text.
            box.Text = "<html><body><p>123</p></body></html>";
            box.Select(box.Text.IndexOf("123"), 3);
            Assert.Equal("//html/body/p", selector.GetXPathFromSelection());

            // Outra página no editor: o caminho vem do texto novo, não da árvore anterior
            box.Text = "<html><body><div>456</div></body></html>";
            box.Select(box.Text.IndexOf("456"), 3);
            Assert.Equal("//html/body/div", selector.GetXPathFromSelection());
        }
    }

    [Fact]
    public void SaveOids_BlankCellRemovesOverrideFromSavedPrinter()
    {
        var printer = new MonitoredPrinter { IpAddress = "10.77.0.99", ModelName = "Modelo" };
        printer.OidOverrides["NumeroSerie"] = "1.2.3";
        printer.OidOverrides["ContadorPaginasGeral"] = "1.2.4";
        PersistenceManager.SavePrinters(new List<MonitoredPrinter> { printer });
        var model = new PrinterModel { NomeModelo = "Modelo", Oids = new Dictionary<string, string>() };
        const BindingFlags privado = BindingFlags.Instance | BindingFlags.NonPublic;

        // Formulários do Mono: o stubs/env.sh test dá a tela do Xvfb (DISPLAY)
        using (var form = new FormDetalhesImpressora(printer, new List<PrinterModel> { model }))
        using (var timer = new Timer { Interval = 100 })
        {
            // GetField returns null if these private names change, which makes the test fail with
            // NullReferenceException rather than an assertion.
            typeof(FormDetalhesImpressora).GetField("_printerModel", privado).SetValue(form, model);
            var grid = (DataGridView)typeof(FormDetalhesImpressora).GetField("dgvOids", privado).GetValue(form);
            // A blank OID cell for NumeroSerie is what should delete that override; the other row
            // keeps its value.
            grid.Rows.Add("NumeroSerie", "");
            grid.Rows.Add("ContadorPaginasGeral", "1.2.4");
            // Fecha a mensagem de sucesso
            timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
            timer.Start();

            typeof(FormDetalhesImpressora).GetMethod("btnSalvarOids_Click", privado).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        Assert.Equal(new[] { "ContadorPaginasGeral" }, printer.OidOverrides.Keys);
        Assert.Equal(new[] { "ContadorPaginasGeral" }, PersistenceManager.LoadPrinters()[0].OidOverrides.Keys);
    }
}
