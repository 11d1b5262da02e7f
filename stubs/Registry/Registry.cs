// Faz as vezes de Microsoft.Win32.Registry (o registro do Windows) no .NET fora do Windows, onde o
// original lança PlatformNotSupportedException. Só os membros que RegistryConfig usa. Lê e grava os
// arquivos do registro do Mono, para que o serviço (.NET) e o desktop (Mono) vejam as mesmas
// configurações: LocalMachine em $MONO_REGISTRY_PATH (padrão /etc/mono/registry)/LocalMachine e
// CurrentUser em ~/.mono/registry/CurrentUser; cada chave é uma pasta (nome em minúsculas) com um
// values.xml: <values><value name="ApiUrl" type="string">...</value></values>.
using System.Xml.Linq;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        public static RegistryKey LocalMachine => new RegistryKey(Path.Combine(
            Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine"));

        public static RegistryKey CurrentUser => new RegistryKey(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "registry", "CurrentUser"));
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly string _dir;

        internal RegistryKey(string dir) { _dir = dir; }

        private string SubDir(string name) => Path.Combine(_dir, name.Replace('\\', '/').ToLowerInvariant());

        private string ValuesFile => Path.Combine(_dir, "values.xml");

        public RegistryKey OpenSubKey(string name) => Directory.Exists(SubDir(name)) ? new RegistryKey(SubDir(name)) : null;

        public RegistryKey CreateSubKey(string name)
        {
            Directory.CreateDirectory(SubDir(name));
            return new RegistryKey(SubDir(name));
        }

        private XElement Load() => File.Exists(ValuesFile) ? XElement.Load(ValuesFile) : new XElement("values");

        private XElement Find(XElement values, string name) =>
            values.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);

        public object GetValue(string name, object defaultValue = null)
        {
            var v = Find(Load(), name);
            if (v == null) return defaultValue;
            return (string)v.Attribute("type") switch
            {
                "int" => int.Parse(v.Value),
                "qword" => long.Parse(v.Value),
                _ => v.Value
            };
        }

        public void SetValue(string name, object value)
        {
            var values = Load();
            Find(values, name)?.Remove();
            values.Add(new XElement("value", new XAttribute("name", name),
                new XAttribute("type", value is int ? "int" : value is long ? "qword" : "string"), value.ToString()));
            File.WriteAllText(ValuesFile, values.ToString());
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            var values = Load();
            var v = Find(values, name);
            if (v == null)
            {
                if (throwOnMissingValue) throw new ArgumentException($"Valor não encontrado: {name}");
                return;
            }
            v.Remove();
            File.WriteAllText(ValuesFile, values.ToString());
        }

        public void Dispose() { }
    }
}
