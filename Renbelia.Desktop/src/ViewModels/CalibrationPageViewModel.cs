using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Renbelia.Calibration;
using Renbelia.Calibration.A2l;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Renbelia.Desktop.ViewModels;

/// <summary>
/// Calibrate page — opens an ECU binary together with an A2L definition and lets the user
/// inspect and modify the maps the definition names.
/// </summary>
public sealed partial class CalibrationPageViewModel : PageViewModel
{
    private CalibrationImage? _image;
    private CalibrationDefinition? _definition;
    private List<MapListItem> _allMaps = new();

    public override NavigationTarget Target => NavigationTarget.Calibration;

    /// <summary>Asks the user for a binary image path; bound to the view file dialog.</summary>
    public Func<Task<string?>>? BinaryPicker { get; set; }

    /// <summary>Asks the user for an A2L definition path.</summary>
    public Func<Task<string?>>? A2lPicker { get; set; }

    /// <summary>Asks where to save the modified image.</summary>
    public Func<string, Task<string?>>? SavePicker { get; set; }

    [ObservableProperty] private string fileName = "No binary loaded";
    [ObservableProperty] private string definitionName = "No definition";
    [ObservableProperty] private string statusText = "Load an ECU binary (.bin) and an A2L definition to begin.";
    [ObservableProperty] private string? importNotes;
    [ObservableProperty] private string mapSearch = "";
    [ObservableProperty] private bool isModified;

    [ObservableProperty]
    private MapListItem? selectedMap;

    [ObservableProperty]
    private CalibrationTableViewModel? table;

    [ObservableProperty] private bool hasTable;

    /// <summary>All maps that match <see cref="MapSearch"/>, already ordered by name.</summary>
    public ObservableCollection<MapListItem> Maps { get; } = new();

