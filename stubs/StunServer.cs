// Stands in for the public STUN servers ASE asks for its public address (stun.cloudflare.com,
// stun.l.google.com): a binding server (RFC 5389) on a loopback UDP port that answers every binding
// request with the address and port the request came from, as MAPPED-ADDRESS and XOR-MAPPED-ADDRESS.
// `ase-stubs stun [port]` (default 3478); ASE reaches it through NetplayStunServers = "127.0.0.1:port".
using System.Net;
using System.Net.Sockets;

namespace ASE.Stubs;

public sealed class StunServer : IDisposable
{
    private static readonly byte[] Cookie = [0x21, 0x12, 0xA4, 0x42];
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>The UDP port it answers on.</summary>
    public int Port { get; }

    /// <summary>Starts answering on 127.0.0.1:<paramref name="port"/> (0 = any free port).</summary>
    public StunServer(int port = 0)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _ = Serve();
    }

    public static async Task<int> Run(string[] args)
    {
        using var server = new StunServer(args.Length > 0 ? int.Parse(args[0]) : 3478);
        Console.WriteLine($"stun: answering binding requests on 127.0.0.1:{server.Port} (UDP)");
        await Stopping.Signal();
        return 0;
    }

    private async Task Serve()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var request = await _udp.ReceiveAsync(_stop.Token);
                if (Answer(request.Buffer, request.RemoteEndPoint) is not { } answer) continue;
                Console.WriteLine($"stun: {request.RemoteEndPoint} asked; told it its address {request.RemoteEndPoint}");
                await _udp.SendAsync(answer, request.RemoteEndPoint, _stop.Token);
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { }   // an ICMP error for an earlier answer: go on
        }
    }

    /// <summary>The binding success response to a binding request (null for anything else): MAPPED-ADDRESS,
    /// then XOR-MAPPED-ADDRESS, both naming <paramref name="from"/>.</summary>
    private static byte[]? Answer(byte[] request, IPEndPoint from)
    {
        if (request.Length < 20 || request[0] != 0x00 || request[1] != 0x01 || !request.AsSpan(4, 4).SequenceEqual(Cookie))
            return null;
        var address = from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address;
        var raw = address.GetAddressBytes();
        var attribute = 4 + 4 + raw.Length;   // type, length, then reserved, family, port, address
        var answer = new byte[20 + 2 * attribute];
        answer[0] = 0x01;   // binding success response 0x0101
        answer[1] = 0x01;
        answer[3] = (byte)(2 * attribute);
        request.AsSpan(4, 16).CopyTo(answer.AsSpan(4));   // cookie and transaction id
        for (var (at, xor) = (20, false); at < answer.Length; at += attribute, xor = true)
        {
            answer[at + 1] = xor ? (byte)0x20 : (byte)0x01;
            answer[at + 3] = (byte)(attribute - 4);
            answer[at + 5] = raw.Length == 4 ? (byte)1 : (byte)2;
            var port = xor ? from.Port ^ 0x2112 : from.Port;
            answer[at + 6] = (byte)(port >> 8);
            answer[at + 7] = (byte)port;
            for (var i = 0; i < raw.Length; i++)
                answer[at + 8 + i] = xor ? (byte)(raw[i] ^ answer[4 + i]) : raw[i];   // XOR with cookie and id
        }
        return answer;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
