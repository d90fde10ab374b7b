/*
 * Loads an A2L description and a binary image into the calibration page, edits one map cell and
 * saves the result to a new file. The pickers are replaced by lambdas returning fixed paths, so
 * the commands run without dialogs. The saved file is then loaded back to show that the edit
 * persisted, while the source binary stays untouched.
 */
using System.Buffers.Binary;
using Renbelia.Desktop.ViewModels;
using Xunit;

namespace Renbelia.Tests.Desktop;

public sealed class CalibrationPageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renbelia-calpage-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // FUEL: 2×3 UWORD map at 0x10, big endian, phys = raw / 10 mg/st, rows 25/50, columns 800/1200/1600 rpm.
    private const string A2l = """
        /begin PROJECT P ""
          /begin MODULE ECU ""
            /begin MOD_COMMON "" BYTE_ORDER MSB_FIRST /end MOD_COMMON
            /begin COMPU_METHOD CM_MG "" LINEAR "%6.1" "mg/st" COEFFS_LINEAR 0.1 0 /end COMPU_METHOD
            /begin RECORD_LAYOUT RL_UW FNC_VALUES 1 UWORD ROW_DIR DIRECT /end RECORD_LAYOUT
            /begin CHARACTERISTIC FUEL "" MAP 0x10 RL_UW 0 CM_MG 0 400
              /begin AXIS_DESCR FIX_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 3 0 2000 FIX_AXIS_PAR_DIST 800 400 3 /end AXIS_DESCR
              /begin AXIS_DESCR FIX_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 100 FIX_AXIS_PAR_DIST 25 25 2 /end AXIS_DESCR
            /end CHARACTERISTIC
            /begin CHARACTERISTIC IDLE "" VALUE 0x00 RL_UW 0 NO_COMPU_METHOD 0 2000 /end CHARACTERISTIC
          /end MODULE
        /end PROJECT
        """;

    [Fact]
    public async Task LoadedMapShowsTheBinarysValuesAndAnEditSavesIntoANewFileThatReloads()
    {
        string a2l = Path.Combine(_dir, "ecu.a2l"), bin = Path.Combine(_dir, "ecu.bin"), saved = Path.Combine(_dir, "edited.bin");
        File.WriteAllText(a2l, A2l);
        // Six values, 1000 to 1500 in steps of 100, go at 0x10 as big-endian UWORDs. At raw/10 the
        // map reads 100 to 150 row by row, so row 1 holds 130, 140 and 150.
        var bytes = new byte[0x20];
        for (int i = 0; i < 6; i++) BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(0x10 + 2 * i), (ushort)(1000 + 100 * i));
        File.WriteAllBytes(bin, bytes);

        var page = new CalibrationPageViewModel
        {
            A2lPicker = () => Task.FromResult<string?>(a2l),
            BinaryPicker = () => Task.FromResult<string?>(bin),
            SavePicker = _ => Task.FromResult<string?>(saved),
        };
        await page.LoadA2lCommand.ExecuteAsync(null);
        await page.LoadBinaryCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "FUEL", "IDLE" }, page.Maps.Select(m => m.Name));
        // The lowercase search still finds FUEL and leaves it as the only map.
        page.MapSearch = "fu";
        page.SelectedMap = Assert.Single(page.Maps);

        var table = page.Table!;
        // Axis labels come from FIX_AXIS_PAR_DIST: start 800, step 400 and three points give 800,
        // 1200 and 1600; start 25, step 25 and two points give rows 25 and 50.
        Assert.Equal(new[] { 800.0, 1200, 1600 }, table.ColumnLabels);
        Assert.Equal(new[] { 25.0, 50 }, table.Rows.Select(r => r.Header));
        Assert.Equal(new[] { 130.0, 140, 150 }, table.Rows[1].Cells.Select(c => c.Value));
        Assert.False(page.IsModified);

        table.Rows[1].Cells[2].Value = 172.34; // stored as raw 1723
        // The entry is rounded to a whole raw value, so reading it back gives 1723 × 0.1 = 172.3.
        Assert.Equal(172.3, table.Rows[1].Cells[2].Value, 9);
        Assert.True(page.IsModified);
        await page.SaveCommand.ExecuteAsync(null);
        // Save writes only to the picked path; the source binary keeps its bytes.
        Assert.Equal(bytes, File.ReadAllBytes(bin));

        page.BinaryPicker = () => Task.FromResult<string?>(saved);
        await page.LoadBinaryCommand.ExecuteAsync(null);
        // A fresh load needs the map selected again. The reloaded table starts unmodified and
        // shows the saved value.
        page.SelectedMap = page.Maps[0];
        Assert.False(page.IsModified);
        Assert.Equal(172.3, page.Table!.Rows[1].Cells[2].Value, 9);
    }
}
