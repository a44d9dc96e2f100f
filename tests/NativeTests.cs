/*
 * Exercises the native EtpUtils and PcapUtils wrappers: the token encryption round trip, the
 * redirect pcap dump writer, and switching capture on and off with its log. The class is in the
 * "native state" collection, so xUnit runs it one at a time with the other tests that touch that
 * process-wide native state. The dump test parses the written file by hand. It reads a 24-byte
 * global header, then repeats a 16-byte record header followed by the packet bytes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using EtpUtils;
using PcapUtils;
using Xunit;

namespace Titanium.Tests;

[Collection("native state")]
public class NativeTests
{
    [Fact]
    public void Token_wrapper_encrypts_reversibly_once_initialised()
    {
        Assert.True(EtpUtilsWrapper.Init());
        string encrypted = EtpUtilsWrapper.EncryptTokenWrapper("secret-token");
        Assert.NotEqual("secret-token", encrypted);
        Assert.Equal("secret-token", EtpUtilsWrapper.DecryptTokenWrapper(encrypted));
    }

    [Fact]
    public void Redirect_dump_writes_a_readable_pcap_file()
    {
        string path = Path.GetTempFileName();
        IntPtr dump = PcapDump.pcapRedirectDumpCreate(path);
        Assert.NotEqual(IntPtr.Zero, dump);
        // Each accepted call writes two packets, the original flow and its redirected one, so the
        // two good calls give four records. An unparsable address or a family other than IPv4 or
        // IPv6 returns false and adds no record.
        Assert.True(PcapDump.pcapRedirectDumpByStr(dump, AddressFamily.InterNetwork, 6, "192.0.2.1", 50000, "198.51.100.7", 443, "127.0.0.1", 50001, "127.0.0.1", 8080));
        Assert.True(PcapDump.pcapRedirectDumpByStr(dump, AddressFamily.InterNetworkV6, 17, "2001:db8::1", 5353, "2001:db8::2", 53, "::1", 5354, "::1", 5300));
        Assert.False(PcapDump.pcapRedirectDumpByStr(dump, AddressFamily.InterNetwork, 6, "not-an-ip", 1, "192.0.2.1", 2, "127.0.0.1", 3, "127.0.0.1", 4));
        Assert.False(PcapDump.pcapRedirectDumpByStr(dump, AddressFamily.AppleTalk, 6, "192.0.2.1", 1, "192.0.2.1", 2, "127.0.0.1", 3, "127.0.0.1", 4));
        PcapDump.pcapRedirectDumpFree(dump);

        byte[] file = File.ReadAllBytes(path);
        File.Delete(path);
        // 0xa1b2c3d4 is the classic pcap magic, read here in host byte order; link type 101 at
        // offset 20 means packets start at the IP header.
        Assert.Equal(0xa1b2c3d4u, BitConverter.ToUInt32(file, 0));
        Assert.Equal(101u, BitConverter.ToUInt32(file, 20)); // raw IP
        var records = new List<byte[]>();
        for (int at = 24; at < file.Length;)
        {
            // Each record header holds a timestamp, then captured and original lengths at offsets
            // 8 and 12, which must agree.
            int length = (int)BitConverter.ToUInt32(file, at + 8);
            Assert.Equal(length, (int)BitConverter.ToUInt32(file, at + 12));
            records.Add(file[(at + 16)..(at + 16 + length)]);
            at += 16 + length;
        }

        // Packets are bare headers without payload: a 20-byte IPv4 header plus a 20-byte TCP
        // header gives 40, and a 40-byte IPv6 header plus an 8-byte UDP header gives 48.
        Assert.Equal(new[] { 40, 40, 48, 48 }, records.Select(r => r.Length));
        Assert.Equal(0x45, records[0][0]);
        Assert.Equal(6, records[0][9]);
        Assert.Equal(IPAddress.Parse("192.0.2.1"), new IPAddress(records[0][12..16]));
        Assert.Equal(IPAddress.Parse("198.51.100.7"), new IPAddress(records[0][16..20]));
        // Ports follow the IP header in network byte order: source at 20 and destination at 22 for
        // IPv4, at 40 and 42 for IPv6.
        Assert.Equal(50000, BinaryPrimitives.ReadUInt16BigEndian(records[0].AsSpan(20)));
        Assert.Equal(8080, BinaryPrimitives.ReadUInt16BigEndian(records[1].AsSpan(22)));
        Assert.Equal(0x60, records[2][0]);
        Assert.Equal(17, records[2][6]);
        Assert.Equal(IPAddress.Parse("2001:db8::2"), new IPAddress(records[2][24..40]));
        Assert.Equal(53, BinaryPrimitives.ReadUInt16BigEndian(records[2].AsSpan(42)));
        Assert.Equal(IPAddress.IPv6Loopback, new IPAddress(records[3][8..24]));
        Assert.Equal(5354, BinaryPrimitives.ReadUInt16BigEndian(records[3].AsSpan(40)));
    }

    [Fact]
    public void Capture_is_enabled_between_init_and_free_and_logged()
    {
        string log = Path.GetTempFileName();
        PcapDump.pcapUtilsInitLog(log, 4096, 1);
        Assert.True(PcapDump.pcapUtilsInit());
        Assert.True(PcapDump.isCaptureEnabled());
        PcapDump.pcapUtilsFree();
        Assert.False(PcapDump.isCaptureEnabled());
        // The log must hold exactly these two lines, written by init and free in that order.
        Assert.Equal(new[] { "[INFO] capture enabled", "[INFO] capture disabled" }, File.ReadAllLines(log));
        PcapDump.pcapUtilsInitLog("", 0, 0);
        File.Delete(log);
    }
}