    [RelayCommand]
    private async Task LoadBinary()
    {
        if (BinaryPicker == null) return;
        string? path = await BinaryPicker();
        if (path == null) return;

        try
        {
            // The binary takes its byte order from the definition when one is loaded; otherwise it
            // falls back to big-endian until an A2L arrives and overrides it.
            var byteOrder = _definition?.ByteOrder ?? ByteOrder.BigEndian;
            _image = CalibrationImage.Load(path, 0, byteOrder);
            FileName = $"{Path.GetFileName(path)}  ({_image.Length:N0} bytes)";
            StatusText = _definition == null
                ? "Binary loaded. Load an A2L definition to see its maps."
                : "Binary and definition loaded. Select a map to edit.";
            RebuildMaps();
            // A freshly loaded binary has no edits, so the modified flag is reset even if the
            // previous image had changes.
            IsModified = false;
        }
        catch (Exception ex)
        {
            StatusText = "Could not load binary: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadA2l()
    {
        if (A2lPicker == null) return;
        string? path = await A2lPicker();
        if (path == null) return;

        try
        {
            _definition = A2lParser.ParseFile(path);
            DefinitionName = $"{_definition.Name}  ({_definition.Maps.Count} maps, {_definition.ByteOrder})";
            // Only the first six notes are joined into the summary, while the count reports all of
            // them.
            ImportNotes = _definition.ImportNotes.Count > 0
                ? $"{_definition.ImportNotes.Count} note(s): " + string.Join("  •  ", _definition.ImportNotes.Take(6))
                : null;
            // An image loaded before the definition was read with the big-endian fallback, so its
            // default byte order is updated here to match the definition.
            if (_image != null) _image.DefaultByteOrder = _definition.ByteOrder;
            RebuildMaps();
            StatusText = _image == null
                ? "Definition loaded. Load an ECU binary to see live values."
                : "Definition loaded. Select a map to view or edit.";
        }
        catch (Exception ex)
        {
            StatusText = "Could not parse A2L: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        if (_image == null || SavePicker == null) return;
        string? path = await SavePicker("calibration-modified.bin");
        if (path == null) return;

        try
        {
            _image.Save(path);
            // The saved image is written as is, with no checksum regions recomputed.
            StatusText = $"Saved {(_image.IsModified ? "modified" : "unchanged")} image to {path}. " +
                         "Note: any ECU checksum regions must be recomputed before flashing.";
        }
        catch (Exception ex)
        {
            StatusText = "Save failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Revert()
    {
        if (_image == null) return;
        _image.RevertAll();
        IsModified = false;
        // Reopening the selected map rebuilds the grid from the reverted image; without it the
        // cells would keep showing the edited values.
        if (SelectedMap != null) OpenMap(SelectedMap);
        StatusText = "Reverted all edits to the originally loaded image.";
    }

    // ---- Map list ---------------------------------------------------------------------------

    private void RebuildMaps()
    {
        // Without a definition the list is empty. Maps are ordered by name once here, so filtering
        // keeps that order without sorting again.
        _allMaps = _definition == null
            ? new List<MapListItem>()
            : _definition.Maps.Select(m => new MapListItem(m)).OrderBy(m => m.Name).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        Maps.Clear();
        // A blank or whitespace-only search shows every map. Otherwise the match is a
        // case-insensitive substring of the name.
        var filter = string.IsNullOrWhiteSpace(MapSearch)
            ? _allMaps
            : _allMaps.Where(m => m.Name.Contains(MapSearch, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var item in filter) Maps.Add(item);
    }

    partial void OnMapSearchChanged(string value) => ApplyFilter();

    partial void OnSelectedMapChanged(MapListItem? value)
    {
        if (value != null) OpenMap(value);
    }

    private void OpenMap(MapListItem item)
    {
        // A map can be selected from the definition alone, but values need the binary, so the grid
        // is cleared instead of left showing another map.
        if (_image == null)
        {
            StatusText = "Load an ECU binary to see this map's values.";
            Table = null;
            return;
        }

        try
        {
            var table = MapTable.Read(_image, item.Definition);
            // The callback reads the image's own modified flag rather than setting true, so an
            // edit that writes back the original value leaves the page unmodified.
            Table = new CalibrationTableViewModel(table, onEdited: () => IsModified = _image.IsModified);
            // When the map has no unit the interpolation leaves a trailing space, which TrimEnd
            // removes.
            StatusText = $"{item.Name}: {table.Rows}×{table.Columns} {item.Definition.Kind}, " +
                         $"range {table.Min:0.###}…{table.Max:0.###} {item.Definition.Unit}".TrimEnd();
        }
        catch (Exception ex)
        {
            // A read failure clears the grid, so the previous map's values are not left on screen
            // under the new selection.
            Table = null;
            StatusText = $"Could not read '{item.Name}': {ex.Message}";
        }
    }

    /// <summary>
    /// HasTable tracks Table so the view can bind visibility to a plain bool.
    /// </summary>
    partial void OnTableChanged(CalibrationTableViewModel? value) => HasTable = value != null;
}

/// <summary>One entry in the definition's map list.</summary>
public sealed class MapListItem
{
    public MapListItem(MapDefinition definition) { Definition = definition; }

    public MapDefinition Definition { get; }
    public string Name => Definition.Name;
    public string Detail => $"{Definition.Kind}  ·  0x{Definition.Address:X}  ·  " +
        (Definition.Kind == MapKind.Curve ? Definition.ValueType.ToString()
                                           : $"{Definition.Rows}×{Definition.Columns} {Definition.ValueType}") +
        (Definition.Unit == null ? "" : "  ·  " + Definition.Unit);
}

/// <summary>
/// Rows × columns grid for one map, with values normalised for the colour ramp so a tuner can
/// see the curve shape at a glance. Editing a cell writes straight into the owning
/// <see cref="CalibrationImage"/>.
/// </summary>
public sealed class CalibrationTableViewModel : ObservableObject
{
    private readonly MapTable _table;
    private readonly Action _onEdited;

    public CalibrationTableViewModel(MapTable table, Action onEdited)
    {
        _table = table;
        _onEdited = onEdited;
        Unit = table.Definition.Unit ?? "";
        ColumnLabels = table.ColumnLabels;

        double min = table.Min;
        double range = table.Max - min;
        for (int row = 0; row < table.Rows; row++)
        {
            var cells = new ObservableCollection<MapCellViewModel>();
            for (int col = 0; col < table.Columns; col++)
            {
                double v = table.Values[row, col];
                // A map whose values are all equal, or nearly so, has no usable range, so every
                // cell sits at the middle of the ramp instead of dividing by zero. For example,
                // min 10 and max 30 put a value of 15 at 0.25.
                double heat01 = range > 1e-9 ? (v - min) / range : 0.5;
                cells.Add(new MapCellViewModel(this, row, col, v, heat01));
            }
            Rows.Add(new MapRowViewModel(table.RowLabels[row], cells));
        }
    }

    public string Unit { get; }

    /// <summary>Column (axis-1) labels, left to right.</summary>
    public double[] ColumnLabels { get; }

    /// <summary>One row per axis-2 label. A single list so the grid can bind horizontally.</summary>
    public ObservableCollection<MapRowViewModel> Rows { get; } = new();

    internal double CommitEdit(int row, int col, double value)
    {
        // SetValue returns the value it actually stored, which the cell then displays in place of
        // the typed one.
        double applied = _table.SetValue(row, col, value);
        _onEdited();
        return applied;
    }
}

public sealed class MapRowViewModel
{
    public MapRowViewModel(double header, ObservableCollection<MapCellViewModel> cells)
    {
        Header = header;
        Cells = cells;
    }

    public double Header { get; }
    public ObservableCollection<MapCellViewModel> Cells { get; }
}

/// <summary>A single editable map value with a colour-ramp position computed at load.</summary>
public sealed partial class MapCellViewModel : ObservableObject
{
    private readonly CalibrationTableViewModel _owner;
    private bool _suppress;

    /// <summary>Row index (axis-2 position).</summary>
    public int Row { get; }

    /// <summary>Column index (axis-1 position).</summary>
    public int Col { get; }

    /// <summary>0..1 position on the colour ramp, computed once when the table loads.</summary>
    public double Heat { get; private set; }

    [ObservableProperty] private double value;

    public MapCellViewModel(CalibrationTableViewModel owner, int row, int col, double value, double heat)
    {
        _owner = owner;
        Row = row;
        Col = col;
        Heat = heat;
        // The loaded value is shown as it is: the flag keeps OnValueChanged from committing it
        // back through the owner, which would rewrite the image just by viewing the map.
        _suppress = true;
        Value = value;
        _suppress = false;
    }

    /// <summary>
    /// A committed value may differ from the typed one, so the applied value is written back. The
    /// flag stops that write-back from committing a second time; it is cleared only after the
    /// assignment returns.
    /// </summary>
    partial void OnValueChanged(double value)
    {
        if (_suppress) return;
        // Commit; reflect the applied value back without re-committing.
        _suppress = true;
        Value = _owner.CommitEdit(Row, Col, value);
        _suppress = false;
    }
}
