/*
 * Loads the model catalog from the stubs tree and checks that DetectModelAsync puts the right
 * model first for each of two test printers.
 */
using Newtonsoft.Json;
using ObneVia.Core;
using Xunit;

namespace ObneVia.Tests
{
    // Fala com as impressoras de teste (10.77.0.x): roda só dentro do namespace (stubs/env.sh run).
    public class PrinterModelDetectorTests
    {
        [Fact]
        public async Task DetectModelAsync_ModeloCertoPrimeiroParaCadaImpressora()
        {
            // The test walks up from the build output until it finds a folder that contains the
            // catalog. If no such folder exists, pasta becomes null and the loop throws.
            var pasta = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(pasta.FullName, "stubs/api/modelos.json"))) pasta = pasta.Parent;
            var modelos = JsonConvert.DeserializeObject<List<PrinterModel>>(File.ReadAllText(Path.Combine(pasta.FullName, "stubs/api/modelos.json")));

            // Index 0 is taken as the best match, so only the first entry of the ranked list is
            // checked.
            Assert.Equal("HP LaserJet Pro M404dn", (await PrinterModelDetector.DetectModelAsync("10.77.0.5", modelos))[0].NomeModelo);
            Assert.Equal("Pantum BM5100ADW", (await PrinterModelDetector.DetectModelAsync("10.77.0.20", modelos))[0].NomeModelo);
        }
    }
}
