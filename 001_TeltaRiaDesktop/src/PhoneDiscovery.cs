using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace TeltaRia.Desktop;

/// <summary>
/// Finds phones advertising the _teltaria._tcp service via mDNS PTR queries on every local private
/// IPv4 adapter, then verifies each candidate with a GET /health probe.
///
/// Socket strategy: one socket per local adapter, bound to that adapter, sends its own PTR query and
/// listens for the replies; an additional socket bound to the mDNS port joins the multicast group on
/// every adapter. Queries are repeated after delays of 0, 700 and 800 ms so a slow reply is not missed.
/// </summary>
internal static class PhoneDiscovery
{
    internal const string ServiceName = "_teltaria._tcp.local";
    private const int DefaultPort = 4747;
    internal const int MaxCandidates = 16;
    // Upper bound for the /health response body.
    private const int MaxHealthBytes = 4096;
    private const int MdnsPort = 5353;
    private static readonly IPAddress MulticastGroup = IPAddress.Parse("224.0.0.251");

    /// <summary>
    /// True for RFC1918 private ranges only (10/8, 172.16/12, 192.168/16) - never loopback, link-local
    /// (169.254/16) or public addresses.
    /// </summary>
    private static bool IsLocalAddress(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        var bytes = address.GetAddressBytes();
        // 172.16 to 172.31 is the /12 block; bytes[1] covers its 16 values.
        return bytes[0] == 10
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            || (bytes[0] == 192 && bytes[1] == 168);
    }

