using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace evvoVik.Connectivity;

/// <summary>
/// Announces this EvvoVik Server on the LAN via mDNS (multicast DNS, RFC 6762) so
/// waiters' tablets and other POS terminals on the same Wi-Fi can discover it without
/// any manual IP configuration. This writes the DNS wire format by hand: one PTR/SRV/TXT/A
/// announcement, repeated on a timer.
/// </summary>
public sealed class MdnsAdvertiser : IDisposable
{
    public static readonly MdnsAdvertiser Current = new();

    private const string Service = "_evvovik._tcp.local";
    private static readonly IPAddress MdnsAddress = IPAddress.Parse("224.0.0.251");
    private const int MdnsPort = 5353;

    private CancellationTokenSource? _cts;
    private UdpClient? _udp;

    public bool IsAdvertising { get; private set; }

    /// <summary>Starts announcing until <see cref="Stop"/> is called. The records stay valid for 120s and are re-sent every 12s.</summary>
    public void Start(int port, string serverId)
    {
        // Stopping first means a second Start replaces the socket and loop instead of adding
        // another.
        Stop();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            _udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress lets this socket share port 5353 with another mDNS responder on the
            // host.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));
            _udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
            IsAdvertising = true;
            _ = Task.Run(() => LoopAsync(port, serverId, ct), ct);
        }
        catch { IsAdvertising = false; }
    }

    public void Stop()
    {
        IsAdvertising = false;
        try { _cts?.Cancel(); } catch { }
        try { _udp?.Close(); } catch { }
        _udp = null;
        _cts?.Dispose(); _cts = null;
    }

    private async Task LoopAsync(int port, string serverId, CancellationToken ct)
    {
        // For example, server id abc gives bb-abc. Cut to 32 characters, well inside the 63-byte
        // DNS label limit.
        var instance = "bb-" + (string.IsNullOrWhiteSpace(serverId) ? Environment.MachineName : serverId);
        if (instance.Length > 32) instance = instance[..32];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Rebuilt each round, so changed LAN addresses show in the next announcement.
                var packet = BuildPacket(instance, port, serverId);
                if (_udp is not null) await _udp.SendAsync(packet.AsMemory(), new IPEndPoint(MdnsAddress, MdnsPort), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch { }
            try { await Task.Delay(TimeSpan.FromSeconds(12), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Build a response packet advertising instance PTR → SRV/A hostname/TXT.</summary>
    private static byte[] BuildPacket(string instance, int port, string serverId)
    {
        // Only letters, digits and hyphens are kept; if nothing is left, the name is evvovik.
        var host = Sanitize(Environment.MachineName) + ".local";
        var full = instance + "._evvovik._tcp.local";
        var addrs = LanAddresses();

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);

        // DNS is big-endian while BinaryWriter writes little-endian, hence byte by byte.
        void U16(ushort v) { w.Write((byte)(v >> 8)); w.Write((byte)v); }
        void U32(uint v) { w.Write((byte)(v >> 24)); w.Write((byte)(v >> 16)); w.Write((byte)(v >> 8)); w.Write((byte)v); }

        w.Write(new byte[2]); // transaction id 0 (mDNS rule)
        U16(0x8400);          // flags: authoritative response
        // The answer count must match the records written: PTR, SRV, TXT and one A per address.
        U16(0); U16((ushort)(3 + addrs.Count)); U16(0); U16(0); // QD(0), AN(3 + A records), NS(0), AR(0)

        // Names go out in full as length-prefixed labels, with no compression. For example,
        // "_tcp.local" becomes 4 "_tcp" 5 "local" 0.
        void WriteName(string name)
        {
            foreach (var part in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var bytes = Encoding.UTF8.GetBytes(part);
                ms.WriteByte((byte)bytes.Length);
                ms.Write(bytes);
            }
            ms.WriteByte(0);
        }
        // Same encoding, but returned as bytes so its length can be written before the data.
        byte[] NameBytes(string name)
        {
            using var tmp = new MemoryStream();
            foreach (var part in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var bytes = Encoding.UTF8.GetBytes(part);
                tmp.WriteByte((byte)bytes.Length);
                tmp.Write(bytes);
            }
            tmp.WriteByte(0);
            return tmp.ToArray();
        }
        byte[] TxtBytes(Dictionary<string, string> pairs)
        {
            using var tmp = new MemoryStream();
            foreach (var (k, v) in pairs)
            {
                var bytes = Encoding.UTF8.GetBytes(k + "=" + v);
                // A TXT entry has a one-byte length, so longer pairs are dropped.
                if (bytes.Length > 255) continue;
                tmp.WriteByte((byte)bytes.Length);
                tmp.Write(bytes);
            }
            return tmp.ToArray();
        }

        // PTR: service → instance
        WriteName(Service); U16(12); U16(1); U32(120);
        var ptrRdata = NameBytes(full);
        U16((ushort)ptrRdata.Length); w.Write(ptrRdata);

        // SRV: instance → hostname/port
        WriteName(full); U16(33); U16(0x8001); U32(120);
        var hostBytes = NameBytes(host);
        // Priority, weight and port take 6 bytes, followed by the target name.
        U16((ushort)(6 + hostBytes.Length)); U16(0); U16(0); U16((ushort)port);
        w.Write(hostBytes);

        // TXT: hints clients can show (server uuid, protocol version)
        WriteName(full); U16(16); U16(0x8001); U32(120);
        var txt = TxtBytes(new() { ["server_id"] = serverId, ["protocol_version"] = "1", ["hostname"] = Environment.MachineName });
        U16((ushort)txt.Length); w.Write(txt);

        // A: hostname → IPv4 (one record per LAN address)
        foreach (var ip in addrs)
        {
            WriteName(host); U16(1); U16(0x8001); U32(120);
            // An IPv4 address is 4 bytes.
            U16(4); w.Write(ip.GetAddressBytes());
        }
        return ms.ToArray();
    }

    /// <summary>IPv4 addresses on operational non-loopback interfaces — the ones a tablet on the LAN can reach.</summary>
    public static List<IPAddress> LanAddresses()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                        list.Add(ua.Address);
            }
        }
        catch { }
        return list;
    }

    /// <summary>URL for customer-facing LAN instructions: the first LAN IPv4 address, falling back to loopback.</summary>
    public static string PrimaryLanUrl(int port)
    {
        // "First" follows the order in which interfaces are enumerated.
        var addr = LanAddresses().FirstOrDefault()?.ToString() ?? "127.0.0.1";
        return $"http://{addr}:{port}";
    }

    private static string Sanitize(string name)
    {
        var safe = new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "evvovik" : safe;
    }

    public void Dispose() => Stop();
}
