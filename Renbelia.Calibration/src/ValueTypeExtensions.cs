/*
 * Maps calibration element types to their byte width, signedness and raw value interval, parses
 * A2L TYPE tokens into them, and converts single elements between image bytes and doubles. ReadRaw
 * and WriteRaw work on a span that starts at the element, under a caller-chosen byte order, and
 * need at least Size() bytes in it. WriteRaw uses RawRange to clamp integer values before
 * narrowing them, so reading back a written integer gives the rounded, clamped number rather than
 * a wrapped one.
 */
using System;
using System.Buffers.Binary;

namespace Renbelia.Calibration;

/// <summary>The A2L TYPE tokens a calibration value is stored as.</summary>
public enum ValueType { UByte, SByte, UWord, SWord, ULong, SLong, Float32 }

/// <summary>Byte order of multi-byte values in the image (A2L BYTE_ORDER).</summary>
public enum ByteOrder { LittleEndian, BigEndian }

// Width and signedness of an ASAP2 TYPE token.
public static class ValueTypeExtensions
{
    /// <summary>
    /// Bytes one element occupies in the image; Float32 shares the 4-byte width of ULong and SLong.
    /// An enum value outside the declared members, such as one cast from an int, throws.
    /// </summary>
    public static int Size(this ValueType type)
        => type switch
        {
            ValueType.UByte or ValueType.SByte => 1,
            ValueType.UWord or ValueType.SWord => 2,
            ValueType.ULong or ValueType.SLong or ValueType.Float32 => 4,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };

    /// <summary>
    /// Only the three signed integer types count; Float32 reports false even though it can hold
    /// negative values.
    /// </summary>
    public static bool IsSigned(this ValueType type)
        => type is ValueType.SByte or ValueType.SWord or ValueType.SLong;

    // The raw interval a value of this type can hold. Float32 spans the full float range.
    public static (double Lo, double Hi) RawRange(this ValueType type)
        => type switch
        {
            ValueType.UByte => (byte.MinValue, byte.MaxValue),
            ValueType.SByte => (sbyte.MinValue, sbyte.MaxValue),
            ValueType.UWord => (ushort.MinValue, ushort.MaxValue),
            ValueType.SWord => (short.MinValue, short.MaxValue),
            ValueType.ULong => (uint.MinValue, uint.MaxValue),
            ValueType.SLong => (int.MinValue, int.MaxValue),
            ValueType.Float32 => ((double)float.MinValue, (double)float.MaxValue),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };

    // ASAP2 TYPE tokens are matched case-insensitively; any other token is rejected.
    public static bool TryParseA2l(string token, out ValueType type)
    {
        // Surrounding whitespace and letter case are ignored, so " uword " matches UWORD; the
        // float type is recognised only by its full FLOAT32_IEEE spelling.
        switch (token.Trim().ToUpperInvariant())
        {
            case "UBYTE":
                type = ValueType.UByte;
                return true;
            case "SBYTE":
                type = ValueType.SByte;
                return true;
            case "UWORD":
                type = ValueType.UWord;
                return true;
            case "SWORD":
                type = ValueType.SWord;
                return true;
            case "ULONG":
                type = ValueType.ULong;
                return true;
            case "SLONG":
                type = ValueType.SLong;
                return true;
            case "FLOAT32_IEEE":
                type = ValueType.Float32;
                return true;
            default:
                // On failure the out value is UByte, the enum's first member, so callers must
                // check the return value rather than the type.
                type = default;
                return false;
        }
    }

    // Decode one raw element of this type from `src` under the given byte order, returned as a double.
    public static double ReadRaw(this ValueType type, ReadOnlySpan<byte> src, ByteOrder order)
    {
        // Byte order only affects the multi-byte types; UByte and SByte read src[0] directly.
        bool be = order == ByteOrder.BigEndian;
        // SByte reinterprets the byte as two's complement, so 0xFF reads as -1 and 0x80 as -128.
        return type switch
        {
            ValueType.UByte => src[0],
            ValueType.SByte => unchecked((sbyte)src[0]),
            ValueType.UWord => be ? BinaryPrimitives.ReadUInt16BigEndian(src) : BinaryPrimitives.ReadUInt16LittleEndian(src),
            ValueType.SWord => be ? BinaryPrimitives.ReadInt16BigEndian(src) : BinaryPrimitives.ReadInt16LittleEndian(src),
            ValueType.ULong => be ? BinaryPrimitives.ReadUInt32BigEndian(src) : BinaryPrimitives.ReadUInt32LittleEndian(src),
            ValueType.SLong => be ? BinaryPrimitives.ReadInt32BigEndian(src) : BinaryPrimitives.ReadInt32LittleEndian(src),
            ValueType.Float32 => (double)(be ? BinaryPrimitives.ReadSingleBigEndian(src) : BinaryPrimitives.ReadSingleLittleEndian(src)),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };
    }

    // Encode one raw element of this type. Float32 is written as is; integer types are clamped to
    // their raw range and rounded half-away-from-zero.
    public static void WriteRaw(this ValueType type, double raw, Span<byte> dst, ByteOrder order)
    {
        bool be = order == ByteOrder.BigEndian;
        // Float32 returns before RawRange, so float values are never clamped.
        if (type == ValueType.Float32)
        {
            // Narrowing to float rounds to the nearest representable float, and a double beyond
            // the float range becomes infinity.
            var f = (float)raw;
            if (be)
                BinaryPrimitives.WriteSingleBigEndian(dst, f);
            else
                BinaryPrimitives.WriteSingleLittleEndian(dst, f);
            return;
        }

        (double lo, double hi) = type.RawRange();
        // Clamping happens before rounding, so the result always fits the target type. For UByte,
        // 300 becomes 255 and 2.5 becomes 3; for SByte, -2.5 becomes -3.
        long v = (long)Math.Round(Math.Clamp(raw, lo, hi), MidpointRounding.AwayFromZero);
        switch (type)
        {
            case ValueType.UByte:
                // After the clamp, v is between 0 and 255, so the narrowing keeps the exact value.
                dst[0] = unchecked((byte)(uint)v);
                break;
            case ValueType.SByte:
                // The unchecked casts keep the two's complement bits, so -1 is stored as 0xFF and
                // -128 as 0x80.
                dst[0] = unchecked((byte)(sbyte)(uint)v);
                break;
            case ValueType.UWord:
                if (be) BinaryPrimitives.WriteUInt16BigEndian(dst, (ushort)(uint)v);
                else BinaryPrimitives.WriteUInt16LittleEndian(dst, (ushort)(uint)v);
                break;
            case ValueType.SWord:
                if (be) BinaryPrimitives.WriteInt16BigEndian(dst, (short)(uint)v);
                else BinaryPrimitives.WriteInt16LittleEndian(dst, (short)(uint)v);
                break;
            case ValueType.ULong:
                if (be) BinaryPrimitives.WriteUInt32BigEndian(dst, (uint)v);
                else BinaryPrimitives.WriteUInt32LittleEndian(dst, (uint)v);
                break;
            case ValueType.SLong:
                // Clamping to int's range makes this cast exact.
                if (be) BinaryPrimitives.WriteInt32BigEndian(dst, (int)v);
                else BinaryPrimitives.WriteInt32LittleEndian(dst, (int)v);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }
}
