namespace Renbelia.Transport.J2534;

/// <summary>PE DLL machine classification.</summary>
public enum PeMachine { Unknown, I386, Amd64, Arm64 }

/// <summary>Reads the machine type of a PE DLL without loading it (avoids BadImageFormat).</summary>
public static class PeInspector {
    /// <summary>Returns the PE machine for a DLL, or null if it can't be read.</summary>
    public static PeMachine? ReadMachine(string dllPath) {
        try {
            // ReadWrite sharing lets the file be opened while another process holds it open for
            // writing.
            using var fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var br = new BinaryReader(fs);
            if (br.ReadUInt16() != 0x5A4D) return null; // 'MZ'
            // The offset of the PE header is stored at 0x3C in the DOS header.
            fs.Position = 0x3C;
            var peHeaderOffset = br.ReadInt32();
            fs.Position = peHeaderOffset;
            if (br.ReadUInt32() != 0x00004550) return null; // 'PE\0\0'
            // The machine field immediately follows the 4-byte PE signature.
            return br.ReadUInt16() switch {
                0x014C => PeMachine.I386,
                0x8664 => PeMachine.Amd64,
                0xAA64 => PeMachine.Arm64,
                _ => PeMachine.Unknown
            };
        } catch { return null; }
    }
}
