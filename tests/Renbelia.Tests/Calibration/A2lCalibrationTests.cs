/*
 * Tests A2L import and calibration editing. Write builds a small ASAP2 description in either byte
 * order and a matching binary image in code. From these, the tests parse the description, read a
 * map with its axes, edit one cell, save, and reload. Other tests check that unsupported
 * constructs come back as import notes and that malformed files are refused. The last two check
 * that checksum regions are written by Checksum.Apply and pass Checksum.Verify.
 */
using System.Buffers.Binary;
using System.Text;
using Renbelia.Calibration;
using Renbelia.Calibration.A2l;
using Xunit;
using ValueType = Renbelia.Calibration.ValueType;

namespace Renbelia.Tests.Calibration;

public sealed class A2lCalibrationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renbelia-calib-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // ADVANCE: 2×3 UWORD map at 0x10 stored COLUMN_DIR, phys = raw/2 − 5 (RAT_FUNC b=2 c=10 f=1),
    // X = common axis SPEED_AX at 0x00 (raw·10 rpm), Y = fixed axis 20, 60.
    private const string A2l = """
        ASAP2_VERSION 1 61
        /begin PROJECT Demo "demo"
          /begin HEADER "" VERSION "1" /end HEADER
          /begin MODULE ENGINE "test \"ecu\""
            /begin MOD_COMMON "" BYTE_ORDER {ORDER} ALIGNMENT_BYTE 1 /end MOD_COMMON
            /begin COMPU_METHOD CM_RPM "" LINEAR "%6.0" "rpm" COEFFS_LINEAR 10 0 /end COMPU_METHOD
            /begin COMPU_METHOD CM_DEG "" RAT_FUNC "%5.1" "deg" COEFFS 0 2 10 0 0 1 /end COMPU_METHOD
            /begin COMPU_METHOD CM_TAB "" TAB_VERB "%d" "" COMPU_TAB_REF T_MODE /end COMPU_METHOD
            /begin RECORD_LAYOUT RL_UW FNC_VALUES 1 UWORD COLUMN_DIR DIRECT /end RECORD_LAYOUT
            /begin RECORD_LAYOUT RL_AX AXIS_PTS_X 1 UWORD INDEX_INCR DIRECT /end RECORD_LAYOUT
            /begin RECORD_LAYOUT RL_STD
              NO_AXIS_PTS_X 1 UWORD AXIS_PTS_X 2 UWORD INDEX_INCR DIRECT FNC_VALUES 3 UWORD ROW_DIR DIRECT
            /end RECORD_LAYOUT
            /begin AXIS_PTS SPEED_AX "speed" 0x00 N_ENG RL_AX 0 CM_RPM 3 0 8000 /end AXIS_PTS
            /* a 2-D map */
            /begin CHARACTERISTIC ADVANCE "spark advance" MAP 0x10 RL_UW 0 CM_DEG -10 60
              /begin AXIS_DESCR COM_AXIS N_ENG CM_RPM 3 0 8000 AXIS_PTS_REF SPEED_AX /end AXIS_DESCR
              /begin AXIS_DESCR FIX_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 100 FIX_AXIS_PAR_DIST 20 40 2 /end AXIS_DESCR
              EXTENDED_LIMITS -20 80
            /end CHARACTERISTIC
            /begin CHARACTERISTIC IDLE "" VALUE 0x20 RL_UW 0 CM_RPM 0 2000 /end CHARACTERISTIC // scalar
            /begin CHARACTERISTIC MODE "" VALUE 0x22 RL_UW 0 CM_TAB 0 3 /end CHARACTERISTIC
            /begin CHARACTERISTIC GEARS "" CURVE 0x30 RL_STD 0 NO_COMPU_METHOD 0 10
              /begin AXIS_DESCR STD_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 4 0 10 /end AXIS_DESCR
            /end CHARACTERISTIC
            /begin MEASUREMENT N_ENG "" UWORD CM_RPM 0 0 0 8000 /end MEASUREMENT
          /end MODULE
        /end PROJECT
        """;

    /// <summary>
    /// Gives every cell a different raw value. For example, row 1, column 2 is 20 + 20 + 2 = 42,
    /// which reads as 42/2 − 5 = 16 deg.
    /// </summary>
    private static int AdvanceRaw(int row, int col) => 20 + 10 * col + 2 * row;
    /// <summary>
    /// COLUMN_DIR stores one whole column before the next, so cell (r, c) is element c·2 + r of
    /// 2-byte values. Cell (1, 2) is element 5, at 0x10 + 10 = 0x1A.
    /// </summary>
    private static int AdvanceOffset(int row, int col) => 0x10 + (col * 2 + row) * 2; // COLUMN_DIR

    private (CalibrationDefinition, string bin) Write(ByteOrder order)
    {
        string a2l = Path.Combine(_dir, "ecu.a2l"), bin = Path.Combine(_dir, "ecu.bin");
        // Big-endian is written as MSB_FIRST and little-endian as MSB_LAST, so the parser has to
        // return the same order from BYTE_ORDER.
        File.WriteAllText(a2l, A2l.Replace("{ORDER}", order == ByteOrder.BigEndian ? "MSB_FIRST" : "MSB_LAST"));
        var bytes = new byte[0x40];
        void W(int offset, int value)
        {
            if (order == ByteOrder.BigEndian) BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(offset), (ushort)value);
            else BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset), (ushort)value);
        }
        // SPEED_AX raw 80, 150 and 300 at 0x00, 0x02 and 0x04 become 800, 1500 and 3000 rpm
        // through CM_RPM's factor of 10.
        W(0, 80); W(2, 150); W(4, 300);
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 3; c++) W(AdvanceOffset(r, c), AdvanceRaw(r, c));
        // IDLE raw 75 reads as 750 rpm, and MODE raw 2 stays raw because its TAB_VERB conversion
        // is not imported.
        W(0x20, 75);
        W(0x22, 2);
        File.WriteAllBytes(bin, bytes);
        return (A2lParser.ParseFile(a2l), bin);
    }

    [Theory]
    [InlineData(ByteOrder.LittleEndian)]
    [InlineData(ByteOrder.BigEndian)]
    public void ParsedA2lReadsMapValuesAndAnEditSavesTheRightBytes(ByteOrder order)
    {
        var (definition, bin) = Write(order);
        Assert.Equal("ENGINE", definition.Name);
        Assert.Equal(order, definition.ByteOrder);

        var image = CalibrationImage.Load(bin, 0, definition.ByteOrder);
        var advance = definition.Find("ADVANCE")!;
        // The display range comes from the CHARACTERISTIC limits −10 and 60, not from the ignored
        // EXTENDED_LIMITS −20 and 80.
        Assert.Equal(("deg", -10.0, 60.0), (advance.Unit, advance.DisplayMin, advance.DisplayMax));
        var table = MapTable.Read(image, advance);
        Assert.Equal(new[] { 800.0, 1500, 3000 }, table.ColumnLabels);
        // The fixed axis FIX_AXIS_PAR_DIST 20 40 2 means 2 points starting at 20, 40 apart, which
        // gives 20 and 60.
        Assert.Equal(new[] { 20.0, 60 }, table.RowLabels);
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 3; c++) Assert.Equal(AdvanceRaw(r, c) / 2.0 - 5, table.Values[r, c]);
        // The scalar IDLE is read as a 1×1 table.
        Assert.Equal(750, MapTable.Read(image, definition.Find("IDLE")!).Values[0, 0]);

        Assert.Equal(150, table.SetValue(1, 2, 150)); // raw (150 + 5) · 2 = 310 = 0x136
        // Only the two bytes of the edited cell count as changed.
        Assert.Equal(new[] { AdvanceOffset(1, 2), AdvanceOffset(1, 2) + 1 }, image.ChangedOffsets());
        string saved = Path.Combine(_dir, "edited.bin");
        image.Save(saved);
        var savedBytes = File.ReadAllBytes(saved).AsSpan(AdvanceOffset(1, 2), 2);
        // The saved cell is read back in the same byte order, so a byte-swapped write would show
        // as 0x3601, not 310.
        Assert.Equal(310, order == ByteOrder.BigEndian ? BinaryPrimitives.ReadUInt16BigEndian(savedBytes)
                                                       : BinaryPrimitives.ReadUInt16LittleEndian(savedBytes));
        // Reloading the saved file and reading the map again must give the edited value.
        Assert.Equal(150, MapTable.Read(CalibrationImage.Load(saved, 0, order), advance).Values[1, 2]);
    }

    [Fact]
    public void ConstructsTheParserCannotMapComeBackAsImportNotes()
    {
        var (definition, _) = Write(ByteOrder.BigEndian);

        // GEARS is dropped whole, since its record layout uses NO_AXIS_PTS_X.
        Assert.Null(definition.Find("GEARS"));
        Assert.Contains(definition.ImportNotes, n => n.StartsWith("GEARS:") && n.Contains("NO_AXIS_PTS_X") && n.EndsWith("not imported"));
        // A conversion it cannot express keeps the map, shown raw.
        Assert.Equal(ValueConversion.Identity, definition.Find("MODE")!.Conversion);
        Assert.Contains(definition.ImportNotes, n => n.StartsWith("MODE:") && n.Contains("TAB_VERB") && n.Contains("raw values"));
        Assert.Contains("MEASUREMENT not imported", definition.ImportNotes);
        Assert.Contains("CHARACTERISTIC option EXTENDED_LIMITS ignored", definition.ImportNotes);
        // Only the imported maps are listed, in file order, without GEARS.
        Assert.Equal(new[] { "ADVANCE", "IDLE", "MODE" }, definition.Maps.Select(m => m.Name));
    }

    /// <summary>
    /// The three texts are a MODULE never closed, a string never closed, and a PROJECT without a
    /// MODULE.
    /// </summary>
    [Theory]
    [InlineData("/begin PROJECT P \"\" /begin MODULE M \"\" /end PROJECT")]
    [InlineData("/begin PROJECT P \"unterminated /end PROJECT")]
    [InlineData("/begin PROJECT P \"\" /end PROJECT")]
    public void MalformedA2lIsRefused(string text)
    {
        string path = Path.Combine(_dir, "bad.a2l");
        File.WriteAllText(path, text);
        Assert.Throws<InvalidDataException>(() => A2lParser.ParseFile(path));
    }

    /// <summary>
    /// "123456789" is the usual check input. Sum16 is 49 + 50 + … + 57 = 477 = 0x1DD, 0xCBF43926 is
    /// the standard CRC-32 check value, and 0x29B1 is the CCITT variant's value with initial value
    /// 0xFFFF.
    /// </summary>
    [Theory]
    [InlineData(ChecksumAlgorithm.Sum16, 0x01DDUL)]
    [InlineData(ChecksumAlgorithm.Crc16Ccitt, 0x29B1UL)]
    [InlineData(ChecksumAlgorithm.Crc32, 0xCBF43926UL)]
    public void ChecksumRegionIsFixedBeforeSave(ChecksumAlgorithm algorithm, ulong expected)
    {
        // The region covers the 9 ASCII bytes at 0x8000 to 0x8008. The 4-byte ULong store at
        // 0x800C to 0x800F lies outside it, so writing the sum cannot change what is summed.
        var bytes = new byte[16];
        Encoding.ASCII.GetBytes("123456789").CopyTo(bytes, 0);
        var image = new CalibrationImage(bytes, 0x8000, ByteOrder.BigEndian);
        var region = new ChecksumRegion
        {
            Name = "cal", StartAddress = 0x8000, Length = 9, Algorithm = algorithm,
            StoreAddress = 0x800C, StoreType = ValueType.ULong, ByteOrder = ByteOrder.BigEndian,
        };
        // The store slot still holds zero bytes, which match none of the three expected sums, so
        // Verify must fail before Apply.
        Assert.False(Checksum.Verify(image, region));

        Assert.Equal(expected, Checksum.Apply(image, region));
        string path = Path.Combine(_dir, "fixed.bin");
        image.Save(path);
        // Verification runs on the reloaded file, proving that Apply wrote the sum into the saved
        // bytes.
        Assert.True(Checksum.Verify(CalibrationImage.Load(path, 0x8000), region));
    }

    [Fact]
    public void Xor32LeavesOutEveryWordTheStoredChecksumTouches()
    {
        // The 16 bytes form four 32-bit words. The store at 0x8006 to 0x8009 overlaps words 1 and
        // 2, so both must be left out of the XOR or writing the result would change it.
        var image = new CalibrationImage(Encoding.ASCII.GetBytes("0123456789ABCDEF"), 0x8000, ByteOrder.BigEndian);
        var region = new ChecksumRegion
        {
            Name = "cal", StartAddress = 0x8000, Length = 16, Algorithm = ChecksumAlgorithm.Xor32,
            StoreAddress = 0x8006, StoreType = ValueType.ULong, ByteOrder = ByteOrder.BigEndian,
        };
        Checksum.Apply(image, region);
        Assert.True(Checksum.Verify(image, region));
    }
}
