// Stands in for the home router ASE asks to forward its UDP port (PortMapping.cs): on one loopback UDP
// port it speaks PCP (RFC 6887 MAP), NAT-PMP (RFC 6886; a PCP request gets NAT-PMP's "unsupported
// version", so the client falls back), or UPnP IGD (an SSDP answer, the device description and the
// WANIPConnection:1 SOAP actions AddPortMapping, GetSpecificPortMappingEntry and DeletePortMapping over
// HTTP on a port of its own), one of them per run. It keeps a table of the mappings with their
// lifetimes and prints each change; no packet is forwarded anywhere.
// `ase-stubs router pcp|pmp|upnp [port] [outside address]` (default 5351, 127.0.0.1); ASE reaches it
// through NetplayRouter = "127.0.0.1:port" (PCP, NAT-PMP and the SSDP search all go to that port).
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace ASE.Stubs;

public sealed class Router : IDisposable
{
    public enum Modes { Pcp, Pmp, Upnp }

    private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";

    /// <summary>One forwarded UDP port: external port to the client's internal port, until it expires
    /// (null = permanent); PCP's mappings carry the nonce that owns them.</summary>
    private sealed record Mapping(int External, IPAddress Client, int Internal, DateTime? Expires,
        byte[]? Nonce = null, string Description = "");

    private readonly Modes _mode;
    private readonly IPAddress _outside;
    private readonly UdpClient _udp;
    private readonly TcpListener? _http;
    private readonly CancellationTokenSource _stop = new();
    private readonly DateTime _epoch = DateTime.UtcNow;
    private readonly Dictionary<int, Mapping> _table = new();   // by external port

    /// <summary>The UDP port of PCP, NAT-PMP or SSDP.</summary>
    public int Port { get; }

    /// <summary>Starts a router on 127.0.0.1:<paramref name="port"/> (0 = any free port) whose outside
    /// address is <paramref name="outside"/> (127.0.0.1 when not given).</summary>
    public Router(Modes mode, int port = 0, IPAddress? outside = null)
    {
        _mode = mode;
        _outside = outside ?? IPAddress.Loopback;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        if (mode == Modes.Upnp)
        {
            _http = new TcpListener(IPAddress.Loopback, 0);
            _http.Start();
            _ = ServeHttp();
        }
        _ = ServeUdp();
    }

    public static async Task<int> Run(string[] args)
    {
        if (args.Length == 0 || !Enum.TryParse<Modes>(args[0], true, out var mode))
        {
            Console.Error.WriteLine("usage: ase-stubs router pcp|pmp|upnp [port] [outside address]");
            return 2;
        }
        using var router = new Router(mode, args.Length > 1 ? int.Parse(args[1]) : 5351,
            args.Length > 2 ? IPAddress.Parse(args[2]) : null);
        Console.WriteLine($"router: {mode} on 127.0.0.1:{router.Port} (UDP)"
            + (router._http is null ? "" : $", description and control on http://127.0.0.1:{router.HttpPort}/")
            + $"; outside address {router._outside}");
        await Stopping.Signal();
        return 0;
    }

    /// <summary>The external ports mapped now.</summary>
    public IReadOnlyList<int> Mapped()
    {
        lock (_table)
        {
            Expire();
            return _table.Keys.Order().ToList();
        }
    }

    private int HttpPort => ((IPEndPoint)_http!.LocalEndpoint).Port;

    // ------------------------------------------------------------------ the table

    /// <summary>Drops the mappings whose lifetime ran out. Under the table's lock.</summary>
    private void Expire()
    {
        foreach (var m in _table.Values.Where(m => m.Expires < DateTime.UtcNow).ToList())
            Remove(m, "expired");
    }

    private void Put(Mapping m)
    {
        var renewed = _table.ContainsKey(m.External);
        _table[m.External] = m;
        Console.WriteLine($"router: mapping {(renewed ? "renewed" : "added")}: UDP {_outside}:{m.External} -> {m.Client}:{m.Internal}, "
            + (m.Expires is null ? "permanent" : $"{(int)(m.Expires.Value - DateTime.UtcNow).TotalSeconds + 1} s"));
    }

    private void Remove(Mapping m, string why)
    {
        _table.Remove(m.External);
        Console.WriteLine($"router: mapping {why}: UDP {_outside}:{m.External} -> {m.Client}:{m.Internal}");
    }

    private Mapping? Find(IPAddress client, int internalPort) =>
        _table.Values.FirstOrDefault(m => m.Client.Equals(client) && m.Internal == internalPort);

    /// <summary>The suggested external port when it is free, else the next free one.</summary>
    private int FreePort(int suggested)
    {
        var port = suggested == 0 ? 1024 : suggested;
        while (_table.ContainsKey(port)) port = port == 65535 ? 1024 : port + 1;
        return port;
    }

    private static DateTime? Until(uint seconds) => DateTime.UtcNow.AddSeconds(seconds);

    // ------------------------------------------------------------------ PCP, NAT-PMP and SSDP

