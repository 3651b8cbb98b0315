/*
 * Keeps a catalog of widget kinds with their allowed sizes and options, and stores the user's
 * layout in Settings.Data["widgets"] as a JSON array of text lines shaped like "id size
 * key=value;key=value". Every edit follows one path: Entries parses the stored lines, or yields
 * the Default layout when none is stored. The method then changes that list, SetEntries validates,
 * formats and saves it, and Notify raises Changed. Density and gap are separate settings mapped to
 * numeric sizes, and Pack places a sequence of sizes on a column grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace ModLaunch.Core;

public static class Widgets
{
    /// <summary>
    /// Type is "choice", "game", "toggle" or "text" as used here; Choices is checked only for
    /// "choice", and Default is what Entry.Get falls back to and what Format leaves out.
    /// </summary>
    public sealed record Opt(string Key, string Type, string Default, string[] Choices);

    /// <summary>
    /// Sizes lists base sizes; the first element is the fallback whenever a requested size is
    /// missing or not allowed.
    /// </summary>
    public sealed record Kind(string Id, string Icon, string[] Sizes, Opt[] Options);

    public sealed record Entry(string Id, string Size, IReadOnlyDictionary<string, string> Opts)
    {
        public string Get(string key)
        {
            // The stored value wins, then the default from OptionsOf, so Look options such as
            // "style" resolve too, then an empty string for an unknown kind or key. For example, a
            // note without "tint" returns "auto".
            if (Opts.TryGetValue(key, out string value)) return value;
            Kind kind = Find(Id);
            if (kind == null) return "";
            return OptionsOf(kind).FirstOrDefault(o => o.Key == key)?.Default ?? "";
        }
    }

    static Opt Choice(string key, string def, params string[] choices) => new Opt(key, "choice", def, choices);
    /// <summary>
    /// Every game picker uses the fixed key "game" with no choices, so Parse accepts any value for
    /// it.
    /// </summary>
    static Opt Game(string def = "") => new Opt("game", "game", def, Array.Empty<string>());
    /// <summary>
    /// Toggle state is kept as the strings "1" and "0".
    /// </summary>
    static Opt Toggle(string key, bool on) => new Opt(key, "toggle", on ? "1" : "0", Array.Empty<string>());

    public static readonly string[] Tints = { "auto", "blue", "violet", "green", "orange", "pink", "red", "cyan", "yellow", "mint", "mono" };
    /// <summary>
    /// Shared by several kinds and by Look, so OptionsOf sees one "tint" key and lists it once.
    /// </summary>
    static readonly Opt Tint = Choice("tint", "auto", Tints);

    /// <summary>
    /// Appended to every kind's own options by OptionsOf; a kind that declares the same key keeps
    /// its own version.
    /// </summary>
    public static readonly Opt[] Look =
    {
        Choice("style", "solid", "solid", "glass", "tinted", "outline", "clear"),
        Tint,
        Choice("corner", "auto", "auto", "round", "soft", "square"),
        Choice("opacity", "100", "100", "90", "75", "60"),
        Toggle("caption", true),
        new Opt("label", "text", "", Array.Empty<string>())
    };

    /// <summary>
    /// This order fixes the order of SizesOf and so the cycle Resize walks; "t", "w" and "xl" are
    /// extended sizes that Base maps to "s", "m" and "l".
    /// </summary>
    public static readonly string[] AllSizes = { "s", "m", "l", "t", "w", "xl" };
    public static readonly string[] Densities = { "compact", "normal", "roomy" };
    public static readonly string[] Gaps = { "tight", "normal", "wide" };

    /// <summary>
    /// Kinds also accept the extended sizes derived through Base, e.g. streak allows "s" and "t",
    /// and tip allows "m" and "w".
    /// </summary>
    public static readonly Kind[] Catalog =
    {
        new Kind("continue", "Play", new[] { "m", "l" }, new[] { Game() }),
        new Kind("game", "Gamepad", new[] { "s", "m", "l" }, new[] { Game() }),
        new Kind("clock", "Clock", new[] { "s", "m" }, new[] { Toggle("h12", false), Toggle("date", true), Tint }),
        new Kind("note", "Edit", new[] { "s", "m", "l" }, new[] { new Opt("text", "text", "", Array.Empty<string>()), Tint }),
        new Kind("steam", "Layers", new[] { "m", "l" }, new[] { Choice("sort", "recent", "recent", "name", "size") }),
        new Kind("level", "Trophy", new[] { "s", "m" }, new[] { Tint }),
        new Kind("rewards", "Trophy", new[] { "m", "l" }, new[] { Tint }),
        new Kind("autopilot", "Wand", new[] { "s", "m" }, new[] { Game() }),
        new Kind("friends", "Users", new[] { "m", "l" }, Array.Empty<Opt>()),
        new Kind("tip", "Sparkles", new[] { "m" }, Array.Empty<Opt>()),
        new Kind("playtime", "Chart", new[] { "s", "m" }, new[] { Game(), Tint }),
        new Kind("builds", "Hourglass", new[] { "s", "m" }, new[] { Tint }),
        new Kind("downloads", "Download", new[] { "m", "l" }, Array.Empty<Opt>()),
        new Kind("library", "Grid", new[] { "m", "l" }, new[] { Choice("sort", "recent", "recent", "name", "hours") }),
        new Kind("attention", "Bell", new[] { "s", "m" }, Array.Empty<Opt>()),
        new Kind("streak", "Flame", new[] { "s" }, new[] { Tint }),
        new Kind("random", "Shuffle", new[] { "s", "m" }, new[] { Choice("from", "mine", "mine", "steam", "all") })
    };

    /// <summary>
    /// Used when no "widgets" array is stored; Entries builds it with empty options and does not
    /// save it.
    /// </summary>
    public static readonly (string, string)[] Default =
    {
        ("continue", "m"), ("builds", "s"), ("playtime", "s"), ("rewards", "w"),
        ("attention", "s"), ("friends", "m"), ("autopilot", "s"), ("downloads", "m")
    };

    static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();

    /// <summary>
    /// The kind's options come first, then Look options whose key the kind doesn't use; for clock
    /// that gives h12, date, tint, style, corner, opacity, caption, label.
    /// </summary>
    public static IEnumerable<Opt> OptionsOf(Kind k) =>
        k.Options.Concat(Look.Where(o => k.Options.All(x => x.Key != o.Key)));

    /// <summary>
    /// Any other string, including an unknown one, comes back unchanged.
    /// </summary>
    public static string Base(string size) => size switch
    {
        "t" => "s",
        "w" => "m",
        "xl" => "l",
        _ => size
    };

    /// <summary>
    /// A size is allowed when its base size is declared: clock declares s and m and gets s, m, t,
    /// w; continue declares m and l and gets m, l, w, xl.
    /// </summary>
    public static IEnumerable<string> SizesOf(Kind k) => AllSizes.Where(z => k.Sizes.Contains(Base(z)));

    public static string Density
    {
        get
        {
            string value = Settings.Data.Str("widgetCell");
            // Missing or unrecognised stored values read as "normal", so CellSize only ever sees a
            // known density.
            return value == null || !Densities.Contains(value) ? "normal" : value;
        }
    }

    public static string Gap
    {
        get
        {
            string value = Settings.Data.Str("widgetGap");
            return value == null || !Gaps.Contains(value) ? "normal" : value;
        }
    }

    public static double CellSize => Density switch
    {
        "compact" => 140,
        "roomy" => 212,
        _ => 172
    };

    public static double GapSize => Gap switch
    {
        "tight" => 8,
        "wide" => 22,
        _ => 14
    };

    public static void SetGrid(string density, string gap)
    {
        // Null or invalid arguments leave that setting as it was, yet settings are still saved and
        // Changed still raised.
        if (density != null && Densities.Contains(density))
            Settings.Data["widgetCell"] = density;
        if (gap != null && Gaps.Contains(gap))
            Settings.Data["widgetGap"] = gap;
        Settings.Save();
        Notify();
    }

    public static void EnsureRoad()
    {
        // The flag is set before anything else, so later calls return here whatever happens below.
        if (Settings.Data.Bool("v16road", false)) return;
        Settings.Data["v16road"] = true;
        // Only an explicitly stored layout is touched; the Default layout already contains
        // rewards.
        if (Settings.Data["widgets"] is JsonArray && Entries().All(e => e.Id != "rewards"))
        {
            // Inserts at position 3, or at the end of a shorter list. Add saves through
            // SetEntries, which also persists the flag, and raises Changed, so the Save below is
            // skipped.
            Add("rewards", "w", Math.Min(3, Entries().Count));
            return;
        }
        Settings.Save();
    }

    public static Kind Find(string id) => Catalog.FirstOrDefault(k => k.Id == id);

    /// <summary>
    /// Returns (columns, rows) occupied; "s" and any unknown string take one cell.
    /// </summary>
    public static (int, int) Cells(string size) => size switch
    {
        "l" => (2, 2),
        "m" => (2, 1),
        "t" => (1, 2),
        "w" => (3, 1),
        "xl" => (4, 2),
        _ => (1, 1)
    };

    public static Entry Parse(string line)
    {
        // At most three parts: id, size, and the rest as the option string. Runs of spaces between
        // them are ignored.
        string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        Kind kind = Find(parts[0]);
        if (kind == null) return null;
        // A missing or disallowed size falls back to the first declared size, e.g. "clock xl"
        // becomes "s".
        string size = parts.Length > 1 && SizesOf(kind).Contains(parts[1]) ? parts[1] : kind.Sizes[0];
        var opts = new Dictionary<string, string>();
        if (parts.Length > 2)
        {
            // Each pair splits at its first '=' and its value is unescaped afterwards, so escaped
            // ';' inside values survives. Pairs without '=' and keys the kind doesn't offer are
            // skipped, and a repeated key keeps its last value.
            foreach (string pair in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=', 2);
                if (kv.Length != 2) continue;
                Opt opt = OptionsOf(kind).FirstOrDefault(o => o.Key == kv[0]);
                if (opt == null) continue;
                string value = Uri.UnescapeDataString(kv[1]);
                // Choice values outside the list are dropped so Get falls back to the default;
                // text is cut to 400 characters; toggle and game values are kept as given.
                if (opt.Type == "choice" && !opt.Choices.Contains(value)) continue;
                if (opt.Type == "text" && value.Length > 400) value = value.Substring(0, 400);
                opts[opt.Key] = value;
            }
        }
        return new Entry(kind.Id, size, opts);
    }

    public static string Format(Entry e)
    {
        Kind kind = Find(e.Id);
        // Only options whose value differs from the default are written, in OptionsOf order, and
        // keys the kind doesn't offer are dropped. Escaping keeps spaces, ';', '=' and newlines
        // out of the raw line.
        string opts = string.Join(";", OptionsOf(kind)
            .Where(o => e.Opts.TryGetValue(o.Key, out string v) && v != o.Default)
            .Select(o => o.Key + "=" + Uri.EscapeDataString(e.Opts[o.Key])));
        // With no non-default option the line is just "id size", e.g. "clock t".
        return opts.Length > 0 ? $"{e.Id} {e.Size} {opts}" : e.Id + " " + e.Size;
    }

    public static List<Entry> Entries()
    {
        if (Settings.Data["widgets"] is not JsonArray arr)
            return Default.Select(d => new Entry(d.Item1, d.Item2, None)).ToList();
        // Null nodes and lines naming unknown kinds parse to null and are removed by OfType.
        return arr.Select(n => Parse(n?.ToString() ?? "")).OfType<Entry>().ToList();
    }

    public static List<(string, string)> Layout() => Entries().Select(e => (e.Id, e.Size)).ToList();

    public static void SetEntries(IEnumerable<Entry> layout)
    {
        var arr = new JsonArray();
        // Keeps at most the first 24 entries, skips unknown kinds and swaps disallowed sizes for
        // the first declared one. It doesn't raise Changed; the edit methods call Notify
        // themselves.
        foreach (Entry entry in layout.Take(24))
        {
            Kind kind = Find(entry.Id);
            if (kind == null) continue;
            string size = SizesOf(kind).Contains(entry.Size) ? entry.Size : kind.Sizes[0];
            arr.Add(JsonValue.Create(Format(entry with { Size = size })));
        }
        Settings.Data["widgets"] = arr;
        Settings.Save();
    }

    /// <summary>
    /// Takes (id, size) pairs only, so every stored option is discarded.
    /// </summary>
    public static void Set(IEnumerable<(string, string)> layout) =>
        SetEntries(layout.Select(l => new Entry(l.Item1, l.Item2, None)));

    public static void Add(string id, string size = null, int at = -1, IReadOnlyDictionary<string, string> opts = null)
    {
        Kind kind = Find(id);
        if (kind == null) return;
        List<Entry> list = Entries();
        // A layout already holding 24 entries is left unchanged.
        if (list.Count >= 24) return;
        var entry = new Entry(id, size != null && SizesOf(kind).Contains(size) ? size : kind.Sizes[0], opts ?? None);
        // A negative or too-large position appends instead.
        if (at >= 0 && at <= list.Count) list.Insert(at, entry);
        else list.Add(entry);
        SetEntries(list);
        Notify();
    }

    public static void Update(int index, string size, IReadOnlyDictionary<string, string> opts)
    {
        List<Entry> list = Entries();
        if (index < 0 || index >= list.Count) return;
        // Size and options are taken as given; SetEntries then replaces a disallowed size and
        // Format drops unknown keys and default values.
        list[index] = list[index] with { Size = size, Opts = opts };
        SetEntries(list);
        Notify();
    }

    public static void SetSize(int index, string size)
    {
        List<Entry> list = Entries();
        if (index < 0 || index >= list.Count) return;
        Kind kind = Find(list[index].Id);
        // Unlike Update, a disallowed size is rejected rather than replaced.
        if (kind == null || !SizesOf(kind).Contains(size)) return;
        list[index] = list[index] with { Size = size };
        SetEntries(list);
        Notify();
    }

    public static void Remove(int index)
    {
        List<Entry> list = Entries();
        if (index < 0 || index >= list.Count) return;
        list.RemoveAt(index);
        SetEntries(list);
        Notify();
    }

    public static void Resize(int index)
    {
        List<Entry> list = Entries();
        if (index < 0 || index >= list.Count) return;
        Kind kind = Find(list[index].Id);
        if (kind == null) return;
        List<string> sizes = SizesOf(kind).ToList();
        // A size not in the list gives -1, so the step lands on the first size. For clock the
        // cycle is s, m, t, w, then back to s.
        int current = sizes.IndexOf(list[index].Size);
        list[index] = list[index] with { Size = sizes[(current + 1) % sizes.Count] };
        SetEntries(list);
        Notify();
    }

    public static void Move(int index, int delta)
    {
        List<Entry> list = Entries();
        int target = index + delta;
        // Both positions must lie inside the list, or nothing changes.
        if (index < 0 || index >= list.Count || target < 0 || target >= list.Count) return;
        (list[index], list[target]) = (list[target], list[index]);
        SetEntries(list);
        Notify();
    }

    public static void MoveTo(int from, int to)
    {
        List<Entry> list = Entries();
        // Remove-then-insert shifts the entries between from and to by one place, whereas Move
        // swaps two.
        if (from < 0 || from >= list.Count || to < 0 || to >= list.Count || from == to) return;
        Entry entry = list[from];
        list.RemoveAt(from);
        list.Insert(to, entry);
        SetEntries(list);
        Notify();
    }

    public static void Duplicate(int index)
    {
        List<Entry> list = Entries();
        // Duplicating respects the 24-entry cap, and the copy goes right after the original.
        if (index < 0 || index >= list.Count || list.Count >= 24) return;
        list.Insert(index + 1, list[index]);
        SetEntries(list);
        Notify();
    }

    public static void ApplyLookToAll(IReadOnlyDictionary<string, string> opts)
    {
        // Only these four keys are synced; caption and label stay per widget.
        string[] keys = { "style", "tint", "corner", "opacity" };
        SetEntries(Entries().Select(e =>
        {
            var merged = new Dictionary<string, string>(e.Opts);
            foreach (string key in keys)
            {
                // A key absent from opts is removed, so each widget falls back to that option's
                // default.
                if (opts.TryGetValue(key, out string value)) merged[key] = value;
                else merged.Remove(key);
            }
            return e with { Opts = merged };
        }).ToList());
        Notify();
    }

    public static void Reset()
    {
        // Without these keys Entries returns the Default layout and Density and Gap read "normal".
        Settings.Data.Remove("widgets");
        Settings.Data.Remove("widgetCell");
        Settings.Data.Remove("widgetGap");
        Settings.Save();
        Notify();
    }

    public static event Action Changed;

    public static void Notify() => Changed?.Invoke();

    /// <summary>
    /// First-fit placement. Each size, in order, is tried at every row from the top and every
    /// column from the left, and it takes the first spot where its whole block is free. Since each
    /// search restarts at row 0, a later small item can fill a hole above earlier ones. Returns the
    /// top-left (column, row) for each size, in input order.
    /// </summary>
    public static List<(int, int)> Pack(IReadOnlyList<string> sizes, int columns)
    {
        var taken = new HashSet<(int, int)>();
        var result = new List<(int, int)>();
        foreach (string size in sizes)
        {
            (int w, int h) = Cells(size);
            // Blocks wider than the grid are clamped so a spot always exists; height needs no
            // clamp because rows are unbounded.
            w = Math.Min(w, columns);
            for (int row = 0; ; row++)
            {
                bool placed = false;
                for (int col = 0; col + w <= columns; col++)
                {
                    bool free = true;
                    for (int x = 0; x < w && free; x++)
                        for (int y = 0; y < h && free; y++)
                            if (taken.Contains((col + x, row + y))) free = false;
                    if (!free) continue;
                    for (int x = 0; x < w; x++)
                        for (int y = 0; y < h; y++)
                            taken.Add((col + x, row + y));
                    result.Add((col, row));
                    placed = true;
                    break;
                }
                if (placed) break;
            }
        }
        return result;
    }

    [SelfTest]
    static string WidgetsPackDensely()
    {
        // In 4 columns, l fills columns 0-1 of rows 0-1, the four s fill columns 2-3 of rows 0-1,
        // and m (2x1) first fits at row 2.
        List<(int, int)> a = Pack(["l", "s", "s", "s", "s", "m"], 4);
        if (a[0] != (0, 0) || a[1] != (2, 0) || a[2] != (3, 0) || a[3] != (2, 1) || a[4] != (3, 1) || a[5] != (0, 2))
            throw new Exception(string.Join(" ", a));
        // t (1x2) takes column 0 of rows 0-1, w (3x1) fits beside it in row 0, s takes (1,1), and
        // xl (4x2) starts at row 2.
        List<(int, int)> b = Pack(["t", "w", "s", "xl"], 4);
        if (b[0] != (0, 0) || b[1] != (1, 0) || b[2] != (1, 1) || b[3] != (0, 2))
            throw new Exception("new sizes: " + string.Join(" ", b));
        return "widgets packed without holes";
    }

    [SelfTest]
    static string WidgetOptionsRoundTrip()
    {
        // The text holds ';', '=', spaces and a newline to test escaping; tint equals its default
        // and should be omitted.
        var note = new Entry("note", "m", new Dictionary<string, string>
        {
            ["text"] = "Купить; молоко = 2 шт.\nпотом",
            ["tint"] = "auto"
        });
        string line = Format(note);
        // Exactly two spaces means id, size and one escaped option string.
        if (line.Contains("tint") || line.Count(c => c == ' ') != 2)
            throw new Exception("format: " + line);
        Entry parsed = Parse(line);
        if (parsed == null || parsed.Get("text") != note.Opts["text"] || parsed.Get("tint") != "auto")
            throw new Exception("parse: " + line);
        // "neon" is not a tint choice and "evil" is not an option, so only h12 survives.
        Entry clock = Parse("clock m tint=neon;evil=1;h12=1");
        if (clock == null || clock.Opts.ContainsKey("tint") || clock.Opts.ContainsKey("evil") || clock.Get("h12") != "1")
            throw new Exception("unknown values kept");
        Entry sized = Parse("clock xl");
        if (sized == null || sized.Size != "s" || Parse("nope m") != null)
            throw new Exception("size/kind fallback");
        Entry game = Parse("game l game=steam%3A1245620");
        if (game == null || game.Get("game") != "steam:1245620")
            throw new Exception("steam game");
        Entry friends = Parse("friends xl style=glass;corner=square;label=%D0%9C%D0%BE%D0%B8;opacity=75");
        if (friends == null || friends.Size != "xl" || friends.Get("style") != "glass" || friends.Get("label") != "Мои" || friends.Get("opacity") != "75")
            throw new Exception("look options on friends");
        // streak allows s and t, so "w" falls back to s; continue has no small size, so "t" falls
        // back to m.
        if (Parse("streak t")?.Size != "t" || Parse("streak w")?.Size != "s" || Parse("tip w")?.Size != "w" || Parse("continue t")?.Size != "m")
            throw new Exception("new sizes");
        Entry badLook = Parse("clock s style=neon;opacity=5");
        if (badLook == null || badLook.Opts.Count != 0)
            throw new Exception("bad look values kept");
        // style=solid equals its default and is dropped, while caption=0 differs from the default
        // "1".
        if (Format(new Entry("clock", "t", new Dictionary<string, string> { ["style"] = "solid", ["caption"] = "0" })) != "clock t caption=0")
            throw new Exception("look defaults written");
        return "options escaped, filtered and defaults dropped; look on every widget; tall/wide/xl sizes";
    }
}
