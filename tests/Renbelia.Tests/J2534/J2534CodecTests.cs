using Renbelia.Transport.J2534;
using Xunit;

namespace Renbelia.Tests.J2534;

public sealed class J2534CodecTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renbelia-j2534-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    // DM1 broadcast (PDU2): the PS byte is part of the PGN, no destination; bits above 28 dropped.
    [InlineData(0xF8FECA00u, 6, 65226u, 0x00, null)]
    // Request (PDU1) from 0xF9 to 0x0B: PS is the destination, not part of the PGN.
    [InlineData(0x18EA0BF9u, 6, 0xEA00u, 0xF9, 0x0B)]
    public void CanIdDecodesAndEncodesBack(uint id, int priority, uint pgn, int source, int? destination)
    {
        var identity = J1939CanId.Decode(id);
        Assert.Equal((byte)priority, identity.Priority);
        Assert.Equal(pgn, identity.Pgn);
        Assert.Equal((byte)source, identity.SourceAddress);
        Assert.Equal((byte?)destination, identity.DestinationAddress);
        Assert.Equal(id & 0x1FFFFFFF,
            J1939CanId.Encode(identity.Priority, identity.Pgn, identity.SourceAddress, identity.DestinationAddress ?? 0xFF));
    }

    [Fact]
    public void TransmitHeaderBecomesACanIdAndANormalizedFrame()
    {
        // Request PGN 65226 (DM1) from the tool (0xF9) to the engine (0x00), as J2534Link.Send receives it.
        byte[] send = [0x00, 0xEA, 0x00, 6, 0xF9, 0x00, 0xCA, 0xFE, 0x00];
        var (canId, data) = J1939FrameCodec.ParseTransmit(send);
        Assert.Equal(0x18EA00F9u, canId);
        Assert.Equal(new byte[] { 0xCA, 0xFE, 0x00 }, data);

        Span<byte> wire = stackalloc byte[4];
        J1939CanId.WriteIdBigEndian(canId, wire);
        Assert.Equal(canId, J1939CanId.ReadIdBigEndian(wire));

        var frame = J1939FrameCodec.BuildNormalizedFrame(canId, data, 0x01020304, echo: true);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 1, 0x00, 0xEA, 0x00, 6, 0xF9, 0x00, 0xCA, 0xFE, 0x00 }, frame);
        Assert.Throws<ArgumentException>(() => J1939FrameCodec.ParseTransmit(send.AsSpan(0, 5)));
    }

    private static uint Id(uint pf, byte sa) => (6u << 26) | (pf << 16) | (0xFFu << 8) | sa;

    [Fact]
    public void BamReassemblesTheAnnouncedSizeAndRefusesBadAnnouncements()
    {
        var bam = new J1939BamReassembler();
        byte[] data = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
        // TP.CM BAM: 10 bytes in 2 packets for PGN 65226 (0x00FECA) from 0x0B.
        byte[] announce = [0x20, 10, 0, 2, 0xFF, 0xCA, 0xFE, 0x00];

        Assert.Null(bam.Accept(Id(0xEC, 0x0B), announce, out bool transport));
        Assert.True(transport);
        // Another source's packet does not touch 0x0B's session.
        Assert.Null(bam.Accept(Id(0xEB, 0x00), [2, 9, 9, 9, 9, 9, 9, 9], out transport));
        Assert.True(transport);
        Assert.Null(bam.Accept(Id(0xEB, 0x0B), [1, .. data[..7]], out _));
        var done = bam.Accept(Id(0xEB, 0x0B), [2, .. data[7..], 0xFF, 0xFF, 0xFF, 0xFF], out _);
        Assert.NotNull(done);
        Assert.Equal(65226u, done.Value.Pgn);
        Assert.Equal(0x0B, done.Value.SourceAddress);
        Assert.Equal(data, done.Value.Data);

        // The session closed; an ordinary frame is not transport.
        Assert.Null(bam.Accept(Id(0xEB, 0x0B), [2, 1, 2, 3, 4, 5, 6, 7], out transport));
        Assert.Null(bam.Accept(Id(0xFE, 0x0B), [1, 2, 3, 4, 5, 6, 7, 8], out transport));
        Assert.False(transport);

        // A transfer whose first packet was lost never completes.
        Assert.Null(bam.Accept(Id(0xEC, 0x0B), announce, out _));
        Assert.Null(bam.Accept(Id(0xEB, 0x0B), [2, .. data[7..], 0xFF, 0xFF, 0xFF, 0xFF], out _));

        // 20 bytes cannot fit in 2 packets: no session opens, so the last packet completes nothing.
        Assert.Null(bam.Accept(Id(0xEC, 0x0B), [0x20, 20, 0, 2, 0xFF, 0xCA, 0xFE, 0x00], out _));
        Assert.Null(bam.Accept(Id(0xEB, 0x0B), [2, 1, 2, 3, 4, 5, 6, 7], out _));
    }

    [Theory]
    [InlineData(0x8664, 0x80, true, PeMachine.Amd64)]
    [InlineData(0x014C, 0x80, true, PeMachine.I386)]
    [InlineData(0x01C4, 0x80, true, PeMachine.Unknown)]   // ARM Thumb-2: not mapped
    [InlineData(0x8664, 0x400, true, PeMachine.Unknown)]  // e_lfanew past the end of the file
    [InlineData(0x8664, 0x80, false, PeMachine.Unknown)]  // no MZ signature
    public void PeInspectorReadsTheMachineOfAPeHeader(int machine, int peOffset, bool mz, PeMachine expected)
    {
        var image = new byte[0x100];
        if (mz) { image[0] = (byte)'M'; image[1] = (byte)'Z'; }
        BitConverter.TryWriteBytes(image.AsSpan(0x3C), peOffset);
        "PE\0\0"u8.CopyTo(image.AsSpan(0x80));
        BitConverter.TryWriteBytes(image.AsSpan(0x84), (ushort)machine);
        var path = Path.Combine(_dir, "vendor.dll");
        File.WriteAllBytes(path, image);

        Assert.Equal(expected, PeInspector.ReadMachine(path));
        Assert.Equal(PeMachine.Unknown, PeInspector.ReadMachine(Path.Combine(_dir, "missing.dll")));
    }
}