    private async Task ServeUdp()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var request = await _udp.ReceiveAsync(_stop.Token);
                byte[]? answer;
                lock (_table)
                {
                    Expire();
                    answer = _mode switch
                    {
                        Modes.Pcp => Pcp(request.Buffer, request.RemoteEndPoint.Address),
                        Modes.Pmp => Pmp(request.Buffer, request.RemoteEndPoint.Address),
                        _ => Ssdp(request.Buffer),
                    };
                }
                if (answer is not null) await _udp.SendAsync(answer, request.RemoteEndPoint, _stop.Token);
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { }   // an ICMP error for an earlier answer: go on
        }
    }

    private uint Epoch => (uint)(DateTime.UtcNow - _epoch).TotalSeconds;

    /// <summary>PCP MAP: a new mapping, its renewal, or with lifetime 0 its removal, all by the nonce that
    /// made it (another nonce for the same internal port is NOT_AUTHORIZED).</summary>
    private byte[]? Pcp(byte[] r, IPAddress client)
    {
        if (r.Length < 60 || r[0] != 2 || r[1] != 1) return null;   // PCP's MAP is all ASE asks
        var lifetime = U32(r, 4);
        var nonce = r[24..36];
        var existing = Find(client, U16(r, 40));
        byte result = 0;
        var external = 0;
        if (existing is not null && !existing.Nonce!.AsSpan().SequenceEqual(nonce))
            result = 2;   // NOT_AUTHORIZED: the port is another client's mapping
        else if (lifetime == 0)
        {
            if (existing is not null) Remove(existing, "removed");
        }
        else
        {
            external = existing?.External ?? FreePort(U16(r, 42));
            Put(new Mapping(external, client, U16(r, 40), Until(lifetime), nonce));
        }
        var answer = new byte[60];
        answer[0] = 2;
        answer[1] = 0x81;
        answer[3] = result;
        PutU32(answer, 4, result == 0 ? lifetime : 30);
        PutU32(answer, 8, Epoch);
        r.AsSpan(24, 18).CopyTo(answer.AsSpan(24));   // nonce, protocol, internal port
        PutU16(answer, 42, external);
        (result == 0 && lifetime != 0 ? _outside : IPAddress.Any).MapToIPv6().GetAddressBytes().CopyTo(answer, 44);
        return answer;
    }

    /// <summary>NAT-PMP: the outside address (opcode 0), a UDP mapping (opcode 1) or with lifetime 0 its
    /// removal; a PCP request is answered "unsupported version".</summary>
    private byte[]? Pmp(byte[] r, IPAddress client)
    {
        if (r.Length >= 2 && r[0] == 2)
        {
            var unsupported = new byte[8];
            unsupported[1] = 0x80;
            unsupported[3] = 1;
            PutU32(unsupported, 4, Epoch);
            return unsupported;
        }
        if (r.Length >= 2 && r[0] == 0 && r[1] == 0)
        {
            var address = new byte[12];
            address[1] = 0x80;
            PutU32(address, 4, Epoch);
            _outside.GetAddressBytes().CopyTo(address, 8);
            return address;
        }
        if (r.Length < 12 || r[0] != 0 || r[1] != 1) return null;
        var lifetime = U32(r, 8);
        var existing = Find(client, U16(r, 4));
        var external = 0;
        if (lifetime == 0)
        {
            if (existing is not null) Remove(existing, "removed");
        }
        else
        {
            external = existing?.External ?? FreePort(U16(r, 6));
            Put(new Mapping(external, client, U16(r, 4), Until(lifetime)));
        }
        var answer = new byte[16];
        answer[1] = 0x81;
        PutU32(answer, 4, Epoch);
        PutU16(answer, 8, U16(r, 4));
        PutU16(answer, 10, external);
        PutU32(answer, 12, lifetime);
        return answer;
    }

    /// <summary>An SSDP search for the gateway or its connection service: where the description is.</summary>
    private byte[]? Ssdp(byte[] r)
    {
        var lines = Encoding.ASCII.GetString(r).Split("\r\n");
        var st = lines.FirstOrDefault(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))?[3..].Trim();
        if (!lines[0].StartsWith("M-SEARCH ") || st is not ("urn:schemas-upnp-org:device:InternetGatewayDevice:1" or Service))
            return null;
        return Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nST: {st}\r\n"
            + $"USN: uuid:a5e0a5e0-0000-4000-8000-000000000001::{st}\r\nSERVER: Linux UPnP/1.1 ase-stubs/1\r\n"
            + $"LOCATION: http://127.0.0.1:{HttpPort}/rootDesc.xml\r\n\r\n");
    }

    // ------------------------------------------------------------------ UPnP description and control

    private async Task ServeHttp()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { _ = Answer(await _http!.AcceptTcpClientAsync(_stop.Token)); }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    /// <summary>One HTTP request on a connection, answered and the connection closed.</summary>
    private async Task Answer(TcpClient connection)
    {
        using var _ = connection;
        var stream = connection.GetStream();
        var data = new List<byte>();
        var buffer = new byte[4096];
        int headerEnd, length = 0;
        while (true)
        {
            var n = await stream.ReadAsync(buffer, _stop.Token);
            if (n == 0) return;
            data.AddRange(buffer.AsSpan(0, n));
            var text = Encoding.ASCII.GetString(data.ToArray());
            headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0) continue;
            var header = text[..headerEnd].Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
            length = header is null ? 0 : int.Parse(header[15..].Trim());
            if (data.Count >= headerEnd + 4 + length) break;
        }
        var request = Encoding.ASCII.GetString(data.ToArray(), 0, headerEnd).Split(' ');
        var body = Encoding.UTF8.GetString(data.ToArray(), headerEnd + 4, length);
        var (status, xml) = (request[0], request[1]) switch
        {
            ("GET", "/rootDesc.xml") => (200, Description),
            ("POST", "/ctl/IPConn") => Control(body),
            _ => (404, ""),
        };
        var bytes = Encoding.UTF8.GetBytes(xml);
        var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 404 ? "Not Found" : "Internal Server Error")}\r\n"
            + $"Content-Type: text/xml; charset=\"utf-8\"\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray(), _stop.Token);
    }

    private const string Description = """
        <?xml version="1.0"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0">
          <specVersion><major>1</major><minor>0</minor></specVersion>
          <device>
            <deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>
            <friendlyName>ase-stubs router</friendlyName>
            <deviceList><device>
              <deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>
              <deviceList><device>
                <deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>
                <serviceList><service>
                  <serviceType>urn:schemas-upnp-org:service:WANIPConnection:1</serviceType>
                  <serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
                  <controlURL>/ctl/IPConn</controlURL>
                  <eventSubURL>/evt/IPConn</eventSubURL>
                  <SCPDURL>/WANIPCn.xml</SCPDURL>
                </service></serviceList>
              </device></deviceList>
            </device></deviceList>
          </device>
        </root>
        """;

    /// <summary>A SOAP action on the connection service: its answer, or a UPnP error.</summary>
    private (int, string) Control(string body)
    {
        var action = XDocument.Parse(body).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        string Arg(string name) => action.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
        if (action.Name.NamespaceName != Service) return Fault(401, "Invalid Action");
        var external = int.TryParse(Arg("NewExternalPort"), out var p) ? p : 0;
        lock (_table)
        {
            Expire();
            _table.TryGetValue(external, out var existing);
            switch (action.Name.LocalName)
            {
                case "AddPortMapping":
                    var client = IPAddress.Parse(Arg("NewInternalClient"));
                    var internalPort = int.Parse(Arg("NewInternalPort"));
                    if (existing is not null && (!existing.Client.Equals(client) || existing.Internal != internalPort))
                        return Fault(718, "ConflictInMappingEntry");
                    var lease = uint.Parse(Arg("NewLeaseDuration"));
                    Put(new Mapping(external, client, internalPort, lease == 0 ? null : Until(lease),
                        Description: Arg("NewPortMappingDescription")));
                    return Reply("AddPortMapping", "");
                case "GetSpecificPortMappingEntry":
                    if (existing is null) return Fault(714, "NoSuchEntryInArray");
                    var left = existing.Expires is { } until ? (int)(until - DateTime.UtcNow).TotalSeconds : 0;
                    return Reply("GetSpecificPortMappingEntry", $"<NewInternalPort>{existing.Internal}</NewInternalPort>"
                        + $"<NewInternalClient>{existing.Client}</NewInternalClient><NewEnabled>1</NewEnabled>"
                        + $"<NewPortMappingDescription>{SecurityElement.Escape(existing.Description)}</NewPortMappingDescription>"
                        + $"<NewLeaseDuration>{left}</NewLeaseDuration>");
                case "DeletePortMapping":
                    if (existing is null) return Fault(714, "NoSuchEntryInArray");
                    Remove(existing, "removed");
                    return Reply("DeletePortMapping", "");
                default:
                    return Fault(401, "Invalid Action");
            }
        }
    }

    private const string Envelope = "<?xml version=\"1.0\"?>\r\n<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
        + "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{0}</s:Body></s:Envelope>\r\n";

    private static (int, string) Reply(string action, string values) =>
        (200, string.Format(Envelope, $"<u:{action}Response xmlns:u=\"{Service}\">{values}</u:{action}Response>"));

    private static (int, string) Fault(int code, string description) =>
        (500, string.Format(Envelope, "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>"
            + $"<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{code}</errorCode>"
            + $"<errorDescription>{description}</errorDescription></UPnPError></detail></s:Fault>"));

    private static int U16(byte[] b, int at) => (b[at] << 8) | b[at + 1];
    private static uint U32(byte[] b, int at) => ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];
    private static void PutU16(byte[] b, int at, int v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }
    private static void PutU32(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
        _http?.Stop();
    }
}