    private static IEnumerable<IPAddress> LocalAddresses()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && nic.SupportsMulticast)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .Where(IsLocalAddress)
            .Distinct();

    public static async Task<IReadOnlyList<DiscoveredPhone>> FindAsync(
        TimeSpan timeout, CancellationToken cancellation, HttpMessageHandler? handler = null)
    {
        // One linked source bounds the whole listen phase; the caller's own token is checked
        // separately afterwards so a plain timeout is not treated as cancellation.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        var candidates = new Dictionary<(string Address, string Name), DiscoveredPhone>();

        var addresses = LocalAddresses().ToArray();
        // This sequence is lazy; the listener tasks start when WhenAll enumerates it.
        var legacyProbes = addresses.Select(address => ListenLegacyAsync(address, candidates, deadline.Token));
        // Per-adapter sockets send their own query and listen; the multicast listener joins the group on
        // every adapter.
        await Task.WhenAll(legacyProbes.Append(ListenMulticastAsync(addresses, candidates, deadline.Token))).ConfigureAwait(false);
        // Reaching the timeout is the normal end of listening; only caller cancellation throws
        // here.
        cancellation.ThrowIfCancellationRequested();

        DiscoveredPhone[] ordered;
        // Listener tasks have finished, but the table is still read under the same lock that
        // Collect uses.
        lock (candidates)
        {
            ordered = candidates.Values.Take(MaxCandidates).ToArray();
        }
        using var http = new HttpClient(handler ?? new HttpClientHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            // Response headers are limited to 8 KiB.
            MaxResponseHeadersLength = 8
        }, handler == null)
        { Timeout = TimeSpan.FromSeconds(2) };
        // Verification uses the caller's token, not the listen deadline, which has already expired
        // by now.
        var verified = await Task.WhenAll(ordered.Select(phone => VerifyAsync(http, phone, cancellation))).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        return verified.Where(phone => phone.HasValue).Select(phone => phone!.Value)
            .DistinctBy(phone => (phone.Address, phone.Port))
            .OrderBy(phone => phone.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Collect TeltaRia PTR+SRV records from a received mDNS packet into the caller's
    /// candidate table. An already-seen (address, instance) key is always refreshed;
    /// the MaxCandidates bound applies to new keys only.
    /// </summary>
    internal static void Collect(
        ReadOnlySpan<byte> packet, IPAddress sender,
        IDictionary<(string Address, string Name), DiscoveredPhone> found)
    {
        if (!IsLocalAddress(sender))
        {
            return; // only private IPv4 senders are accepted
        }
        IReadOnlyList<MdnsRecord> records = MdnsMessage.ParseRecords(packet);
        const string suffix = "._teltaria._tcp.local";
        foreach (var pointer in records.Where(record =>
                     record.Type == 12 // PTR
                     && record.Name.Equals(ServiceName, StringComparison.OrdinalIgnoreCase)
                     && record.Target != null && record.Target.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
        {
            var instance = pointer.Target!;
            var port = records.FirstOrDefault(record =>
                record.Type == 33 // SRV
                && record.Name.Equals(instance, StringComparison.OrdinalIgnoreCase)).Port;
            // Strips the service suffix; for "Kitchen._teltaria._tcp.local" the name becomes
            // "Kitchen". An instance equal to the bare suffix leaves an empty name and is skipped
            // below.
            var name = instance[..^suffix.Length];
            if (name.Length == 0
                || name.Any(char.IsControl))
            {
                continue; // invalid instance name
            }
            var candidateKey = (sender.ToString(), instance);
            lock (found)
            {
                // The bound is checked and the entry written under the same lock, because several
                // listener tasks share this table.
                if (found.Count >= MaxCandidates && !found.ContainsKey(candidateKey))
                {
                    // Existing keys are still overwritten, so a later reply can update the port of
                    // a phone already seen.
                    continue; // table full of other keys; refresh still allowed for member keys
                }
                found[candidateKey] = new DiscoveredPhone(name, sender.ToString(),
                    port <= 0 ? DefaultPort : port, null);
            }
        }
    }

    internal static async Task<bool> IsTeltaRiaAsync(
        HttpClient http, DiscoveredPhone phone, CancellationToken cancellation)
        => (await VerifyAsync(http, phone, cancellation).ConfigureAwait(false)).HasValue;

    /// <summary>
    /// Verify one candidate via the GET /health probe. Returns the candidate with its deviceId (or null
    /// deviceId) when the body is a JSON object whose "service" is "teltaria", otherwise null. A response whose
    /// Content-Length or body exceeds 4096 bytes is refused. Transport failures are rethrown only when
    /// requested.
    /// </summary>
    internal static async Task<DiscoveredPhone?> VerifyAsync(
        HttpClient http, DiscoveredPhone phone, CancellationToken cancellation,
        bool throwOnTransportFailure = false)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // This two-second limit is linked to the caller's token, so whichever ends first cancels
        // the probe.
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            using var response = await http.GetAsync(
                $"http://{phone.Address}:{phone.Port}/health",
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token).ConfigureAwait(false);
            // A missing Content-Length passes this check; the read loop below then enforces the
            // same limit.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > MaxHealthBytes)
            {
                return null;
            }

            using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            // One byte more than the limit is read, so a body of exactly 4096 bytes is accepted
            // while 4097 or more is detected and refused.
            var buffer = new byte[MaxHealthBytes + 1];
            var length = 0;
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), deadline.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                length += read;
            }
            if (length > MaxHealthBytes)
            {
                return null;
            }

            using var document = JsonDocument.Parse(buffer.AsMemory(0, length));
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("service", out var element) || element.ValueKind != JsonValueKind.String || element.GetString() != "teltaria")
            {
                return null;
            }
            string? deviceId = null;
            if (document.RootElement.TryGetProperty("deviceId", out element)
                && element.ValueKind == JsonValueKind.String && Guid.TryParse(element.GetString(), out var parsed))
            {
                // The id is normalised to the hyphenated lowercase "D" form; a non-GUID string
                // leaves it null without rejecting the phone.
                deviceId = parsed.ToString("D");
            }

            return phone with { DeviceId = deviceId };
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or JsonException)
        {
            // A JSON parse failure is never rethrown; it always yields null, even when transport
            // failures are requested.
            if (throwOnTransportFailure && ex is HttpRequestException or OperationCanceledException or IOException)
            {
                throw;
            }
            return null;
        }
    }

    /// <summary>
    /// One IPv4 UdpClient bound to the mDNS port (address reuse allowed) and joined to the
    /// multicast group on every given adapter. Throws if no adapter could join; a construction
    /// failure disposes the partial socket and rethrows.
    /// </summary>
    internal static UdpClient OpenMulticastListener(IReadOnlyList<IPAddress> addresses, int port = MdnsPort)
    {
        var socket = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            socket.ExclusiveAddressUse = false; // allow other listeners on the mDNS port
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            var joined = 0;
            foreach (var address in addresses)
            {
                try
                {
                    socket.JoinMulticastGroup(MulticastGroup, address);
                    joined++;
                }
                catch (SocketException)
                {
                    // This adapter cannot join; the remaining adapters still serve.
                }
            }
            // Zero joins would leave a bound socket that never receives group traffic, so it is
            // reported as unreachable instead.
            if (joined == 0)
            {
                throw new SocketException((int)SocketError.NetworkUnreachable);
            }
            socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static async Task ListenMulticastAsync(
        IPAddress[] addresses, Dictionary<(string Address, string Name), DiscoveredPhone> found, CancellationToken token)
    {
        // With no private adapter there is nothing to join, and opening would throw on zero joins.
        if (addresses.Length == 0)
        {
            return;
        }
        try
        {
            using var socket = OpenMulticastListener(addresses);
            await QueryAndCollectAsync(socket, addresses, found, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SocketException)
        {
            // Some adapters cannot join multicast groups; the remaining probes keep discovery alive.
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static async Task ListenLegacyAsync(
        IPAddress local, Dictionary<(string Address, string Name), DiscoveredPhone> found, CancellationToken token)
    {
        try
        {
            // Port 0 lets the system pick a free port, so this socket does not compete for 5353.
            using var socket = new UdpClient(new IPEndPoint(local, 0));
            // The socket is bound to the adapter's own address; replies arrive as unicast to it.
            socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            // This socket only sends on its own adapter.
            await QueryAndCollectAsync(socket, new[] { local }, found, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SocketException)
        {
            // Invalid interfaces or firewall cases should not destroy already-discovered candidates.
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static async Task QueryAndCollectAsync(
        UdpClient socket, IReadOnlyList<IPAddress> addresses,
        Dictionary<(string Address, string Name), DiscoveredPhone> found, CancellationToken token)
    {
        // Queries are sent from the same socket that receives the replies.
        var sender = SendProbesAsync(socket, addresses, token);
        try
        {
            // Ends on the deadline; ReceiveAsync then throws OperationCanceledException, which the
            // callers swallow.
            while (!token.IsCancellationRequested)
            {
                var packet = await socket.ReceiveAsync(token).ConfigureAwait(false);
                // Only packets from source port 5353 are parsed; anything else arriving on the
                // socket is dropped without being read.
                if (packet.RemoteEndPoint.Port == MdnsPort)
                {
                    Collect(packet.Buffer, packet.RemoteEndPoint.Address, found);
                }
            }
        }
        finally
        {
            // Awaiting the sender in finally keeps the socket from being disposed by the caller
            // while a send may still be running; the sender absorbs cancellation and disposal
            // itself, so this await does not throw those.
            await sender.ConfigureAwait(false);
        }
    }

    // Sends the PTR query on every adapter after each delay gate; the first gate is zero so the first
    // query leaves immediately. A failing adapter does not stop the others.
    private static async Task SendProbesAsync(
        UdpClient socket, IReadOnlyList<IPAddress> addresses, CancellationToken token)
    {
        var query = MdnsMessage.BuildPtrQuery(ServiceName);
        var endpoint = new IPEndPoint(MulticastGroup, MdnsPort);
        try
        {
            // The delays run one after another, so the three rounds leave at about 0, 700 and 1500
            // ms after start, not at 0, 700 and 800.
            foreach (var delay in new[] { 0, 700, 800 })
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
                foreach (var address in addresses)
                {
                    try
                    {
                        // The outgoing interface is switched before each send, so one socket can
                        // carry the query out of every adapter in turn.
                        socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                        await socket.SendAsync(query, endpoint, token).ConfigureAwait(false);
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
