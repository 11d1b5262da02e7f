// Stand-in for the Lextm.SharpSnmpLib package (SNMP v1/v2c Get, GetNext and Walk over UDP), written
// from its callers in ObneVia; only what the callers use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Lextm.SharpSnmpLib.Messaging
{
    public sealed class ErrorException : Exception
    {
        public ErrorException(string message) : base(message) { }
    }

    public static class Messenger
    {
        private static int _requestId = new Random().Next(1, 1 << 24);

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout) =>
            Checked(Request(0xA0, version, endpoint, community, variables, timeout));

        public static async Task<IList<Variable>> GetAsync(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, CancellationToken token = default) =>
            Checked(await RequestAsync(0xA0, version, endpoint, community, variables, token).ConfigureAwait(false));

        // GetNext from the root until the subtree (or, in Default mode, the MIB) ends; each variable is
        // added to the list as it arrives, so a timeout keeps what came before it.
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            int count = 0;
            for (var next = table; ; count++)
            {
                var (status, index, vars) = Request(0xA1, version, endpoint, community, new List<Variable> { new Variable(next) }, timeout);
                if (status == 2 && version == VersionCode.V1) break; // noSuchName: fim da MIB em v1
                var v = Checked((status, index, vars))[0];
                if (v.Data.ToString() == "endOfMibView" || (mode == WalkMode.WithinSubtree && !v.Id.IsUnder(table))) break;
                list.Add(v);
                next = v.Id;
            }
            return count;
        }

        private static IList<Variable> Checked((int Status, int Index, List<Variable> Vars) r) =>
            r.Status == 0 ? r.Vars : throw new ErrorException($"Erro do agente SNMP: status {r.Status}, índice {r.Index}");

        private static (int, int, List<Variable>) Request(byte pdu, VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            using (var cts = new CancellationTokenSource(timeout))
            {
                // A reply that misses the timeout surfaces here as System.TimeoutException,
                // whereas the library throws its own
                // Lextm.SharpSnmpLib.Messaging.TimeoutException, so a catch written for one type
                // does not see the other.
                try { return RequestAsync(pdu, version, endpoint, community, variables, cts.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { throw new TimeoutException($"Tempo esgotado aguardando resposta SNMP de {endpoint}"); }
            }
        }

        private static async Task<(int, int, List<Variable>)> RequestAsync(byte pdu, VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, CancellationToken token)
        {
            int id = Interlocked.Increment(ref _requestId) & 0x7FFFFFFF;
            var varbinds = variables.Select(v => Ber.Seq(0x30, new[] { v.Id.ToBytes(), v.Data.ToBytes() }));
            var pduBytes = Ber.Seq(pdu, new[] { Ber.Int(id), Ber.Int(0), Ber.Int(0), Ber.Seq(0x30, varbinds) });
            var message = Ber.Seq(0x30, new[] { Ber.Int((int)version), community.ToBytes(), pduBytes });

            using (var udp = new UdpClient(endpoint.AddressFamily))
            using (token.Register(() => udp.Dispose())) // abandona o receive pendente ao cancelar
            {
                try
                {
                    await udp.SendAsync(message, message.Length, endpoint).ConfigureAwait(false);
                    while (true)
                    {
                        UdpReceiveResult r;
                        // Windows relata ICMP "port unreachable" como ConnectionReset; segue aguardando.
                        try { r = await udp.ReceiveAsync().ConfigureAwait(false); }
                        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset || e.SocketErrorCode == SocketError.ConnectionRefused) { continue; }
                        var response = Parse(r.Buffer, id);
                        if (response != null) return response.Value;
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
            }
        }

        // Response PDU with this request id, or null for any other datagram.
        private static (int, int, List<Variable>)? Parse(byte[] datagram, int id)
        {
            try
            {
                var message = Ber.Items(Ber.Items(datagram)[0].C);
                if (message[2].Tag != 0xA2) return null;
                var pdu = Ber.Items(message[2].C);
                if (Ber.ToInt(pdu[0].C) != id) return null;
                var vars = Ber.Items(pdu[3].C).Select(vb => Ber.Items(vb.C))
                    .Select(vb => new Variable(new ObjectIdentifier(vb[0].C), Ber.ToData(vb[1].Tag, vb[1].C))).ToList();
                return ((int)Ber.ToInt(pdu[1].C), (int)Ber.ToInt(pdu[2].C), vars);
            }
            catch (Exception) { return null; }
        }
    }
}
