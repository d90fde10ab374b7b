using System.Buffers.Binary;

namespace Renbelia.Transport.J2534;

/// <summary>The CPU architecture a PE image was compiled for.</summary>
/// <remarks>
/// A J2534 vendor DLL can only be loaded by a host process of the <i>same</i> bitness, so
/// this is needed to tell a 64-bit host which registry devices it can actually use and to
/// hand 32-bit-only devices to a 32-bit broker.
/// </remarks>
public enum PeMachine
{
    /// <summary>
    /// Unknown does not block loading; the check in the link treats it according to
    /// IsLoadableInProcess.
    /// </summary>
    Unknown = 0,
    I386 = 1,
    Amd64 = 2,
    Arm64 = 3,
}

/// <summary>
/// Reads the target architecture out of a Windows PE image without loading it.
///
/// Loading a 32-bit vendor DLL into a 64-bit process fails with "the specified module could
/// not be found" even though the file exists, which makes the symptom impossible to
/// diagnose from a registry entry alone — so the installed device's DLL is inspected
/// before any attempt to load it.
/// </summary>
public static class PeInspector
{
    /// <summary>
    /// The machine type of a PE image, or <see cref="PeMachine.Unknown"/> when the file is
    /// missing, is not a PE image, or cannot be read.
    /// </summary>
    public static PeMachine ReadMachine(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // One 4-byte scratch span is reused for each field; slices pick 2 or 4 bytes.
            Span<byte> header = stackalloc byte[4];

            // DOS header: "MZ" signature, then the file offset of the PE header at 0x3C.
            if (!ReadExact(stream, header.Slice(0, 2)) || header[0] != (byte)'M' || header[1] != (byte)'Z')
            {
                return PeMachine.Unknown;
            }

            // e_lfanew, a little-endian 32-bit offset, sits at 0x3C in every DOS header.
            stream.Position = 0x3C;
            if (!ReadExact(stream, header.Slice(0, 4)))
            {
                return PeMachine.Unknown;
            }

            var peOffset = BinaryPrimitives.ReadInt32LittleEndian(header);
            // The bound keeps room for the 4-byte signature plus the 2-byte Machine field;
            // negative or zero offsets are rejected.
            if (peOffset <= 0 || peOffset > stream.Length - 6)
            {
                return PeMachine.Unknown;
            }

            // "PE\0\0" signature, then Machine (2 bytes, little endian).
            stream.Position = peOffset;
            if (!ReadExact(stream, header.Slice(0, 4)) ||
                header[0] != (byte)'P' || header[1] != (byte)'E' || header[2] != 0 || header[3] != 0)
            {
                return PeMachine.Unknown;
            }

            if (!ReadExact(stream, header.Slice(0, 2)))
            {
                return PeMachine.Unknown;
            }

            var machine = BinaryPrimitives.ReadUInt16LittleEndian(header);
            // Only these three machine codes are mapped; anything else is Unknown.
            return machine switch
            {
                0x014C => PeMachine.I386,
                0x8664 => PeMachine.Amd64,
                0xAA64 => PeMachine.Arm64,
                _ => PeMachine.Unknown,
            };
        }
        catch
        {
            // Unreadable / locked / missing DLL — the caller falls back to attempting a load.
            return PeMachine.Unknown;
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked; this loops until the span is full or the end
    /// of the file is reached.
    /// </summary>
    private static bool ReadExact(Stream stream, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer.Slice(total));
            if (read == 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }
}
