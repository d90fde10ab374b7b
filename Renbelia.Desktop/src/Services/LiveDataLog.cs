using System.Globalization;
using System.Text;

namespace Renbelia.Desktop.Services;

/// <summary>
/// Records the live-data view over a session and writes it to CSV — for the field engineer
/// to attach to a report, or to overlay a before/after comparison in Excel. Values are the
/// human-readable ones (°C, kPa, rpm) the decoding layer already produces, so the file reads
/// the way the dashboard does rather than as raw signal integers.
/// </summary>
public sealed class LiveDataLog
{
    private readonly List<(double Seconds, Dictionary<uint, double> Values)> _rows = [];
    private readonly Dictionary<uint, string> _columns = [];
    private System.Diagnostics.Stopwatch? _clock;

    public bool IsLogging { get; private set; }
    public int SampleCount => _rows.Count;

    public void Start()
    {
        // Starting again throws away the previous session's rows and columns.
        _rows.Clear();
        _columns.Clear();
        _clock = System.Diagnostics.Stopwatch.StartNew();
        IsLogging = true;
    }

    public void Record(IReadOnlyList<LiveParameterSnapshot> parameters)
    {
        if (!IsLogging || parameters.Count == 0)
        {
            return;
        }

        Dictionary<uint, double> row = new(parameters.Count);
        foreach (LiveParameterSnapshot p in parameters)
        {
            row[p.Spn] = p.Value;
            // The first name and units seen for an SPN fix its header; later readings with
            // different labels don't rename the column.
            _columns.TryAdd(p.Spn, p.Units is null ? p.Name : $"{p.Name} ({p.Units})");
        }

        // Times are seconds since Start; with no clock, as when Start was never called, the time
        // falls back to zero.
        _rows.Add((_clock?.Elapsed.TotalSeconds ?? 0, row));
    }

    /// <summary>Stops recording and writes the log; returns the path, or null if nothing was captured.</summary>
    public string? Stop()
    {
        IsLogging = false;
        if (_rows.Count == 0)
        {
            return null;
        }

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Renbelia", "logs");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"renbelia-log-{DateTime.Now:yyyyMMdd-HHmmss}.csv");

        // Columns are sorted by SPN so the header and every row use the same order whatever order
        // the SPNs first arrived in.
        uint[] columns = _columns.Keys.OrderBy(s => s).ToArray();
        StringBuilder sb = new();
        sb.Append("Time (s)");
        foreach (uint spn in columns)
        {
            sb.Append(',').Append(Escape(_columns[spn]));
        }
        sb.AppendLine();

        foreach ((double t, Dictionary<uint, double> row) in _rows)
        {
            // Invariant culture keeps the decimal point a dot, so a comma-decimal locale can't
            // split one value into two CSV fields.
            sb.Append(t.ToString("0.000", CultureInfo.InvariantCulture));
            foreach (uint spn in columns)
            {
                sb.Append(',');
                // An SPN missing from this sample leaves an empty cell, so the columns stay
                // aligned with the header.
                if (row.TryGetValue(spn, out double v))
                {
                    sb.Append(v.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }
            sb.AppendLine();
        }

        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>
    /// Quotes a field only when it holds a comma or quote, doubling inner quotes; a label like
    /// "Speed (km/h)" passes unchanged.
    /// </summary>
    private static string Escape(string field) =>
        field.Contains(',') || field.Contains('"') ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
}
