/*
 * Follows one live parameter: its latest formatted reading, its lowest and highest value over
 * every update, and a sparkline of the last 40 readings. The constructor takes the identity fields
 * from the first snapshot and passes that snapshot through Update. Each Update formats the value,
 * widens the session range, slides the window, and rebuilds the spark points scaled to the
 * window's own range.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;

using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.ViewModels;

public sealed partial class LiveParameterViewModel : ViewModelBase
{
    /// <summary>
    /// The window holds 40 readings, drawn into a 132 by 30 box.
    /// </summary>
    private const int HistoryLength = 40;
    private const double SparkWidth = 132;
    private const double SparkHeight = 30;

    private readonly Queue<double> _history = new();
    /// <summary>
    /// Start at the opposite extremes so the first comparison replaces them; they are recomputed
    /// from the window on every update.
    /// </summary>
    private double _min = double.MaxValue;
    private double _max = double.MinValue;

    // Running min/max across the whole observed history; the sparkline uses the bounds of the
    // recent window only, so the spark and the range readout use separate bounds.
    private double _sessionMin = double.MaxValue;
    private double _sessionMax = double.MinValue;
    private string? _units;

    public LiveParameterViewModel(LiveParameterSnapshot p)
    {
        Spn = p.Spn;
        Name = p.Name;
        System = p.System;
        Update(p);
    }

    public uint Spn { get; }
    public string Name { get; }
    public string System { get; }
    public AvaloniaList<Point> Spark { get; } = [];

    [ObservableProperty]
    public partial string Value { get; set; } = "--";

    [ObservableProperty]
    public partial string MinMax { get; set; } = "";

    public void Update(LiveParameterSnapshot p)
    {
        _units = p.Units;
        // "0.#" keeps at most one decimal, so 12.34 with units "kPa" shows "12.3 kPa" and 12.0
        // shows "12".
        Value = p.Units == null
            ? $"{p.Value:0.#}"
            : $"{p.Value:0.#} {p.Units}";

        if (p.Value < _sessionMin)
        {
            _sessionMin = p.Value;
        }

        if (p.Value > _sessionMax)
        {
            _sessionMax = p.Value;
        }

        MinMax = $"min {_sessionMin:0.#}   max {_sessionMax:0.#}";

        _history.Enqueue(p.Value);
        // Drops the oldest readings once the window exceeds 40.
        while (_history.Count > HistoryLength)
        {
            _history.Dequeue();
        }

        // Reset each time because the old window's extremes may have scrolled out.
        _min = double.MaxValue;
        _max = double.MinValue;

        foreach (var v in _history)
        {
            if (v < _min) _min = v;
            if (v > _max) _max = v;
        }

        Spark.Clear();
        var span = _max - _min;
        var items = _history.ToArray();

        for (int i = 0; i < items.Length; i++)
        {
            // Points are spaced evenly across the width; with 40 readings the step is 132/39. A
            // single reading sits at x = 0.
            var x = items.Length == 1 ? 0 : i * SparkWidth / (items.Length - 1);
            // A flat window, with span under 1e-9, draws a centred line at half height and avoids
            // dividing by zero.
            var n = span < 1e-9 ? 0.5 : (items[i] - _min) / span;
            // Flipped because y grows downward: the window maximum lands at y = 0 and the minimum
            // at y = 30.
            var y = SparkHeight - n * SparkHeight;

            Spark.Add(new Point(x, y));
        }
    }
}
