/*
 * Checks that PhoneDiscovery.Collect turns an mDNS response, built here byte by byte, into a
 * DiscoveredPhone keyed by address and name. It also checks that queries, goodbyes, other
 * services, non-private senders and a self-referencing name pointer all leave the dictionary
 * empty.
 */
using System.Net;
using System.Text;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class PhoneDiscoveryTests
{
    [Fact]
    public void AnswerBecomesAPhoneWithItsPort()
    {
        var found = new Dictionary<(string Address, string Name), DiscoveredPhone>();
        PhoneDiscovery.Collect(Answer(), IPAddress.Parse("192.168.7.2"), found);
        // The name is the instance's first label, the address comes from the sender, and the port
        // comes from the SRV record.
        Assert.Equal(new DiscoveredPhone("Kitchen", "192.168.7.2", 5000), Assert.Single(found.Values));
    }

    [Theory]
    [InlineData(0x00, 120u, "Kitchen._teltaria._tcp.local", "192.168.7.2", false)] // a query, not a response
    [InlineData(0x84, 0u, "Kitchen._teltaria._tcp.local", "192.168.7.2", false)] // a goodbye
    [InlineData(0x84, 120u, "Kitchen._other._tcp.local", "192.168.7.2", false)] // another service's instance
    [InlineData(0x84, 120u, "Kitchen._teltaria._tcp.local", "127.0.0.1", false)] // not a private sender
    [InlineData(0x84, 120u, "Kitchen._teltaria._tcp.local", "192.168.7.2", true)] // a name pointer loop
    public void MalformedOrForeignAnswerIsRefused(int flags, uint ttl, string instance, string sender, bool loop)
    {
        var found = new Dictionary<(string Address, string Name), DiscoveredPhone>();
        PhoneDiscovery.Collect(Answer((byte)flags, ttl, instance, loop), IPAddress.Parse(sender), found);
        Assert.Empty(found);
    }

    // A PTR answer for the service and the instance's SRV record carrying port 5000.
    private static byte[] Answer(byte flags = 0x84, uint ttl = 120, string instance = "Kitchen._teltaria._tcp.local", bool loop = false)
    {
        // DNS header: a zero ID, the flags byte followed by a zero low byte, no questions, two
        // answers, and no authority or additional records.
        var packet = new List<byte> { 0, 0, flags, 0, 0, 0, 0, 2, 0, 0, 0, 0 };
        var ptr = Name(instance);
        // With loop set, the PTR owner name is a compression pointer to offset 12. That is where
        // this very name starts, so following the pointer never ends.
        Record(loop ? [0xc0, 12] : Name(PhoneDiscovery.ServiceName), MdnsMessage.TypePtr, ptr);
        Record(ptr, MdnsMessage.TypeSrv, [0, 0, 0, 0, 5000 >> 8, 5000 & 0xff, .. Name("phone.local")]);
        return [.. packet];

        void Record(byte[] name, ushort type, byte[] data)
        {
            // Type and RDATA length are each written as a zero followed by one low byte, which
            // holds only for values under 256. The bytes 0x80 then 1 are class IN with the mDNS
            // cache-flush bit, followed by the TTL in big-endian order.
            packet.AddRange([.. name, 0, (byte)type, 0x80, 1, (byte)(ttl >> 24), (byte)(ttl >> 16), (byte)(ttl >> 8), (byte)ttl, 0, (byte)data.Length, .. data]);
        }
    }

    private static byte[] Name(string name) =>
        [.. name.Split('.').SelectMany(label => new[] { (byte)label.Length }.Concat(Encoding.UTF8.GetBytes(label))), 0];
}
