/*
 * Checks SnmpHelper against the test printer and against an address where no agent answers.
 * GetAsync returns the value, "N/A" for an OID with no data, or "Timeout" when nothing replies,
 * and GetDeviceSysName returns null in that case. Walk and WalkWithProgressAdvancedAsync report
 * "oid = value" lines under a subtree.
 */
using ObneVia.Core;
using Xunit;

namespace ObneVia.Tests
{
    // Falam com as impressoras de teste (10.77.0.x): rodam só dentro do namespace (stubs/env.sh run).
    public class SnmpHelperTests
    {
        private const string Hp = "10.77.0.5";
        /// <summary>
        /// Nothing answers SNMP at this address, so requests there can only time out.
        /// </summary>
        private const string SemAgente = "10.77.0.99";
        private const string OidSerie = "1.3.6.1.2.1.43.5.1.1.17.1";

        [Fact]
        public async Task GetAsync_ValorAusenteETimeout()
        {
            Assert.Equal("PHBQB04040", await SnmpHelper.GetAsync(Hp, OidSerie));
            Assert.Equal("N/A", await SnmpHelper.GetAsync(Hp, "1.3.6.1.2.1.43.99.1.0"));
            // The 300 ms timeout keeps the failing request short.
            Assert.Equal("Timeout", await SnmpHelper.GetAsync(SemAgente, OidSerie, 300));
        }

        [Fact]
        public async Task GetDeviceSysName_NomeOuNuloSemResposta()
        {
            Assert.Equal("NPI8C2D1E", await SnmpHelper.GetDeviceSysName(Hp));
            // No reply within 200 ms gives null, not a string like "Timeout".
            Assert.Null(await SnmpHelper.GetDeviceSysName(SemAgente, 200));
        }

        [Fact]
        public void Walk_ListaOsOidsDaImpressora()
        {
            // Walk returns one string with one "oid = value" line per OID, and every line must
            // stay inside the requested subtree.
            var linhas = SnmpHelper.Walk(Hp, "1.3.6.1.2.1.43", 3000).Split('\n');

            Assert.Contains($"{OidSerie} = PHBQB04040", linhas);
            Assert.All(linhas, l => Assert.StartsWith("1.3.6.1.2.1.43.", l));
        }

        [Fact]
        public async Task WalkWithProgressAdvanced_InformaCadaOid()
        {
            var linhas = new List<string>();
            bool concluido = false;

            // Lines go to the list, progress is ignored, and onComplete must be called once the
            // walk ends.
            await SnmpHelper.WalkWithProgressAdvancedAsync(Hp, "public", "1.3.6.1.2.1.43", 4000, Lextm.SharpSnmpLib.VersionCode.V2,
                linhas.Add, _ => { }, onComplete: () => concluido = true);

            Assert.Contains($"{OidSerie} = PHBQB04040", linhas);
            Assert.True(concluido);

            // Sem nada em .5 (nem em v2 nem em v1), o walk segue de 10 em 10 até achar dados em .25
            linhas.Clear();
            // The test printer has no data under this start OID.
            await SnmpHelper.WalkWithProgressAdvancedAsync(Hp, "public", "1.3.6.1.2.1.5", 4000, Lextm.SharpSnmpLib.VersionCode.V2,
                linhas.Add, _ => { });
            // The walk must report the first OID found further along, with its value.
            Assert.Contains("1.3.6.1.2.1.25.3.5.1.1.1 = 3", linhas);
        }
    }
}
