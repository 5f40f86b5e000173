/*
 * Builds an mDNS PTR query for a service name and turns response packets into PTR and SRV records.
 * BuildPtrQuery writes a fixed twelve-byte header, the name as length-prefixed labels, then the
 * PTR type and class IN. ParseRecords checks the header, skips the questions, then reads answer,
 * authority and additional records as one run, keeping only class-IN PTR and SRV records with a
 * nonzero TTL; ReadName decodes names and follows compression pointers. Index, argument and format
 * errors stop the parse and return the records collected so far.
 */
using System.Text;

namespace TeltaRia.Desktop;

/// <summary>A DNS record relevant to resolving a TeltaRia service instance.</summary>
internal readonly record struct MdnsRecord(
    string Name,
    ushort Type,
    string Target,
    ushort Port);

/// <summary>Builds and parses the small mDNS subset TeltaRia discovery needs.</summary>
internal static class MdnsMessage
{
    internal const ushort TypePtr = 12;
    internal const ushort TypeSrv = 33;
    private const int MaxLabelLength = 63;
    private const int MaxRecords = 256;
    private const int MaxPointerJumps = 16;
    private const int MaxNameBytes = 255;

    internal static byte[] BuildPtrQuery(string serviceName)
    {
        var query = new List<byte>(64);
        query.AddRange(new byte[]
        {
            0, 0, // ID is zero for mDNS.
            0, 0, // Standard query, no recursion.
            0, 1, // One question.
            0, 0, 0, 0, 0, 0, // Empty answer/authority/additional sections.
        });
        // Empty labels from leading, trailing or doubled dots are dropped, so "a..bc." encodes as
        // 1, 'a', 2, 'b', 'c' and then the closing zero.
        foreach (var label in serviceName.Split(
                     '.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            // Length is counted in UTF-8 bytes because the prefix byte holds a byte count; an
            // empty label or one over 63 bytes throws.
            if (bytes.Length is > MaxLabelLength or 0)
            {
                throw new ArgumentException("Invalid DNS label.", nameof(serviceName));
            }
            query.Add((byte)bytes.Length);
            query.AddRange(bytes);
        }

        query.Add(0);
        query.AddRange(new byte[] { 0, (byte)TypePtr, 0, 1 });
        return query.ToArray();
    }

    internal static IReadOnlyList<MdnsRecord> ParseRecords(
        ReadOnlySpan<byte> packet)
    {
        var records = new List<MdnsRecord>();
        // The span is copied because ReadName and ReadUInt16 take byte arrays; reads past the end
        // raise IndexOutOfRangeException, which is caught below.
        var data = packet.ToArray();
        try
        {
            // Only responses pass: byte 2 must have the QR bit set and opcode zero, and byte 3
            // must have response code zero.
            if (data.Length < 12
                || (data[2] & 0b11111_000) != 0b10000_000
                || (data[3] & 0b0000_1111) != 0) return records;
            var questions = ReadUInt16(data, 4);
            var recordCount = ReadUInt16(data, 6) + ReadUInt16(data, 8) + ReadUInt16(data, 10);
            var offset = 12;
            // A question count above 256 returns an empty list.
            if (questions > MaxRecords) return records;
            for (var index = 0; index < questions; index++)
            {
                ReadName(data, ref offset);
                offset += 4;
            }

            for (var index = 0; index < Math.Min(recordCount, MaxRecords); index++)
            {
                var name = ReadName(data, ref offset);
                var type = ReadUInt16(data, offset);
                // The top class bit is the mDNS cache-flush flag, masked so class IN matches
                // either way.
                var classValue = ReadUInt16(data, offset + 2) & 0x7fff;
                // True when the four-byte TTL after the class is nonzero, so records with TTL zero
                // are not kept.
                var recordClass = ReadUInt16(data, offset + 4) != 0
                    || ReadUInt16(data, offset + 6) != 0;
                var dataLength = ReadUInt16(data, offset + 8);
                var recordData = offset + 10;
                // Data running past the packet end stops parsing; earlier records are still
                // returned.
                if (recordData + dataLength > data.Length) break;

                if (classValue == 1 && recordClass && type == TypePtr)
                {
                    var target = recordData;
                    var instance = ReadName(data, ref target);
                    if (target <= recordData + dataLength)
                    {
                        records.Add(new MdnsRecord(name, type, instance, 0));
                    }
                }
                else if (classValue == 1 && recordClass
                    && type == TypeSrv && dataLength >= 7)
                {
                    var target = recordData + 6;
                    var host = ReadName(data, ref target);
                    if (target <= recordData + dataLength)
                    {
                        records.Add(new MdnsRecord(
                            name,
                            type,
                            host,
                            ReadUInt16(data, recordData + 4)));
                    }
                }

                // The next record always starts after the declared data length, whatever was
                // parsed from it.
                offset = recordData + dataLength;
            }
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException
            or ArgumentException or FormatException)
        {
        }

        return records;
    }

    private static ushort ReadUInt16(byte[] data, int offset)
    {
        return (ushort)((data[offset] << 8) | data[offset + 1]);
    }

    private static string ReadName(byte[] data, ref int offset)
    {
        var labels = new List<string>();
        var cursor = offset;
        var nextOffset = -1;
        var jumps = 0;
        // Starts at one so the closing zero byte counts toward the 255-byte limit.
        var totalNameBytes = 1;
        while (true)
        {
            var length = data[cursor];
            if (length == 0)
            {
                cursor++;
                break;
            }

            if ((length & 0b1100_0000) == 0b1100_0000)
            {
                // More than sixteen jumps is treated as a pointer loop.
                if (++jumps > MaxPointerJumps)
                {
                    throw new FormatException("DNS name pointer loop.");
                }

                // Only the first pointer sets where the caller resumes, two bytes past it.
                // Example: a name at offset 18 holding label "a" then a pointer at 20 leaves
                // offset at 22.
                if (nextOffset < 0) nextOffset = cursor + 2;
                cursor = ((length & 0b0011_1111) << 8) | data[cursor + 1];
                continue;
            }

            // Lengths 64 to 191 carry reserved prefix bits and are rejected.
            if (length > MaxLabelLength) throw new FormatException("Invalid DNS label.");
            totalNameBytes += length + 1;
            if (totalNameBytes > MaxNameBytes)
            {
                throw new FormatException("DNS name is too long.");
            }
            labels.Add(Encoding.UTF8.GetString(data, cursor + 1, length));
            cursor += 1 + length;
        }

        offset = nextOffset >= 0 ? nextOffset : cursor;
        return string.Join('.', labels);
    }
}
