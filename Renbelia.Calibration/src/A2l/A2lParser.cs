/*
 * Turns A2L text into a CalibrationDefinition in three stages: Tokenize splits the text into words
 * and quoted strings with their line numbers, BuildTree nests them into blocks by /begin and /end,
 * and Reader walks the first MODULE. Reader fills its lookup tables for COMPU_METHOD,
 * RECORD_LAYOUT and AXIS_PTS before it reads any CHARACTERISTIC, because characteristics and their
 * axes resolve those names. Malformed structure throws InvalidDataException with a line number. A
 * single map or axis that cannot be read raises SkipException, which Read turns into a warning.
 * Options splits each block's trailing words into keywords and values using the Arity table.
 */
using System.Globalization;
using System.Text;

namespace Renbelia.Calibration.A2l;

/// <summary>
/// Reads an ASAM MCD-2 MC (A2L) description into a <see cref="CalibrationDefinition"/>: the first
/// MODULE's name and BYTE_ORDER, and its CHARACTERISTIC VALUE / CURVE / MAP entries with address,
/// RECORD_LAYOUT (FNC_VALUES type, ROW_DIR / COLUMN_DIR), COMPU_METHOD (IDENTICAL, LINEAR,
/// RAT_FUNC), limits, unit and axes (FIX_AXIS_PAR, FIX_AXIS_PAR_DIST, COM_AXIS through AXIS_PTS).
/// Nothing is dropped silently: a map it cannot read is left out with a note naming it, a
/// conversion it cannot express shows raw values with a note, and other blocks and options are
/// counted by keyword in <see cref="CalibrationDefinition.ImportNotes"/>.
/// </summary>
public static class A2lParser
{
    /// <summary>
    /// Reads the whole file into memory and runs tokenizing, nesting and reading in that order; an
    /// InvalidDataException that Read does not catch reaches the caller.
    /// </summary>
    public static CalibrationDefinition ParseFile(string path) =>
        new Reader().Read(BuildTree(Tokenize(File.ReadAllText(path))));

    // --- tokens and blocks --------------------------------------------------------------

    private readonly record struct Token(string Text, bool Quoted, int Line);

    /// <summary>
    /// A /begin ... /end block, or the unnamed root that holds top-level words and blocks; Kind is
    /// the word after /begin and Line is where it opened, for error messages.
    /// </summary>
    private sealed class Block(string kind, int line)
    {
        public string Kind { get; } = kind;
        public int Line { get; } = line;
        /// <summary>The block's own words in order: positional arguments, then options.</summary>
        public List<Token> Args { get; } = new();
        /// <summary>
        /// Nested blocks in file order; Reader relies on this order when it takes the first MODULE
        /// and the first MOD_COMMON.
        /// </summary>
        public List<Block> Children { get; } = new();
    }

    private static InvalidDataException Error(int line, string message) => new($"line {line}: {message}");

