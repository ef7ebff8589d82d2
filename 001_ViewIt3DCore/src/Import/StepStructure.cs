/*
 * Parses the DATA section of a STEP (ISO 10303-21) file held fully in memory into a compact record
 * index, builds the product and assembly tree from it, and can write a copy with chosen products
 * cut out. Read scans each '#id=TYPE(...)' record once. It packs the record's byte range into
 * _span, classifies its type into Kind and collects its '#' references. These references are then
 * resolved to record indices and stored in compressed-row form in _refStart and _refs. BuildTree
 * turns product definitions and usage occurrences into StepProduct nodes, fills Roots and Leaves,
 * and cuts assembly cycles. WriteSubset works only on these arrays and the kept text buffer, so it
 * needs an object built by Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ViewIt3D.Core.Import;

/// <summary>Product- und Baugruppenstruktur des STEP-Modells.</summary>
public sealed class StepStructure
{
    /// <summary>
    /// Products that no usage occurrence names as a child; filled once by BuildTree.
    /// </summary>
    public List<StepProduct> Roots { get; } = [];
    /// <summary>
    /// Products for which IsLeaf held when BuildTree sorted children, which happens before
    /// BreakCycles runs.
    /// </summary>
    public List<StepProduct> Leaves { get; } = [];

    /// <summary>
    /// Whole file contents; record text is sliced from here through _span, and WriteSubset copies
    /// the bytes before _dataStart from it.
    /// </summary>
    private readonly byte[] _text;
    /// <summary>
    /// Byte offset just past the semicolon that closes the DATA keyword.
    /// </summary>
    private readonly int _dataStart;
    /// <summary>
    /// Per record index: the start offset shifted left by 24 bits, combined with the record length
    /// capped at 0xFFFFFF; the length stops before the record's ';'.
    /// </summary>
    private readonly long[] _span;
    /// <summary>
    /// One Kind per record index, in file order.
    /// </summary>
    private readonly Kind[] _kind;
    /// <summary>
    /// Row starts into _refs; it has one more element than there are records, so _refStart[e + 1]
    /// is the end of row e.
    /// </summary>
    private readonly int[] _refStart;
    /// <summary>
    /// Resolved references as record indices, not as '#' ids, in text order within each record.
    /// </summary>
    private readonly int[] _refs;

    private StepStructure(byte[] text, int dataStart, long[] span, Kind[] kind,
        int[] refStart, int[] refs)
    {
        _text = text;
        _dataStart = dataStart;
        _span = span;
        _kind = kind;
        _refStart = refStart;
        _refs = refs;
    }

    /// <summary>Anzahl aller Instanzen (Summe über alle Wurzeln).</summary>
    public long TotalInstances => Roots.Sum(InstanceCount);

    /// <summary>
    /// Counts leaf occurrences recursively, multiplying each child's count by that child's own
    /// total. A root using a subassembly twice, which in turn uses a part three times, gives 2 × 3
    /// = 6. Shared subassemblies are recounted on every visit.
    /// </summary>
    public static long InstanceCount(StepProduct product) =>
        product.IsLeaf ? 1 : product.Children.Sum(c => c.Count * InstanceCount(c.Product));

    /// <summary>
    /// Liest die STEP-Datei vollständig in den Speicher und baut die Objekt-Graphen
    /// auf. Null, wenn die Datei keine Sektion DATA hat oder zu groß ist.
    /// </summary>
    public static StepStructure? Read(string path, CancellationToken cancel = default)
    {
        if (new FileInfo(path).Length >= 2L * 1024 * 1024 * 1024 - 65)
            return null; // Längen und Indizes laufen in 32-Bit-Ganzzahlen – Riesendatei
        // The whole file stays in memory as _text, since WriteSubset later copies record bytes
        // from it.
        var bytes = File.ReadAllBytes(path);
        cancel.ThrowIfCancellationRequested();

        // Datenteil: beginnt hinter "DATA;" und endet mit "ENDSEC;". Ein "DATA"
        // innerhalb von Bezeichnungen wird so nicht gefunden.
        int dataStart = FindData(bytes);
        if (dataStart < 0)
            return null;

        // Parallel lists with one entry per record in file order: the '#' id, the packed span, the
        // kind, and where its raw references begin in refList, which holds referenced ids as
        // written.
        var ids = new List<int>(1024);
        var span = new List<long>(1024);
        var kinds = new List<Kind>(1024);
        var starts = new List<int>(1024);
        var refList = new List<int>(4096);
        // The largest id seen sizes the id-to-index table below.
        int maxId = 0;

        int i = dataStart;
        int n = bytes.Length;
        while (i < n)
        {
            while (i < n && bytes[i] != (byte)'#' && bytes[i] != (byte)'E') i++;
            // Between records only '#' or 'E' are looked for, and the first 'E' is taken as
            // ENDSEC, ending the scan.
            if (i >= n || bytes[i] == (byte)'E') break;       // ENDSEC
            // recStart points at the '#', so the record text includes its id.
            int recStart = i++;
            int id = 0;
            while (i < n && bytes[i] >= (byte)'0' && bytes[i] <= (byte)'9')
                id = id * 10 + (bytes[i++] - (byte)'0');
            while (i < n && bytes[i] != (byte)'=') i++;
            // Steps past '='; the parameter scan below starts at the type name, which holds no
            // special characters.
            i++;
            while (i < n && bytes[i] <= (byte)' ') i++;
            // For a complex record '#n=(A(...)B(...))' the type is read from just inside the
            // opening parenthesis, so only its first partial type is classified.
            int typeStart = i < n && bytes[i] == (byte)'(' ? i + 1 : i;
            int te = typeStart;
            while (te < n && (bytes[te] == (byte)'_' || char.IsAsciiLetterUpper((char)bytes[te])
                              || char.IsAsciiDigit((char)bytes[te]))) te++;
            var kind = Classify(bytes.AsSpan(typeStart, te - typeStart));

            // Marks where this record's references begin in refList.
            starts.Add(refList.Count);
            while (i < n)
            {
                byte b = bytes[i];
                if (b == (byte)';') break;
                if (b == (byte)'\'')
                {
                    i++;
                    // Inside a string, a doubled quote is an escaped quote and is stepped over as
                    // a pair; a single quote ends the string.
                    while (i < n && (bytes[i] != (byte)'\'' || i + 1 < n && bytes[i + 1] == (byte)'\''))
                        i += bytes[i] == (byte)'\'' ? 2 : 1;
                    i++;
                }
                else if (b == (byte)'/' && i + 1 < n && bytes[i + 1] == (byte)'*')
                {
                    i += 2;
                    while (i + 1 < n && (bytes[i] != (byte)'*' || bytes[i + 1] != (byte)'/')) i++;
                    i += 2;
                }
                else if (b == (byte)'#')
                {
                    i++;
                    int r = 0;
                    while (i < n && bytes[i] >= (byte)'0' && bytes[i] <= (byte)'9')
                        r = r * 10 + (bytes[i++] - (byte)'0');
                    // Every '#nnn' in the parameters is recorded as a raw id, even if no such
                    // record exists; resolving happens after the scan.
                    refList.Add(r);
                }
                else i++;
            }
            ids.Add(id);
            maxId = Math.Max(maxId, id);
            // The length runs from '#' up to, but not including, ';'.
            long length = i - recStart;
            // The low 24 bits hold the length, capped at 16,777,215, and the upper bits hold the
            // offset; e.g. offset 1000 with length 40 packs to 1000 · 2^24 + 40.
            span.Add((long)recStart << 24 | Math.Min(length, 0xFFFFFF));
            kinds.Add(kind);
            // Steps past the ';' so the next search starts after this record.
            i++;
            // Cancellation is checked only once per million records to keep the scan cheap.
            if (ids.Count % 1_000_000 == 0)
                cancel.ThrowIfCancellationRequested();
        }
        // A closing sentinel, so starts[e + 1] is valid for the last record.
        starts.Add(refList.Count);

        // Maps each '#' id to its record index, with -1 for ids never defined; if an id appears
        // twice, the later record wins.
        var idToEntity = new int[maxId + 1];
        Array.Fill(idToEntity, -1);
        for (int e = 0; e < ids.Count; e++) idToEntity[ids[e]] = e;

        // Nur Verweise auf Datensätze dieser Sektion übernehmen; unbekannte #nnn
        // bleiben außen vor.
        var csr = new List<int>(refList.Count);
        // One slot per record plus an end sentinel, matching starts.
        var refStartArr = new int[starts.Count];
        for (int e = 0; e < ids.Count; e++)
        {
            refStartArr[e] = csr.Count;
            for (int r = starts[e]; r < starts[e + 1]; r++)
            {
                int id = refList[r];
                // The id <= maxId test keeps the lookup inside the table. Ids above it, or ids
                // never defined, are dropped, so Refs only yields existing record indices.
                if (id <= maxId && idToEntity[id] >= 0)
                    csr.Add(idToEntity[id]);
            }
        }
        // End sentinel for the last row.
        refStartArr[ids.Count] = csr.Count;

        var structure = new StepStructure(bytes, dataStart, span.ToArray(), kinds.ToArray(),
            refStartArr, csr.ToArray());
        // The tree is built only after the reference arrays are complete, since it walks them.
        structure.BuildTree();
        return structure;
    }

    /// <summary>Offset hinter dem von Semikola eingefassten Schlüsselwort "DATA"; -1, wenn keins.</summary>
    private static int FindData(byte[] text)
    {
        // Checks each occurrence of DATA and accepts the first one whose nearest non-whitespace
        // byte on both sides is ';', as in 'ENDSEC;\nDATA;'.
        var key = "DATA"u8;
        int from = text.AsSpan().IndexOf(key);
        while (from >= 0)
        {
            int e = from + key.Length;
            int b = from - 1;
            while (e < text.Length && text[e] <= ' ') e++;
            while (b >= 0 && text[b] <= ' ') b--;
            // Because of the b >= 0 test, a DATA at the very start of the file never matches.
            if (e < text.Length && text[e] == (byte)';' && b >= 0 && text[b] == (byte)';')
                return e + 1;
            // Continues the search one byte after the rejected match.
            int next = text.AsSpan(from + 1).IndexOf(key);
            from = next < 0 ? -1 : from + 1 + next;
        }
        return -1;
    }

    /// <summary>
    /// Record types that the tree builder and the subset writer tell apart; every other type is
    /// Other. Stored as one byte per record.
    /// </summary>
    private enum Kind : byte
    {
        Other, ProductDefinition, Formation, Product, Usage, Presentation, Layer, Styled,
        /// <summary>Überschreibt die Darstellung eines bereits gestalteten Elements.</summary>
        Override,
        /// <summary>Bindet eine Form-Repräsentation einer Baugruppe an die ihrer Kind-Baugruppen.</summary>
        ShapeRelation
    }

    private static Kind Classify(ReadOnlySpan<byte> type)
    {
        // Every listed name has at least seven bytes, so shorter names are Other at once.
        if (type.Length < 7) return Kind.Other;
        if (type.SequenceEqual("PRODUCT_DEFINITION"u8))
            return Kind.ProductDefinition;
        // Both formation variants count as the same kind.
        if (type.SequenceEqual("PRODUCT_DEFINITION_FORMATION"u8) ||
            type.SequenceEqual("PRODUCT_DEFINITION_FORMATION_WITH_SPECIFIED_SOURCE"u8))
            return Kind.Formation;
        if (type.SequenceEqual("PRODUCT"u8)) return Kind.Product;
        if (type.SequenceEqual("NEXT_ASSEMBLY_USAGE_OCCURRENCE"u8)) return Kind.Usage;
        if (type.SequenceEqual("MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION"u8))
            return Kind.Presentation;
        if (type.SequenceEqual("PRESENTATION_LAYER_ASSIGNMENT"u8)) return Kind.Layer;
        if (type.SequenceEqual("STYLED_ITEM"u8)) return Kind.Styled;
        if (type.SequenceEqual("OVER_RIDING_STYLED_ITEM"u8)) return Kind.Override;
        if (type.SequenceEqual("SHAPE_REPRESENTATION_RELATIONSHIP"u8))
            return Kind.ShapeRelation;
        return Kind.Other;
    }

    /// <summary>
    /// Unpacks _span: the upper bits give the offset of '#', and the low 24 bits give the length up
    /// to the ';'.
    /// </summary>
    private ReadOnlySpan<byte> Text(int entity) =>
        _text.AsSpan((int)(_span[entity] >> 24), (int)(_span[entity] & 0xFFFFFF));

    /// <summary>
    /// The row end is the next row's start, using the sentinel for the last record.
    /// </summary>
    private ReadOnlySpan<int> Refs(int entity) =>
        _refs.AsSpan(_refStart[entity], _refStart[entity + 1] - _refStart[entity]);

    /// <summary>
    /// Creates one StepProduct per PRODUCT_DEFINITION, keyed by record index and named through
    /// definition → formation → PRODUCT. It links them through usage occurrences, sorts the
    /// children, fills Leaves and Roots, and then cuts cycles.
    /// </summary>
    private void BuildTree()
    {
        var products = new Dictionary<int, StepProduct>();
        for (int e = 0; e < _kind.Length; e++)
        {
            if (_kind[e] != Kind.ProductDefinition) continue;
            string name = "";
            foreach (int r in Refs(e))
            {
                if (_kind[r] != Kind.Formation) continue;
                foreach (int p in Refs(r))
                {
                    if (_kind[p] != Kind.Product)
                        continue;
                    // If several formations or products are reached, the name of the last one
                    // found is used.
                    name = ProductName(p);
                }
            }
            // An empty or missing name falls back to a localized default.
            products[e] = new StepProduct(e, name.Length > 0 ? name : Localization.L.T("STEP::Teil"));
        }

        // Verbund: [0] Entwurf der Oberbaugruppe, [1] Entwurf der Unterbaugruppe.
        var usage = new Dictionary<(int Parent, int Child), int>();
        var isChild = new HashSet<int>();
        for (int e = 0; e < _kind.Length; e++)
        {
            if (_kind[e] != Kind.Usage) continue;
            var r = Refs(e);
            // The first two resolved references of a usage occurrence are taken as parent and
            // child definitions; an occurrence whose first two do not both name known definitions
            // is ignored.
            if (r.Length >= 2 && products.ContainsKey(r[0]) && products.ContainsKey(r[1]))
            {
                // Repeated occurrences of the same parent-child pair become one child entry with a
                // count; three usages of the same part under one assembly give count 3.
                usage[(r[0], r[1])] = usage.GetValueOrDefault((r[0], r[1])) + 1;
                // Any definition used as a child is excluded from Roots.
                isChild.Add(r[1]);
            }
        }
        foreach (var ((parent, child), count) in usage)
            products[parent].Children.Add((products[child], count));
        foreach (var p in products.Values)
        {
            // Children are ordered by name, ignoring case in the current culture, so the order can
            // differ between cultures.
            p.Children.Sort((a, b) =>
                string.Compare(a.Product.Name, b.Product.Name, StringComparison.CurrentCultureIgnoreCase));
            if (p.IsLeaf) Leaves.Add(p);
        }

        // Roots are definitions never used as a child, so a definition that only appears inside a
        // cycle is not a root.
        Roots.AddRange(products.Where(p => !isChild.Contains(p.Key)).Select(p => p.Value));
        // Cycles are cut last, once Roots exist as the starting points of the walk.
        BreakCycles();
    }

    /// <summary>
    /// Eine Baugruppe als eigene Kind-Baugruppe ihrer selbst lässt die Graph-Durchläufe
    /// endlos laufen. Solche Schleifen, die ein Exporteur eingebrockt hat, werden am
    /// Durchlauf (Kante, die in Bearbeitung offen liegt) gekappt.
    /// </summary>
    private void BreakCycles()
    {
        // done holds products whose whole subtree is finished, so shared subassemblies are walked
        // once; onStack holds the current path from the root.
        var done = new HashSet<StepProduct>();
        var onStack = new HashSet<StepProduct>();
        // An explicit stack of (product, next child index) frames keeps deep assemblies off the
        // call stack.
        var stack = new Stack<(StepProduct Product, int Index)>();
        foreach (var root in Roots)
        {
            if (done.Contains(root)) continue;
            stack.Push((root, 0));
            onStack.Add(root);
            while (stack.Count > 0)
            {
                var frame = stack.Pop();
                var product = frame.Product;
                if (frame.Index < product.Children.Count)
                {
                    // The frame is pushed again with the next index before descending, so the
                    // parent resumes after the child finishes.
                    stack.Push((product, frame.Index + 1));
                    var child = product.Children[frame.Index].Product;
                    // A child already on the current path closes a cycle, and that child edge is
                    // dropped.
                    if (onStack.Contains(child))
                    {
                        product.Children.RemoveAt(frame.Index);
                        // RemoveAt shifts the next child into the same index, so the frame just
                        // pushed is replaced by one that retries this index.
                        stack.Pop();
                        stack.Push((product, frame.Index)); // nächste Kindkante von hier
                    }
                    else if (!done.Contains(child))
                    {
                        // A child not yet finished is entered with its first child index.
                        onStack.Add(child);
                        stack.Push((child, 0));
                    }
                }
                else
                {
                    // All children are handled: the product leaves the path and is marked
                    // finished.
                    onStack.Remove(product);
                    done.Add(product);
                }
            }
        }
    }

    /// <summary>
    /// Name der Baugruppe aus der Entität PRODUCT: an zweiter Stelle (nach der
    /// Produktkennung) steht der Anzeigename, zumeist leer gelassen; dann zählt die Kennung.
    /// </summary>
    private string ProductName(int product)
    {
        // Takes the first two quoted strings after '('. For #7=PRODUCT('P-100','Bracket','',(#8))
        // the name is 'Bracket'; with an empty second string it is 'P-100'.
        var text = Text(product);
        string first = "", second = "";
        // found counts the strings read so far; the loop stops after two.
        int p = text.IndexOf((byte)'('), found = 0;
        while (found < 2 && p >= 0 && p < text.Length)
        {
            while (p < text.Length && text[p] != (byte)'\'') p++;
            int s = ++p;
            while (p < text.Length && (text[p] != (byte)'\'' || p + 1 < text.Length && text[p + 1] == (byte)'\''))
                p += text[p] == (byte)'\'' ? 2 : 1;
            // p exceeds the length only when no further opening quote exists; then the search
            // stops.
            if (p > text.Length) break;
            // An unterminated string is taken up to the end of the record text.
            string value = Decode(text.Slice(s, Math.Min(p, text.Length) - s));
            if (found == 0) first = value; else second = value;
            p++;
            found++;
        }
        return second.Length > 0 ? second : first;
    }

    internal static string Decode(ReadOnlySpan<byte> raw)
    {
        // Hex digit value; letters are folded to lower case by setting bit 0x20, so 'A' and 'a'
        // both give 10.
        static int Hex(byte d) => d > '9' ? (d | 32) - 'a' + 10 : d - '0';
        var sb = new System.Text.StringBuilder(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            byte c = raw[i];
            // A doubled quote inside the string becomes one quote.
            if (c == '\'' && i + 1 < raw.Length && raw[i + 1] == '\'')
            {
                sb.Append('\'');
                i++;
            }
            else if (c == '\\' && i + 4 < raw.Length && raw[i + 1] == 'X' && raw[i + 2] == '\\')
            {
                // \X\hh yields one character with code hh; e.g. '\X\41' gives 'A'.
                sb.Append((char)(Hex(raw[i + 3]) * 16 + Hex(raw[i + 4])));
                i += 4;
            }
            else if (c == '\\' && i + 3 < raw.Length && raw[i + 1] == 'X' && raw[i + 2] == '2' &&
                     raw[i + 3] == '\\')
            {
                // \X2\ starts a run of four-hex-digit UTF-16 code units ended by a backslash; e.g.
                // '\X2\00410042\X0\' gives 'AB'.
                i += 4;
                while (i + 3 < raw.Length && raw[i] != '\\')
                {
                    sb.Append((char)((Hex(raw[i]) << 12) | (Hex(raw[i + 1]) << 8) |
                                     (Hex(raw[i + 2]) << 4) | Hex(raw[i + 3])));
                    i += 4;
                }
                // The loop stopped at the first backslash of the closing '\X0\'. Adding 3 here,
                // plus the for loop's own increment, steps past all four bytes.
                i += 3;
            }
            else sb.Append((char)c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Schreibt eine Baugruppe ohne die gewählten Produkte; vom Abhängigkeitsschluss
    /// erfasste Geometrie fällt mit, unbenutzte Datensätze fliegen hinaus.
    /// </summary>
    public void WriteSubset(string target, IReadOnlyCollection<StepProduct> remove,
        CancellationToken cancel = default)
    {
        // These kinds only describe or tie other records, and they are never start points for
        // keeping geometry.
        bool IsSatellite(Kind k) => k is Kind.Presentation or Kind.Layer or Kind.Styled or
            Kind.Override or Kind.ShapeRelation;

        // Gegenbeziehung: wer zeigt auf wen.
        int entities = _kind.Length;
        // Builds the reverse index in the same compressed form. It counts incoming references per
        // target, prefix-sums them into row starts, then fills in the referring records. E.g.
        // counts 0, 2, 1 give the starts 0, 0, 2, 3.
        var rbase = new int[entities + 1];
        foreach (int r in _refs) rbase[r + 1]++;
        for (int i = 0; i < entities; i++) rbase[i + 1] += rbase[i];
        var back = new int[_refs.Length];
        // fill is a copy of the row starts used as a write cursor per row.
        var fill = (int[])rbase.Clone();
        for (int e = 0; e < entities; e++)
            foreach (int r in Refs(e)) back[fill[r]++] = e;

        // Entfernte Produkte und alles, was auf sie verweist.
        var removed = new bool[entities];
        var stack = new Stack<int>();
        // Seeds the removal with the chosen product definitions, skipping duplicates.
        foreach (var product in remove)
            if (!removed[product.Entity])
            {
                removed[product.Entity] = true;
                stack.Push(product.Entity);
            }
        // Removal spreads to referrers: every record that refers to a removed record is removed
        // too, repeatedly, so usage occurrences naming a removed definition go as well. Records
        // that a removed one refers to are not affected by this step.
        while (stack.Count > 0)
        {
            int entity = stack.Pop();
            for (int i = rbase[entity]; i < rbase[entity + 1]; i++)
            {
                int holder = back[i];
                if (!removed[holder])
                {
                    removed[holder] = true;
                    stack.Push(holder);
                }
            }
        }
        cancel.ThrowIfCancellationRequested();

        // Marks records that are referred to by any record other than presentations, layers,
        // styled items and overriding items; references from removed records still count.
        var referenced = new bool[entities];
        for (int e = 0; e < entities; e++)
            if (_kind[e] is not (Kind.Presentation or Kind.Layer or Kind.Styled or Kind.Override))
                foreach (int r in Refs(e)) referenced[r] = true;

        var live = new bool[entities];

        // Walks depth-first from the record through its references and marks everything that is
        // not removed as live. Presentation and layer records are never entered this way and are
        // decided separately. The shared stack is empty whenever Mark is called.
        void Mark(int entity)
        {
            if (live[entity] || removed[entity]) return;
            live[entity] = true;
            stack.Push(entity);
            while (stack.Count > 0)
            {
                foreach (int r in Refs(stack.Pop()))
                    if (!live[r] && !removed[r] && _kind[r] is not (Kind.Presentation or Kind.Layer))
                    {
                        live[r] = true;
                        stack.Push(r);
                    }
            }
        }

        // Geometrie der im Besitz der Baugruppe liegenden Elemente.
        for (int e = 0; e < entities; e++)
            if (!referenced[e] && !removed[e] && !IsSatellite(_kind[e]))
                Mark(e);

        // Darstellung, solange etwas lebt, das sie benutzt – und die Verbünde der
        // Unterbaugruppen.
        bool again = true;
        // Repeats until a full pass marks nothing new, because a record marked late can make one
        // earlier in the order qualify.
        while (again)
        {
            again = false;
            for (int e = 0; e < entities; e++)
            {
                if (live[e] || removed[e]) continue;
                var refs = Refs(e);
                // Styled and overriding items live when their last resolved reference is live, and
                // shape relations live when any reference is live; a styled item whose target was
                // removed stays dead.
                bool alive = _kind[e] switch
                {
                    Kind.Styled or Kind.Override => refs.Length > 0 && live[refs[^1]],
                    Kind.ShapeRelation => Any(refs, live),
                    _ => false
                };
                if (alive) { Mark(e); again = true; }
            }
        }
        cancel.ThrowIfCancellationRequested();

        // A presentation is kept when it points to a live record of a known kind. A layer is
        // kept whenever it points to any live record.
        bool Kept(int e)
        {
            var refs = Refs(e);
            bool keep = false;
            foreach (int r in refs)
                if (live[r] && _kind[r] != Kind.Other) keep = true;
            if (_kind[e] == Kind.Layer)
                keep = Any(refs, live);
            return keep;
        }

        // Kept presentation and layer records bring their other-kind targets to life before
        // anything is written, so no written record points at a record already passed.
        again = true;
        // Repeats because targets brought to life here can make further presentations or layers
        // pass Kept.
        while (again)
        {
            again = false;
            for (int e = 0; e < entities; e++)
            {
                if (removed[e] || _kind[e] is not (Kind.Presentation or Kind.Layer) || !Kept(e)) continue;
                foreach (int r in Refs(e))
                    if (_kind[r] == Kind.Other && !live[r] && !removed[r]) { Mark(r); again = true; }
            }
        }

        // FileMode.Create replaces an existing target; the stream uses a 1 MiB buffer.
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write,
            FileShare.None, 1 << 20);
        // Everything through 'DATA;' is copied unchanged from the source.
        output.Write(_text, 0, _dataStart);
        output.WriteByte((byte)'\n');
        var sep = ";\n"u8;
        // Records go out in their original order; removed records, and records neither live nor
        // kept, are left out.
        for (int e = 0; e < entities; e++)
        {
            if (removed[e]) continue;
            var kind = _kind[e];
            // Kept presentations and layers are written with dead references cut from their text.
            if (kind is Kind.Presentation or Kind.Layer)
            {
                if (!Kept(e)) continue;
                output.Write(WithoutDead(e, live));
                output.Write(sep);
            }
            else if (live[e])
            {
                // Text excludes the ';', so sep is written after each record.
                output.Write(Text(e));
                output.Write(sep);
            }
        }
        // The file always ends right after the kept records, so nothing after the original data
        // section is copied.
        output.Write("ENDSEC;\nEND-ISO-10303-21;\n"u8);
    }

    /// <summary>
    /// True when any of the given references is marked live.
    /// </summary>
    private static bool Any(ReadOnlySpan<int> refs, bool[] live)
    {
        foreach (int r in refs) if (live[r]) return true;
        return false;
    }

    /// <summary>
    /// Verweisliste eines Datensatzes ohne die nicht mehr vorhandenen Verweise; die
    /// zugehörigen Kommata fallen mit.
    /// </summary>
    private byte[] WithoutDead(int entity, bool[] live)
    {
        var text = Text(entity);
        var refs = Refs(entity);
        var result = new List<byte>(text.Length);
        // r walks the resolved references in step with each unquoted '#' in the text.
        int r = 0, i = 0;
        // Kennung bis zum '=' unverändert übernehmen.
        while (i < text.Length && text[i] != (byte)'=') result.Add(text[i++]);
        // quote flips on every apostrophe, so the two quotes of an escaped quote leave the state
        // unchanged.
        bool quote = false;
        while (i < text.Length)
        {
            byte b = text[i];
            if (b == (byte)'\'') quote = !quote;
            // Once the references are exhausted, any further '#' is copied as plain text.
            if (b == (byte)'#' && !quote && r < refs.Length)
            {
                int j = i + 1;
                while (j < text.Length && text[j] >= (byte)'0' && text[j] <= (byte)'9') j++;
                // A dead reference is dropped together with the comma after it or, when none
                // follows, the comma before it. '(#1,#2,#3)' with #2 dead gives '(#1,#3)', and
                // with #3 dead gives '(#1,#2)'.
                if (live[refs[r]])
                {
                    for (int k = i; k < j; k++) result.Add(text[k]);
                }
                else if (j < text.Length && text[j] == (byte)',')
                    j++;
                else if (result.Count > 0 && result[^1] == (byte)',')
                    result.RemoveAt(result.Count - 1);
                i = j;
                r++;
            }
            else
            {
                result.Add(b);
                i++;
            }
        }
        return result.ToArray();
    }
}
