// Stand-in for the Lextm.SharpSnmpLib package (data types and BER coding), written from its callers
// in ObneVia; only what the callers use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

    public enum WalkMode { Default = 0, WithinSubtree = 1 }

    /// <summary>
    /// The library exposes one public class per SNMP type (Integer32, Counter32, TimeTicks and
    /// others); this stub folds them into an internal Scalar, so callers can read those values only
    /// through ToString.
    /// </summary>
    public interface ISnmpData
    {
        byte[] ToBytes();
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;
        public OctetString(string text) => _raw = Encoding.UTF8.GetBytes(text);
        internal OctetString(byte[] raw) => _raw = raw;
        public byte[] ToBytes() => Ber.Tlv(0x04, _raw);
        public override string ToString() => Encoding.UTF8.GetString(_raw);
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        private readonly uint[] _arcs;

        public ObjectIdentifier(string dotted)
        {
            _arcs = dotted.Split('.').Select(uint.Parse).ToArray();
            if (_arcs.Length < 2 || _arcs[0] > 2)
                throw new ArgumentException($"OID inválido: {dotted}");
        }

        internal ObjectIdentifier(byte[] c)
        {
            var arcs = new List<uint>();
            uint v = 0;
            foreach (byte b in c)
            {
                v = (v << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) != 0) continue;
                if (arcs.Count == 0) arcs.AddRange(v < 80 ? new[] { v / 40, v % 40 } : new[] { 2u, v - 80 });
                else arcs.Add(v);
                v = 0;
            }
            _arcs = arcs.ToArray();
        }

        internal bool IsUnder(ObjectIdentifier root) =>
            _arcs.Length > root._arcs.Length && root._arcs.SequenceEqual(_arcs.Take(root._arcs.Length));

        public byte[] ToBytes()
        {
            var ms = new MemoryStream();
            foreach (uint arc in new[] { _arcs[0] * 40 + _arcs[1] }.Concat(_arcs.Skip(2)))
            {
                for (int shift = 28; shift > 0; shift -= 7)
                    if (arc >> shift != 0) ms.WriteByte((byte)(0x80 | (arc >> shift) & 0x7F));
                ms.WriteByte((byte)(arc & 0x7F));
            }
            return Ber.Tlv(0x06, ms.ToArray());
        }

        public override string ToString() => string.Join(".", _arcs);
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Scalar(0x05, new byte[0])) { }
        public Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
    }

    // Integer32, IpAddress, Counter32, Gauge32, TimeTicks, Counter64, Null and the v2 exceptions.
    internal sealed class Scalar : ISnmpData
    {
        internal readonly byte Tag;
        private readonly byte[] _c;
        internal Scalar(byte tag, byte[] content) { Tag = tag; _c = content; }
        public byte[] ToBytes() => Ber.Tlv(Tag, _c);

        public override string ToString()
        {
            switch (Tag)
            {
                case 0x02: return _c.Aggregate(_c.Length > 0 && _c[0] >= 0x80 ? -1L : 0L, (v, b) => (v << 8) | b).ToString();
                case 0x41: case 0x42: case 0x43: case 0x46: return _c.Aggregate(0UL, (v, b) => (v << 8) | b).ToString();
                case 0x40: return string.Join(".", _c);
                case 0x05: return "";
                case 0x80: return "noSuchObject";
                case 0x81: return "noSuchInstance";
                case 0x82: return "endOfMibView";
                default: return BitConverter.ToString(_c);
            }
        }
    }

    internal static class Ber
    {
        internal static byte[] Tlv(byte tag, byte[] c)
        {
            var len = c.Length < 0x80 ? new[] { (byte)c.Length }
                : new byte[] { 0x84, (byte)(c.Length >> 24), (byte)(c.Length >> 16), (byte)(c.Length >> 8), (byte)c.Length };
            return new[] { tag }.Concat(len).Concat(c).ToArray();
        }

        internal static byte[] Seq(byte tag, IEnumerable<byte[]> parts) => Tlv(tag, parts.SelectMany(p => p).ToArray());

        internal static byte[] Int(long v)
        {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)v); v >>= 8; }
            while (!((v == 0 && bytes[0] < 0x80) || (v == -1 && bytes[0] >= 0x80)));
            return Tlv(0x02, bytes.ToArray());
        }

        // Splits a BER content into its (tag, content) elements.
        internal static List<(byte Tag, byte[] C)> Items(byte[] b)
        {
            var items = new List<(byte, byte[])>();
            for (int p = 0; p < b.Length;)
            {
                byte tag = b[p++];
                int len = b[p++];
                if (len >= 0x80)
                {
                    int n = len & 0x7F;
                    len = 0;
                    while (n-- > 0) len = (len << 8) | b[p++];
                }
                if (len < 0 || p + len > b.Length) throw new InvalidDataException("BER truncado");
                items.Add((tag, b.Skip(p).Take(len).ToArray()));
                p += len;
            }
            return items;
        }

        internal static long ToInt(byte[] c) => long.Parse(new Scalar(0x02, c).ToString());

        internal static ISnmpData ToData(byte tag, byte[] c) =>
            tag == 0x04 ? new OctetString(c) : tag == 0x06 ? new ObjectIdentifier(c) : (ISnmpData)new Scalar(tag, c);
    }
}