    /// <summary>
    /// Drops whitespace and both comment styles, and records the line each token starts on; quoted
    /// tokens keep Quoted = true so BuildTree and Num never take their text as a directive or a
    /// number.
    /// </summary>
    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        // line counts newlines as they are passed, including those inside comments and strings, so
        // later tokens keep accurate line numbers.
        int i = 0, line = 1;
        bool CommentAt(int at) => at + 1 < text.Length && text[at] == '/' && text[at + 1] is '*' or '/';
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\n') { line++; i++; }
            else if (char.IsWhiteSpace(c)) i++;
            else if (CommentAt(i) && text[i + 1] == '*')
            {
                int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) throw Error(line, "unterminated /* comment");
                for (; i < end + 2; i++) if (text[i] == '\n') line++;
            }
            else if (CommentAt(i))
                while (i < text.Length && text[i] != '\n') i++;
            else if (c == '"')
            {
                // A quote is escaped as \" or doubled; \n and \t are the only other escapes.
                var sb = new StringBuilder();
                // start keeps the opening line, so a string spanning lines is stored and reported
                // at the line it began.
                int start = line;
                for (i++; ; i++)
                {
                    if (i >= text.Length) throw Error(start, "unterminated string");
                    char ch = text[i];
                    if (ch == '\\' && i + 1 < text.Length)
                        sb.Append(text[++i] switch { 'n' => '\n', 't' => '\t', var e => e });
                    else if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') { i++; break; }
                    else { if (ch == '\n') line++; sb.Append(ch); }
                }
                // An empty "" still yields a token, so an empty positional argument such as a
                // missing unit keeps its place.
                tokens.Add(new Token(sb.ToString(), true, start));
            }
            else
            {
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '"' && (i == start || !CommentAt(i))) i++;
                tokens.Add(new Token(text[start..i], false, line));
            }
        }
        return tokens;
    }

    /// <summary>
    /// Uses a stack whose bottom is the unnamed root: ordinary tokens become Args of the innermost
    /// open block, /begin pushes a named child, and /end pops only on a matching name. For "/begin
    /// A x /begin B y /end B z /end A", A gets Args x and z plus one child B with Arg y.
    /// </summary>
    private static Block BuildTree(List<Token> tokens)
    {
        var stack = new Stack<Block>();
        stack.Push(new Block("", 1));
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            // A quoted "/begin" is plain text; only bare directive words change nesting.
            bool directive = !t.Quoted && t.Text is "/begin" or "/end" or "/include";
            if (!directive) { stack.Peek().Args.Add(t); continue; }
            // Each directive consumes the next token as its name, whatever that token is.
            if (i + 1 >= tokens.Count) throw Error(t.Line, $"{t.Text} without a name");
            string name = tokens[++i].Text;
            if (t.Text == "/include")
            {
                // The included file is not read; the reader reports it like any block it skips.
                stack.Peek().Children.Add(new Block("/include " + name, t.Line));
            }
            else if (t.Text == "/begin")
            {
                var block = new Block(name, t.Line);
                stack.Peek().Children.Add(block);
                stack.Push(block);
            }
            else if (stack.Count == 1 || stack.Peek().Kind != name)
                throw Error(t.Line, stack.Count == 1 ? $"/end {name} without a /begin"
                    : $"/end {name} inside /begin {stack.Peek().Kind} (line {stack.Peek().Line})");
            else stack.Pop();
        }
        // The root is never closed, so a count above one means an open block remains; the
        // innermost is reported.
        if (stack.Count > 1) throw Error(stack.Peek().Line, $"/begin {stack.Peek().Kind} is never closed");
        return stack.Peek();
    }

    /// <summary>
    /// Indexes are 0-based but the message is 1-based, so a missing Arg(b, 4) reads "has no
    /// argument 5".
    /// </summary>
    private static Token Arg(Block b, int index) => index < b.Args.Count ? b.Args[index]
        : throw Error(b.Line, $"{b.Kind} has no argument {index + 1}");

    /// <summary>
    /// A 0x prefix is hexadecimal ("0x1F" gives 31); anything else is invariant-culture floating
    /// point, so "1.5e3" gives 1500 and "1,5" fails on any machine locale.
    /// </summary>
    private static double Num(Token t)
    {
        string s = t.Text;
        if (!t.Quoted && s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(s.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hex))
            return hex;
        if (!t.Quoted && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return d;
        throw Error(t.Line, $"'{s}' is not a number");
    }

    // Option keywords and how many values follow each (-1: a run of numbers). A keyword not listed
    // is skipped up to the next listed one. Axis-suffixed names are looked up under their _X form.
    private static readonly Dictionary<string, int> Arity = new()
    {
        ["BYTE_ORDER"] = 1, ["PHYS_UNIT"] = 1, ["FORMAT"] = 1, ["BIT_MASK"] = 1, ["COEFFS"] = 6,
        ["COEFFS_LINEAR"] = 2, ["FIX_AXIS_PAR"] = 3, ["FIX_AXIS_PAR_DIST"] = 3, ["AXIS_PTS_REF"] = 1,
        ["FNC_VALUES"] = 4, ["AXIS_PTS_X"] = 4, ["NO_AXIS_PTS_X"] = 2, ["FIX_NO_AXIS_PTS_X"] = 1,
        ["OFFSET_X"] = 2, ["SHIFT_OP_X"] = 2, ["DIST_OP_X"] = 2, ["SRC_ADDR_X"] = 2, ["RIP_ADDR_X"] = 2,
        ["RIP_ADDR_W"] = 2, ["NO_RESCALE_X"] = 2, ["AXIS_RESCALE_X"] = 5, ["IDENTIFICATION"] = 2,
        ["RESERVED"] = 2, ["STATIC_RECORD_LAYOUT"] = 0, ["STATIC_ADDRESS_OFFSETS"] = 0,
        ["ALIGNMENT_BYTE"] = 1, ["ALIGNMENT_WORD"] = 1, ["ALIGNMENT_LONG"] = 1, ["ALIGNMENT_INT64"] = 1,
        ["ALIGNMENT_FLOAT16_IEEE"] = 1, ["ALIGNMENT_FLOAT32_IEEE"] = 1, ["ALIGNMENT_FLOAT64_IEEE"] = 1,
        ["DATA_SIZE"] = 1, ["DEPOSIT"] = 1, ["S_REC_LAYOUT"] = 1, ["CALIBRATION_ACCESS"] = 1,
        ["COMPARISON_QUANTITY"] = 1, ["CURVE_AXIS_REF"] = 1, ["DISCRETE"] = 0, ["DISPLAY_IDENTIFIER"] = 1,
        ["ECU_ADDRESS_EXTENSION"] = 1, ["ENCODING"] = 1, ["EXTENDED_LIMITS"] = 2, ["GUARD_RAILS"] = 0,
        ["MATRIX_DIM"] = -1, ["MAX_GRAD"] = 1, ["MAX_REFRESH"] = 2, ["MODEL_LINK"] = 1, ["MONOTONY"] = 1,
        ["NUMBER"] = 1, ["READ_ONLY"] = 0, ["REF_MEMORY_SEGMENT"] = 1, ["STEP_SIZE"] = 1, ["SYMBOL_LINK"] = 2,
        ["COMPU_TAB_REF"] = 1, ["REF_UNIT"] = 1, ["STATUS_STRING_REF"] = 1,
    };

    /// <summary>
    /// Returns null for quoted text and unlisted words; a name ending _Y, _Z, _4 or _5 is looked up
    /// under its _X form, so AXIS_PTS_Y takes 4 values and SHIFT_OP_Z 2.
    /// </summary>
    private static int? ArityOf(Token t)
    {
        if (t.Quoted) return null;
        string k = t.Text.Length > 2 && t.Text[^2] == '_' && t.Text[^1] is 'Y' or 'Z' or '4' or '5' ? t.Text[..^1] + "X" : t.Text;
        return Arity.TryGetValue(k, out int n) ? n : null;
    }

    /// <summary>Splits the words after the positional arguments into options: the handled ones
    /// with their values, and the names of the others.</summary>
    private static (Dictionary<string, List<Token>> Found, List<string> Other) Options(Block b, int positional, params string[] handled)
    {
        var found = new Dictionary<string, List<Token>>();
        var other = new List<string>();
        var args = b.Args;
        // Each pass reads one keyword at i and moves i past its values: a listed keyword takes
        // exactly its count, erroring if the block ends first; a -1 keyword takes every following
        // token that parses as a number; an unlisted one takes everything up to the next listed
        // keyword. For BYTE_ORDER MSB_LAST FOO 1 2 FORMAT "%6.2" with BYTE_ORDER and FORMAT
        // handled, Found holds both with one value each and Other holds FOO.
        for (int i = positional; i < args.Count;)
        {
            var key = args[i++];
            int? arity = ArityOf(key);
            var values = new List<Token>();
            // arity is nullable: for an unlisted keyword both comparisons are false and the last
            // branch runs.
            if (arity >= 0)
                for (int k = 0; k < arity; k++)
                    values.Add(i < args.Count ? args[i++] : throw Error(key.Line, $"{key.Text} needs {arity} values"));
            else if (arity == -1)
                while (i < args.Count && double.TryParse(args[i].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) i++;
            else
                while (i < args.Count && ArityOf(args[i]) == null) i++;
            // A handled keyword given twice keeps its last values; -1 keywords never keep values,
            // as the loop only skips them.
            if (handled.Contains(key.Text)) found[key.Text] = values;
            else other.Add(key.Text);
        }
        return (found, other);
    }

    /// <summary>
    /// Empty quoted strings become null, so a unit or comment given as "" counts as absent.
    /// </summary>
    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

    /// <summary>Raised for a map or axis the parser cannot read; it becomes an import note.</summary>
    private sealed class SkipException(string message) : Exception(message);

    /// <summary>
    /// Callers turn the SkipException into a warning with big-endian kept, or into a skipped map or
    /// axis.
    /// </summary>
    private static ByteOrder ParseOrder(string token) => token switch
    {
        "MSB_FIRST" => ByteOrder.BigEndian,
        "MSB_LAST" => ByteOrder.LittleEndian,
        _ => throw new SkipException($"BYTE_ORDER {token} is not supported"),
    };

    // --- module reader ------------------------------------------------------------------

    private sealed record RecordLayout(ValueType? FncType, string? FncMode, ValueType? AxisType, string? Problem);

    /// <summary>
    /// Filled during one Read call; ReadAxisPts, ReadAxis and ReadCharacteristic resolve names
    /// through tables that Read populates before calling them.
    /// </summary>
    private sealed class Reader
    {
        // Warnings name a single map, axis or assumption; notes are counted by text.
        private readonly List<string> _warnings = new();
        /// <summary>
        /// Counts each note text, so a keyword skipped in many blocks yields one line with a count.
        /// </summary>
        private readonly Dictionary<string, int> _notes = new();
        /// <summary>
        /// Raw COMPU_METHOD blocks; each is parsed only when Conversion first asks for it, then
        /// cached in _conversions with the reason it was unusable, if any.
        /// </summary>
        private readonly Dictionary<string, Block> _compu = new(StringComparer.Ordinal);
        private readonly Dictionary<string, (ValueConversion? Value, string? Why)> _conversions = new(StringComparer.Ordinal);
        /// <summary>
        /// Layouts are parsed eagerly; one with a Problem is still stored, so only the maps using
        /// it fail, each with the layout's message.
        /// </summary>
        private readonly Dictionary<string, RecordLayout> _layouts = new(StringComparer.Ordinal);
        /// <summary>
        /// A failed AXIS_PTS is kept with its message so that a COM_AXIS referring to it can report
        /// why.
        /// </summary>
        private readonly Dictionary<string, (MapAxis? Axis, string? Problem)> _axisPts = new(StringComparer.Ordinal);
        /// <summary>
        /// Big-endian until MOD_COMMON names another order; it is the default for every axis and
        /// map without its own BYTE_ORDER.
        /// </summary>
        private ByteOrder _order = ByteOrder.BigEndian;

        /// <summary>
        /// GetValueOrDefault gives 0 for a new text, so the first call stores 1.
        /// </summary>
        private void Note(string text) => _notes[text] = _notes.GetValueOrDefault(text) + 1;

        /// <summary>
        /// Produces notes such as "CHARACTERISTIC option EXTENDED_LIMITS ignored" for unhandled
        /// options and child blocks not listed in handledBlocks.
        /// </summary>
        private void NoteOthers(Block b, IEnumerable<string> options, params string[] handledBlocks)
        {
            foreach (var o in options) Note($"{b.Kind} option {o} ignored");
            foreach (var c in b.Children.Where(c => !handledBlocks.Contains(c.Kind))) Note($"{c.Kind} in {b.Kind} ignored");
        }

        public CalibrationDefinition Read(Block root)
        {
            // Anything beside PROJECT at top level, /include entries included, is only counted.
            foreach (var b in root.Children.Where(b => b.Kind != "PROJECT")) Note($"{b.Kind} not imported");
            var projects = root.Children.Where(b => b.Kind == "PROJECT").ToList();
            foreach (var p in projects)
                foreach (var b in p.Children.Where(b => b.Kind != "MODULE")) Note($"{b.Kind} not imported");
            // MODULEs from all PROJECTs are collected in file order.
            var modules = projects.SelectMany(p => p.Children).Where(b => b.Kind == "MODULE").ToList();
            if (modules.Count == 0) throw new InvalidDataException("No /begin MODULE block found.");
            var module = modules[0];
            if (modules.Count > 1) _warnings.Add($"Only MODULE {Arg(module, 0).Text} imported; {modules.Count - 1} more module(s) ignored");

            var handled = new[] { "MOD_COMMON", "COMPU_METHOD", "RECORD_LAYOUT", "AXIS_PTS", "CHARACTERISTIC" };
            foreach (var b in module.Children.Where(b => !handled.Contains(b.Kind))) Note($"{b.Kind} not imported");

            // The order of these passes matters: MOD_COMMON sets _order before any axis or map
            // reads it, and layouts, methods and AXIS_PTS are all in place before the
            // CHARACTERISTIC loop looks them up. TryAdd keeps the first block of each name.
            ReadModCommon(module.Children.FirstOrDefault(b => b.Kind == "MOD_COMMON"));
            foreach (var b in module.Children.Where(b => b.Kind == "COMPU_METHOD"))
                _compu.TryAdd(Arg(b, 0).Text, b);
            foreach (var b in module.Children.Where(b => b.Kind == "RECORD_LAYOUT"))
                _layouts.TryAdd(Arg(b, 0).Text, ReadLayout(b));
            foreach (var b in module.Children.Where(b => b.Kind == "AXIS_PTS"))
            {
                string name = Arg(b, 0).Text;
                // A failed AXIS_PTS raises no warning here; its message surfaces only if a
                // characteristic refers to it.
                try { _axisPts.TryAdd(name, (ReadAxisPts(b), null)); }
                catch (Exception ex) when (ex is SkipException or InvalidDataException) { _axisPts.TryAdd(name, (null, ex.Message)); }
            }

            var maps = new List<MapDefinition>();
            foreach (var b in module.Children.Where(b => b.Kind == "CHARACTERISTIC"))
            {
                // A failing map is left out with a warning and the loop continues; other exception
                // types are not caught.
                try { maps.Add(ReadCharacteristic(b)); }
                catch (Exception ex) when (ex is SkipException or InvalidDataException)
                {
                    // A CHARACTERISTIC without arguments is identified by its line.
                    string name = b.Args.Count > 0 ? b.Args[0].Text : $"CHARACTERISTIC at line {b.Line}";
                    _warnings.Add($"{name}: {ex.Message}; not imported");
                }
            }

            // Warnings come first in the order they arose, then notes, with a count suffix when a
            // text occurred more than once, e.g. "IF_DATA not imported (12×)".
            var notes = _warnings.Concat(_notes.Select(n => n.Value == 1 ? n.Key : $"{n.Key} ({n.Value}×)")).ToList();
            return new CalibrationDefinition(Arg(module, 0).Text, _order, maps, notes);
        }

        /// <summary>
        /// A missing block, missing BYTE_ORDER or unknown order leaves big-endian and adds a
        /// warning saying so; options start after the block's one comment argument.
        /// </summary>
        private void ReadModCommon(Block? b)
        {
            if (b == null) { _warnings.Add("No MOD_COMMON; big-endian assumed"); return; }
            var (opts, other) = Options(b, 1, "BYTE_ORDER");
            NoteOthers(b, other);
            if (!opts.TryGetValue("BYTE_ORDER", out var order)) { _warnings.Add("MOD_COMMON names no BYTE_ORDER; big-endian assumed"); return; }
            try { _order = ParseOrder(order[0].Text); }
            catch (SkipException ex) { _warnings.Add(ex.Message + "; big-endian assumed"); }
        }

        /// <summary>
        /// Reduces a RECORD_LAYOUT to the FNC_VALUES type and index mode and the AXIS_PTS_X type.
        /// ALIGNMENT_ and STATIC_ options are only noted; any other element, such as NO_AXIS_PTS_X,
        /// makes the layout unusable. Problem keeps the first reason found.
        /// </summary>
        private RecordLayout ReadLayout(Block b)
        {
            var (opts, other) = Options(b, 1, "FNC_VALUES", "AXIS_PTS_X");
            NoteOthers(b, other.Where(o => o.StartsWith("ALIGNMENT_") || o.StartsWith("STATIC_")));
            string? problem = other.Where(o => !o.StartsWith("ALIGNMENT_") && !o.StartsWith("STATIC_"))
                .Select(o => $"record layout {Arg(b, 0).Text} holds {o}, which is not supported").FirstOrDefault();

            // v[1] is the datatype and v[3] the addressing; only DIRECT addressing is accepted,
            // and an unknown datatype gives null.
            ValueType? TypeOf(List<Token> v, string addressing)
            {
                if (v[3].Text != addressing) problem ??= $"record layout {Arg(b, 0).Text} addressing {v[3].Text} is not supported";
                if (ValueTypeExtensions.TryParseA2l(v[1].Text, out var t)) return t;
                problem ??= $"record layout {Arg(b, 0).Text} type {v[1].Text} is not supported";
                return null;
            }

            ValueType? fnc = null, axis = null;
            string? mode = null;
            if (opts.TryGetValue("FNC_VALUES", out var f)) { fnc = TypeOf(f, "DIRECT"); mode = f[2].Text; }
            if (opts.TryGetValue("AXIS_PTS_X", out var a))
            {
                axis = TypeOf(a, "DIRECT");
                // Axis points must be stored in increasing index order.
                if (a[2].Text != "INDEX_INCR") problem ??= $"record layout {Arg(b, 0).Text} axis order {a[2].Text} is not supported";
            }
            return new RecordLayout(fnc, mode, axis, problem);
        }

        /// <summary>The named COMPU_METHOD as a linear conversion; one it cannot express gives
        /// identity (raw values) and a warning naming <paramref name="owner"/>.</summary>
        private ValueConversion Conversion(string name, string owner)
        {
            // NO_COMPU_METHOD gives raw values without a warning. Otherwise a method is parsed
            // once per name, but the warning is added for every owner that uses an unusable one;
            // an unknown name reads "not found".
            if (name == "NO_COMPU_METHOD") return ValueConversion.Identity;
            if (!_conversions.TryGetValue(name, out var found))
                _conversions[name] = found = _compu.TryGetValue(name, out var b) ? ReadCompuMethod(b) : (null, "not found");
            if (found.Value != null) return found.Value;
            _warnings.Add($"{owner}: COMPU_METHOD {name} {found.Why}; shown as raw values");
            return ValueConversion.Identity;
        }

        /// <summary>
        /// Returns a conversion with no reason, or null with the reason phrase Conversion appends
        /// to its warning; a method such as TAB_VERB gives "is TAB_VERB, which is not supported".
        /// </summary>
        private (ValueConversion? Value, string? Why) ReadCompuMethod(Block b)
        {
            // Name LongIdentifier ConversionType Format Unit
            string type = Arg(b, 2).Text;
            // Format and unit are positional, so a block lacking either throws through Arg and
            // fails the map or axis being read.
            string format = Arg(b, 3).Text;
            string? unit = NullIfEmpty(Arg(b, 4).Text);
            var (opts, other) = Options(b, 5, "COEFFS", "COEFFS_LINEAR");
            NoteOthers(b, other);
            // LINEAR and RAT_FUNC match only when their coefficient option is present; otherwise
            // they fall through to null.
            ValueConversion? result = type switch
            {
                "IDENTICAL" => new ValueConversion(1, 0, unit, format),
                "LINEAR" when opts.TryGetValue("COEFFS_LINEAR", out var l) =>
                    ValueConversion.FromLinear(Num(l[0]), Num(l[1]), unit, format),
                "RAT_FUNC" when opts.TryGetValue("COEFFS", out var c) =>
                    ValueConversion.FromRatFunc(Num(c[0]), Num(c[1]), Num(c[2]), Num(c[3]), Num(c[4]), Num(c[5]), unit, format),
                _ => null,
            };
            // Reasons are chosen from type and options; RAT_FUNC with COEFFS but a null result
            // reads "is a non-linear RAT_FUNC".
            return (result, type switch
            {
                _ when result != null => null,
                "LINEAR" => "has no COEFFS_LINEAR",
                "RAT_FUNC" when opts.ContainsKey("COEFFS") => "is a non-linear RAT_FUNC",
                "RAT_FUNC" => "has no COEFFS",
                _ => $"is {type}, which is not supported",
            });
        }

        private RecordLayout Layout(string name) =>
            _layouts.TryGetValue(name, out var l) ? l : throw new SkipException($"RECORD_LAYOUT {name} not found");

        /// <summary>
        /// Address comes from argument 2, point count from MaxAxisPoints (argument 7) and element
        /// type from the layout's AXIS_PTS_X; PHYS_UNIT and BYTE_ORDER, when given, override the
        /// conversion's unit and the module order.
        /// </summary>
        private MapAxis ReadAxisPts(Block b)
        {
            // Name LongIdentifier Address InputQuantity Deposit MaxDiff Conversion MaxAxisPoints LowerLimit UpperLimit
            string name = Arg(b, 0).Text;
            // Argument 4 names the record layout.
            var layout = Layout(Arg(b, 4).Text);
            if (layout.Problem != null) throw new SkipException(layout.Problem);
            if (layout.AxisType is not { } type) throw new SkipException($"RECORD_LAYOUT {Arg(b, 4).Text} has no AXIS_PTS_X");
            var (opts, other) = Options(b, 10, "BYTE_ORDER", "PHYS_UNIT");
            NoteOthers(b, other);
            // Conversion warnings here name the AXIS_PTS, not the maps that share it.
            var conv = Conversion(Arg(b, 6).Text, name);
            return new MapAxis
            {
                Name = name,
                Unit = opts.TryGetValue("PHYS_UNIT", out var u) ? NullIfEmpty(u[0].Text) : conv.Unit,
                Count = (int)Num(Arg(b, 7)),
                Address = (long)Num(Arg(b, 2)),
                ValueType = type,
                Conversion = conv,
                ByteOrder = opts.TryGetValue("BYTE_ORDER", out var o) ? ParseOrder(o[0].Text) : _order,
            };
        }

        /// <summary>
        /// COM_AXIS returns the shared axis read earlier from AXIS_PTS, FIX_AXIS computes its
        /// points here, and any other attribute skips the map. fallbackName names an axis whose
        /// input quantity is NO_INPUT_QUANTITY.
        /// </summary>
        private MapAxis ReadAxis(Block d, string fallbackName, string owner)
        {
            // Attribute InputQuantity Conversion MaxAxisPoints LowerLimit UpperLimit
            string attribute = Arg(d, 0).Text;
            string input = Arg(d, 1).Text;
            var (opts, other) = Options(d, 6, "FIX_AXIS_PAR", "FIX_AXIS_PAR_DIST", "AXIS_PTS_REF", "PHYS_UNIT");
            NoteOthers(d, other);
            if (attribute == "COM_AXIS")
            {
                if (!opts.TryGetValue("AXIS_PTS_REF", out var r)) throw new SkipException("COM_AXIS has no AXIS_PTS_REF");
                if (!_axisPts.TryGetValue(r[0].Text, out var pts)) throw new SkipException($"AXIS_PTS {r[0].Text} not found");
                // A failed AXIS_PTS passes its stored message on, so the map's warning says why
                // the shared axis was unusable.
                return pts.Axis ?? throw new SkipException($"AXIS_PTS {r[0].Text}: {pts.Problem}");
            }
            if (attribute != "FIX_AXIS") throw new SkipException($"{attribute} is not supported");

            // Fixed axis points are raw values: offset + i·2^shift or offset + i·distance.
            double offset, step;
            int count;
            // FIX_AXIS_PAR gives offset, shift and count, with step 2^shift: 0 4 5 gives raw 0,
            // 16, 32, 48, 64. FIX_AXIS_PAR_DIST gives offset, distance and count: 100 50 3 gives
            // 100, 150, 200. If both are present, FIX_AXIS_PAR is used.
            if (opts.TryGetValue("FIX_AXIS_PAR", out var p))
                (offset, step, count) = (Num(p[0]), Math.Pow(2, Num(p[1])), (int)Num(p[2]));
            else if (opts.TryGetValue("FIX_AXIS_PAR_DIST", out var q))
                (offset, step, count) = (Num(q[0]), Num(q[1]), (int)Num(q[2]));
            else throw new SkipException("FIX_AXIS without FIX_AXIS_PAR or FIX_AXIS_PAR_DIST is not supported");
            var conv = Conversion(Arg(d, 2).Text, owner);
            // Each raw point is converted before it is stored; the count comes from the option's
            // third value, not from MaxAxisPoints.
            var values = Enumerable.Range(0, count).Select(i => conv.RawToPhysical(offset + i * step)).ToArray();
            string? unit = opts.TryGetValue("PHYS_UNIT", out var u) ? NullIfEmpty(u[0].Text) : conv.Unit;
            return MapAxis.Fixed(input == "NO_INPUT_QUANTITY" ? fallbackName : input, values, unit);
        }

        /// <summary>
        /// Checks run in this order: type, layout, index mode, options, axis count, axes,
        /// conversion; the first failure gives the warning text.
        /// </summary>
        private MapDefinition ReadCharacteristic(Block b)
        {
            // Name LongIdentifier Type Address Deposit MaxDiff Conversion LowerLimit UpperLimit
            string name = Arg(b, 0).Text;
            string type = Arg(b, 2).Text;
            var kind = type switch
            {
                "VALUE" => MapKind.Scalar,
                "CURVE" => MapKind.Curve,
                "MAP" => MapKind.Map,
                _ => throw new SkipException($"type {type} is not supported"),
            };
            var layout = Layout(Arg(b, 4).Text);
            if (layout.Problem != null) throw new SkipException(layout.Problem);
            if (layout.FncType is not { } valueType) throw new SkipException($"RECORD_LAYOUT {Arg(b, 4).Text} has no FNC_VALUES");
            // COLUMN_DIR stores a column (one X point, every Y) after another; ROW_DIR a row at a time.
            var cells = layout.FncMode switch
            {
                "COLUMN_DIR" => MapLayout.ColumnMajor,
                "ROW_DIR" => MapLayout.RowMajor,
                _ when kind == MapKind.Scalar => MapLayout.RowMajor,
                var m => throw new SkipException($"index mode {m} is not supported"),
            };

            // Options start after the nine positional arguments; AXIS_DESCR children are expected
            // and not noted as ignored.
            var (opts, other) = Options(b, 9, "BYTE_ORDER", "PHYS_UNIT", "FORMAT", "BIT_MASK");
            NoteOthers(b, other, "AXIS_DESCR");
            if (opts.ContainsKey("BIT_MASK")) throw new SkipException("BIT_MASK is not supported");
            var descriptors = b.Children.Where(c => c.Kind == "AXIS_DESCR").ToList();
            // VALUE needs no AXIS_DESCR, CURVE one and MAP two; a MAP with one gives "MAP with 1
            // AXIS_DESCR".
            int needed = kind switch { MapKind.Scalar => 0, MapKind.Curve => 1, _ => 2 };
            if (descriptors.Count != needed) throw new SkipException($"{type} with {descriptors.Count} AXIS_DESCR");

            // The first descriptor is X and the second Y; either failing skips the whole map.
            var x = needed > 0 ? ReadAxis(descriptors[0], "X", name) : null;
            var y = needed > 1 ? ReadAxis(descriptors[1], "Y", name) : null;
            var conv = Conversion(Arg(b, 6).Text, name);
            // with makes a copy, so FORMAT changes only this map's conversion, not the cached one
            // other maps share.
            if (opts.TryGetValue("FORMAT", out var f)) conv = conv with { Format = f[0].Text };
            // Limits (arguments 7 and 8) become the display range, and PHYS_UNIT overrides the
            // conversion's unit for this map only.
            return new MapDefinition
            {
                Name = name,
                Comment = NullIfEmpty(Arg(b, 1).Text),
                Kind = kind,
                Address = (long)Num(Arg(b, 3)),
                ValueType = valueType,
                Conversion = conv,
                ByteOrder = opts.TryGetValue("BYTE_ORDER", out var o) ? ParseOrder(o[0].Text) : _order,
                Layout = cells,
                Unit = opts.TryGetValue("PHYS_UNIT", out var u) ? NullIfEmpty(u[0].Text) : conv.Unit,
                DisplayMin = Num(Arg(b, 7)),
                DisplayMax = Num(Arg(b, 8)),
                XAxis = x,
                YAxis = y,
            };
        }
    }
}
