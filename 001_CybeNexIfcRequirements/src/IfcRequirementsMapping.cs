using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace CybeNex.IfcRequirements {
sealed class StepParser {
    readonly string text; int cursor;
    public StepParser(string source) { text = source; }
    void Space() { while (cursor < text.Length) {
        if (char.IsWhiteSpace(text[cursor])) cursor++;
        else if (cursor + 1 < text.Length && text[cursor] == '/' && text[cursor + 1] == '*') { int end = text.IndexOf("*/", cursor + 2, StringComparison.Ordinal); if (end < 0) throw new InvalidDataException("Niedomknięty komentarz STEP."); cursor = end + 2; }
        else break; } }
    public List<string> Statements() {
        var result = new List<string>(); var cur = new System.Text.StringBuilder(); bool quote = false;
        while (cursor < text.Length) {
            // Whitespace and comments are skipped only outside strings, so text inside quotes is
            // kept as written and statements compare as compact tokens such as "DATA;".
            if (!quote) { Space(); if (cursor >= text.Length) break; }
            char ch = text[cursor++]; cur.Append(ch);
            // A doubled quote inside a string is an escaped quote, so it is copied and the quote
            // state is left unchanged; only a single quote toggles it.
            if (ch == '\'') { if (quote && cursor < text.Length && text[cursor] == '\'') cur.Append(text[cursor++]); else quote = !quote; }
            if (ch == ';' && !quote) { result.Add(cur.ToString()); cur.Clear(); } }
        // A file that ends inside a string or after text with no closing semicolon is rejected
        // rather than silently truncated.
        if (quote || cur.Length != 0) throw new InvalidDataException("Niedomknięty zapis STEP.");
        return result;
    }
    public StepValue Value(int depth = 0) {
        // The depth limit caps recursion on nested lists so a deeply nested record throws
        // InvalidDataException instead of exhausting the stack.
        if (depth > 64) throw new InvalidDataException("Zbyt głęboka struktura STEP."); Space();
        if (cursor >= text.Length) throw new InvalidDataException("Niekompletna wartość STEP.");
        // Quoted values are unescaped for doubled quotes here and then passed to Decode for the
        // backslash directives.
        if (text[cursor] == '\'') { cursor++; var raw = new System.Text.StringBuilder(); bool ok = false; while (cursor < text.Length) { char ch = text[cursor++]; if (ch == '\'') { if (cursor < text.Length && text[cursor] == '\'') { cursor++; raw.Append('\''); } else { ok = true; break; } } else raw.Append(ch); } if (!ok) throw new InvalidDataException("Niedomknięty tekst STEP."); return new StepValue { Text = Decode(raw.ToString()) }; }
        if (text[cursor] == '(') { cursor++; return new StepValue { Values = List(depth + 1) }; }
        int st = cursor; while (cursor < text.Length && !char.IsWhiteSpace(text[cursor]) && "(),;".IndexOf(text[cursor]) < 0) cursor++;
        if (cursor == st) throw new InvalidDataException("Nieprawidłowy token STEP.");
        string token = text.Substring(st, cursor - st).ToUpperInvariant(); Space();
        // A token directly followed by "(" is a typed value or entity such as IFCLABEL('x'); a
        // bare token is an enum, number, reference or $.
        if (cursor < text.Length && text[cursor] == '(') { cursor++; return new StepValue { Token = token, Values = List(depth + 1) }; }
        return new StepValue { Token = token };
    }
    List<StepValue> List(int depth) { var values = new List<StepValue>(); Space(); if (cursor < text.Length && text[cursor] == ')') { cursor++; return values; }
        while (true) { values.Add(Value(depth)); Space(); if (cursor >= text.Length) throw new InvalidDataException("Niekompletna lista STEP."); if (text[cursor] == ')') { cursor++; return values; } if (text[cursor++] != ',') throw new InvalidDataException("Nieprawidłowa lista STEP."); }
    }
    /// <summary>
    /// Allows one trailing semicolon and then requires the whole input to be consumed, so a record
    /// holding two values is rejected.
    /// </summary>
    public void End() { Space(); if (cursor < text.Length && text[cursor] == ';') cursor++; Space(); if (cursor != text.Length) throw new InvalidDataException("Dodatkowe tokeny STEP."); }
    static string Decode(string raw) {
        var result = new System.Text.StringBuilder(); int codePage = 1;
        for (int i = 0; i < raw.Length; i++) {
            if (raw[i] != '\\') { result.Append(raw[i]); continue; }
            if (i + 1 < raw.Length && raw[i + 1] == '\\') { result.Append('\\'); i++; }
            else if (i + 3 < raw.Length && raw[i + 1] == 'P' && raw[i + 3] == '\\' && raw[i + 2] >= 'A' && raw[i + 2] <= 'I') { codePage = raw[i + 2] - 'A' + 1; i += 3; }
            else if (i + 3 < raw.Length && raw.Substring(i, 3) == "\\S\\") { result.Append(Encoding.GetEncoding(28590 + codePage).GetString(new[] { checked((byte)(raw[i + 3] + 128)) })); i += 3; }
            else if (i + 4 < raw.Length && raw.Substring(i, 3) == "\\X\\") { result.Append(Encoding.GetEncoding(28590 + codePage).GetString(new[] { byte.Parse(raw.Substring(i + 3, 2), System.Globalization.NumberStyles.HexNumber) })); i += 4; }
            else if (i + 3 < raw.Length && (raw.Substring(i, 4) == "\\X2\\" || raw.Substring(i, 4) == "\\X4\\")) {
                // \X2\ groups are 4 hex digits per UTF-16 unit and \X4\ groups 8 per code point;
                // the run must end at \X0\ and its length must divide evenly, e.g. "\X2\00E9\X0\"
                // gives one char.
                int step = raw[i + 2] == '2' ? 4 : 8; int end = raw.IndexOf("\\X0\\", i + 4, StringComparison.Ordinal);
                if (end < 0 || (end - i - 4) % step != 0) throw new InvalidDataException("Nieprawidłowe Unicode STEP.");
                for (int p = i + 4; p < end; p += step) { int cp = int.Parse(raw.Substring(p, step), System.Globalization.NumberStyles.HexNumber); result.Append(step == 4 ? ((char)cp).ToString() : char.ConvertFromUtf32(cp)); }
                // Leaves i on the final backslash of \X0\ so the loop increment moves past the
                // terminator.
                i = end + 3;
            } else throw new InvalidDataException("Nieobsługiwane kodowanie tekstu STEP.");
        }
        return result.ToString();
    }
}
sealed class IfcScalar { public string Type, Unit, Error; public object Value; }
sealed class IfcObjectProperties { public string Guid, Name, Class; public readonly Dictionary<string, IfcScalar> Fields = new Dictionary<string, IfcScalar>(); public readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]>(); }
sealed class IfcPropertyReader {
    readonly Dictionary<int, StepEntity> entities = new Dictionary<int, StepEntity>();
    readonly Dictionary<string, List<StepEntity>> types = new Dictionary<string, List<StepEntity>>();
    readonly Dictionary<string, StepEntity> roots = new Dictionary<string, StepEntity>(StringComparer.Ordinal);
    public readonly Dictionary<string, IfcObjectProperties> Objects = new Dictionary<string, IfcObjectProperties>(StringComparer.Ordinal);
    public string ProjectGuid, Schema;
    StepEntity project;
    readonly Dictionary<int, List<int>> own = new Dictionary<int, List<int>>();
    readonly Dictionary<int, List<int>> inherited = new Dictionary<int, List<int>>();
    public IfcPropertyReader(byte[] bytes) {
        if (bytes.Length > 100 * 1024 * 1024) throw new InvalidDataException("Limit IFC: 100 MB.");
        // Strict UTF-8 decoding throws on invalid bytes instead of inserting replacement
        // characters; a leading BOM is removed before parsing.
        string content = new System.Text.UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); var statements = new StepParser(content).Statements();
        // The minimum of six statements covers the ISO header, the header section markers, DATA
        // and the closing END statement.
        if (statements.Count < 6 || statements[0] != "ISO-10303-21;" || statements.Last() != "END-ISO-10303-21;") throw new InvalidDataException("Wymagany IFC STEP.");
        bool data = false; int dataCount = 0;
        foreach (string statement in statements) {
            if (statement.StartsWith("FILE_SCHEMA(", StringComparison.OrdinalIgnoreCase)) { var headerParser = new StepParser(statement); var header = headerParser.Value(); headerParser.End(); if (header.Values?.Count != 1 || header.Values[0].Values?.Count != 1) throw new InvalidDataException("Niejednoznaczny schemat IFC."); Schema = header.Values[0].Values[0].Text?.ToUpperInvariant(); }
            // Counting DATA sections lets the check after the loop reject files with none or
            // several.
            if (statement == "DATA;") { data = true; dataCount++; continue; }
            if (statement == "ENDSEC;") { data = false; continue; }
            if (!data) continue;
            var idMatch = Regex.Match(statement, "^#([1-9][0-9]*)=");
            if (!idMatch.Success) throw new InvalidDataException("Nieobsługiwany rekord STEP.");
            int id = int.Parse(idMatch.Groups[1].Value, CultureInfo.InvariantCulture); var parser = new StepParser(statement.Substring(idMatch.Length)); var value = parser.Value(); parser.End();
            // Each record must be a typed entity with an argument list, and an id seen twice
            // aborts the read instead of overwriting the first entity.
            if (value.Values == null || value.Token == null || entities.ContainsKey(id)) throw new InvalidDataException("Powielony lub nieprawidłowy rekord STEP.");
            var entity = new StepEntity { Id = id, Type = value.Token, Args = value.Values }; entities.Add(id, entity);
            if (!types.TryGetValue(entity.Type, out var bag)) types[entity.Type] = bag = new List<StepEntity>();
            bag.Add(entity);
        }
        if (dataCount != 1 || (Schema != "IFC4" && Schema != "IFC2X3")) throw new InvalidDataException("Obsługiwane IFC4/IFC2x3 z jedną sekcją DATA.");
        var projects = OfType("IFCPROJECT");
        if (projects.Count != 1) throw new InvalidDataException("Wymagany jeden projekt w IFC.");
        project = projects[0]; ProjectGuid = project.At(0).Text; if (!ValidGuid(ProjectGuid)) throw new InvalidDataException("Nieprawidłowy GUID projektu.");
        // Any entity whose first argument looks like a GUID becomes a root; a GUID shared by two
        // entities aborts the whole read.
        foreach (var group in entities.Values.Where(e => ValidGuid(e.At(0).Text)).GroupBy(e => e.At(0).Text)) { if (group.Count() != 1) throw new InvalidDataException("Powielony GUID w IFC: " + group.Key); roots.Add(group.Key, group.First()); }
        // Attribute 5 may be a single property definition or a list, so a single value is wrapped
        // into a one-item list.
        foreach (var rel in OfType("IFCRELDEFINESBYPROPERTIES")) { var sets = rel.At(5).Values ?? new List<StepValue> { rel.At(5) };
            foreach (int obj in Refs(rel.At(4))) foreach (var set in sets) Add(own, obj, set.Reference); }
        // Type-level property sets come from attribute 5 of the related type object and are
        // recorded as inherited by every object the relation lists.
        foreach (var rel in OfType("IFCRELDEFINESBYTYPE")) { var type = Get(rel.At(5).Reference);
            foreach (int obj in Refs(rel.At(4))) foreach (int set in Refs(type.At(5))) Add(inherited, obj, set); }
        foreach (var entity in entities.Values.Where(e => ValidGuid(e.At(0).Text) && e.Id != project.Id)) {
            var obj = new IfcObjectProperties { Guid = entity.At(0).Text, Name = entity.At(2).Text ?? entity.Type, Class = entity.Type };
            // Inherited sets are read first and instance sets second, so an instance value
            // overwrites a type value with the same key without being marked ambiguous.
            ReadSets(obj, Sets(inherited, entity.Id), false); ReadSets(obj, Sets(own, entity.Id), true);
            // Objects without any property fields are left out of Objects but can still be found
            // by GUID through FindObject.
            if (obj.Fields.Count != 0) Objects.Add(obj.Guid, obj); }
    }
    /// <summary>
    /// Matches the 22-character compressed IFC GUID form whose first character is 0 to 3.
    /// </summary>
    static bool ValidGuid(string guid) { return Regex.IsMatch(guid ?? "", "^[0-3][0-9A-Za-z_$]{21}$"); }
    internal IfcObjectProperties FindObject(string guid) {
        if (Objects.TryGetValue(guid, out var result)) return result;
        // The project entity is never returned as an object.
        if (!roots.TryGetValue(guid, out var entity) || entity.Id == project.Id) return null;
        return new IfcObjectProperties { Guid = guid, Name = entity.At(2).Text, Class = entity.Type };
    }
    static IEnumerable<int> Refs(StepValue value) { if (value.Missing) return Enumerable.Empty<int>(); if (value.Values == null) throw new InvalidDataException("Wymagana lista referencji IFC.");
        return value.Values.Select(v => { if (v.Reference <= 0) throw new InvalidDataException("Nieprawidłowa referencja IFC."); return v.Reference; }); }
    static void Add(Dictionary<int, List<int>> map, int obj, int set) { if (!map.TryGetValue(obj, out var bag)) map[obj] = bag = new List<int>(); bag.Add(set); }
    static List<int> Sets(Dictionary<int, List<int>> map, int obj) { return map.TryGetValue(obj, out var list) ? list : new List<int>(); }
    List<StepEntity> OfType(string type) { return types.TryGetValue(type, out var list) ? list : new List<StepEntity>(); }
    StepEntity Get(int id) { if (id <= 0 || !entities.TryGetValue(id, out var value)) throw new InvalidDataException("Brak encji IFC #" + id); return value; }
    void ReadSets(IfcObjectProperties obj, List<int> setIds, bool instance) {
        var properties = new HashSet<string>(); var sets = new HashSet<string>();
        foreach (int setId in setIds) {
            var set = Get(setId); if (set.Type != "IFCPROPERTYSET") continue; var pset = set.At(2).Text;
            // Sets named cybeNex_ReturnPacket are skipped. A set name seen twice for the same
            // object and level marks every field from that set as an error instead of picking one
            // value.
            if (pset == "cybeNex_ReturnPacket") continue; var duplicatePset = !sets.Add(pset ?? "");
            foreach (int propId in Refs(set.At(4))) { var prop = Get(propId); var name = prop.At(0).Text; var key = new Change { pset = pset, property = name }.FieldKey;
                var scalar = Scalar(prop); if (string.IsNullOrWhiteSpace(pset) || string.IsNullOrWhiteSpace(name) || pset.Length > 255 || name.Length > 255) scalar.Error = "Brak poprawnej nazwy PSet / pola";
                // A repeated key within one level, or an inherited key already filled by another
                // type set, gets an error, while the last scalar read is still stored.
                if (!properties.Add(key) || duplicatePset || (obj.Fields.ContainsKey(key) && !instance)) scalar.Error = "Niejednoznaczny PSet / parametr"; obj.Fields[key] = scalar; obj.Names[key] = new[] { pset, name }; }
            // Fields read earlier from the first copy of the duplicated set are also marked, so no
            // field of that name survives as valid.
            if (duplicatePset) foreach (var field in obj.Fields.Where(f => obj.Names[f.Key][0] == pset)) field.Value.Error = "Powielony PSet";
        }
    }
    IfcScalar Scalar(StepEntity property) {
        var result = new IfcScalar();
        try { if (property.Type != "IFCPROPERTYSINGLEVALUE") throw new InvalidDataException("Tylko scalar IfcPropertySingleValue; złożone pola są pomijane");
            // A missing nominal value returns a scalar with no type and no value; Compare later
            // reports it as an unsupported removal.
            var nominal = property.At(2); if (nominal.Missing) return result;
            result.Type = nominal.Token; var family = TypedValues.Family(result.Type);
            if (nominal.Values?.Count != 1) throw new InvalidDataException("Nieprawidłowa wartość nominalna"); var value = nominal.Values[0];
            if (family == "text") result.Value = value.Text ?? throw new InvalidDataException("Wymagany tekst IFC");
            else if (family == "boolean") { if (value.Token != ".T." && value.Token != ".F.") throw new InvalidDataException("Nieprawidłowy boolean IFC"); result.Value = value.Token == ".T."; }
            else { if (!double.TryParse(value.Token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)) throw new InvalidDataException("Nieprawidłowa liczba IFC"); result.Value = number; }
            TypedValues.Validate(result.Value, result.Type);
            if (family == "length" || family == "area" || family == "volume") {
                string unitType = family.ToUpperInvariant() + "UNIT";
                // An explicit unit on the property takes precedence; otherwise the single project
                // default of the same unit type is used, and zero or several defaults give an
                // error.
                if (!property.At(3).Missing) result.Unit = Unit(Get(property.At(3).Reference), unitType);
                else { var projectUnits = Get(project.At(8).Reference); var defaults = Refs(projectUnits.At(0)).Select(Get).Where(u => u.At(1).Token == "." + unitType + ".").ToList(); if (defaults.Count != 1) throw new InvalidDataException("Brak jednoznacznej jednostki projektu"); result.Unit = Unit(defaults[0], unitType); }
            } else if (!property.At(3).Missing) throw new InvalidDataException("Nieobsługiwana jednostka pola bezwymiarowego");
        } catch (InvalidDataException ex) { result.Error = ex.Message; }
        return result;
    }
    string Unit(StepEntity unit, string expected, int depth = 0) {
        // The depth limit guards against unit chains that refer back to themselves.
        if (depth > 8) throw new InvalidDataException("Cykliczna / zbyt głęboka jednostka IFC"); if (unit.At(1).Token != "." + expected + ".") throw new InvalidDataException("Niezgodny typ jednostki");
        if (unit.Type == "IFCSIUNIT") { string prefix = unit.At(2).Missing ? "" : unit.At(2).Token, name = unit.At(3).Token;
            if (expected == "LENGTHUNIT" && name == ".METRE.") { if (prefix == "") return "m"; if (prefix == ".MILLI.") return "mm"; if (prefix == ".CENTI.") return "cm"; }
            if (expected == "AREAUNIT" && name == ".SQUARE_METRE." && prefix == "") return "m²"; if (expected == "VOLUMEUNIT" && name == ".CUBIC_METRE." && prefix == "") return "m³"; }
        // A conversion-based length is accepted only when it resolves to metres with a ratio of
        // 0.3048 (ft) or 0.0254 (in) within 1e-12.
        if (unit.Type == "IFCCONVERSIONBASEDUNIT" && expected == "LENGTHUNIT") { var mw = Get(unit.At(3).Reference); var measure = mw.At(0); var baseUnit = Get(mw.At(1).Reference); if (mw.Type == "IFCMEASUREWITHUNIT" && measure.Values?.Count == 1 && double.TryParse(measure.Values[0].Token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ratio) && Unit(baseUnit, expected, depth + 1) == "m") { if (Math.Abs(ratio - 0.3048) < 1e-12) return "ft"; if (Math.Abs(ratio - 0.0254) < 1e-12) return "in"; } }
        throw new InvalidDataException("Nieobsługiwana jednostka IFC");
    }
    public static ReturnPacket Compare(IEnumerable<byte[]> snippets, byte[] originalBytes, out List<string> warnings) {
        var original = new IfcPropertyReader(originalBytes); warnings = new List<string>(); var all = new Dictionary<string, Change>();
        foreach (var bytes in snippets) { var edited = new IfcPropertyReader(bytes);
            if (edited.ProjectGuid != original.ProjectGuid || edited.Schema != original.Schema) throw new InvalidDataException("IFC Snippet i pierwotny IFC dotyczą innego projektu lub schematu.");
            foreach (var obj in edited.Objects.Values) {
                // Every edited object must exist in the original with the same IFC class,
                // otherwise the whole comparison stops.
                original.roots.TryGetValue(obj.Guid, out var host); if (host == null || host.Type != obj.Class) throw new InvalidDataException("Brak zgodnej tożsamości w źródłowym IFC: " + obj.Guid);
                original.Objects.TryGetValue(obj.Guid, out var before);
                foreach (var field in obj.Fields) { var names = obj.Names[field.Key]; var after = field.Value; IfcScalar old = null; if (before != null) before.Fields.TryGetValue(field.Key, out old); string error = after.Error ?? old?.Error;
                    // Type or unit changes of an existing value are reported as warnings and
                    // skipped instead of being converted.
                    if (after.Value == null) error = error ?? "Brak wartości nominalnej — usuwanie wartości nie jest obsługiwane"; if (old != null && old.Value != null && (old.Type != after.Type || old.Unit != after.Unit)) error = error ?? "Zmiana typu / jednostki wymaga osobnej obsługi";
                    if (error != null) { warnings.Add(obj.Guid + " · " + names[0] + "." + names[1] + ": " + error); continue; }
                    var change = new Change { guid = obj.Guid, elementName = obj.Name, ifcClass = obj.Class, pset = names[0], property = names[1], dataType = after.Type,
                        before = new BeforeValue { present = old != null, value = old?.Value, dataType = old?.Type }, after = after.Value, unitInfo = after.Unit != null ? new FieldUnit { label = after.Unit, source = "IFC" } : null };
                    // The same field edited in several excerpts must agree on value, type and
                    // unit; identical repeats merge into one change.
                    if (all.TryGetValue(change.Key, out var previous) && (!Equals(previous.after, change.after) || previous.dataType != change.dataType || previous.unitInfo?.label != change.unitInfo?.label)) throw new InvalidDataException("Sprzeczne wartości tego samego pola w tematach BCF: " + change.Key);
                    all[change.Key] = change; }
            } }
        // Fields whose value equals the original are dropped, so only new or changed values are
        // proposed.
        var changes = all.Values.Where(c => !c.before.present || !Equals(c.before.value, c.after)).ToList();
        // One field key with different data types across objects stops packet creation.
        if (changes.GroupBy(c => c.FieldKey).Any(g => g.Select(c => c.dataType).Distinct().Count() > 1)) throw new InvalidDataException("Pole ma różne typy danych; podziel pakiet przed importem.");
        return new ReturnPacket { schemaVersion = 2, product = "BCF 3.0 / IFC Snippet", projectGuid = original.ProjectGuid, changes = changes };
    }
}
static class FullIfcPacketValidator {
    internal static void Validate(ReturnPacket packet, byte[] returnedBytes, byte[] originalBytes) {
        var original = new IfcPropertyReader(originalBytes); var returned = new IfcPropertyReader(returnedBytes);
        if (original.ProjectGuid != packet.projectGuid || returned.ProjectGuid != packet.projectGuid || original.Schema != returned.Schema) throw new InvalidDataException("Pakiet, źródło i zwrócony IFC dotyczą innego projektu lub schematu.");
        foreach (var change in packet.changes) {
            var before = original.FindObject(change.guid); var actual = returned.FindObject(change.guid);
            // A failed lookup calls Fail, which always throws, so the dereferences below never see
            // null.
            if (before == null || actual == null || !string.Equals(before.Class, change.ifcClass, StringComparison.OrdinalIgnoreCase) || before.Class != actual.Class) Fail(change, "Brak zgodnego obiektu / klasy w źródłowym lub zwróconym IFC");
            before.Fields.TryGetValue(change.FieldKey, out var previous); actual.Fields.TryGetValue(change.FieldKey, out var current);
            if (current == null || current.Error != null || current.Value == null) Fail(change, "Brak jednoznacznej wartości w zwróconym IFC" + (current?.Error != null ? ": " + current.Error : ""));
            if (previous != null && previous.Error != null) Fail(change, "Niepewne pole w źródłowym IFC: " + previous.Error);
            // The packet's recorded starting value must match the original file both in presence
            // and in value.
            if ((previous != null) != change.before.present || !SameValue(previous?.Value, change.before.value)) Fail(change, "Wartość początkowa pakietu jest różna od źródłowego IFC");
            if (!SameValue(current.Value, change.after)) Fail(change, "Propozycja pakietu jest różna od wartości w zwróconym IFC");
            if ((change.dataType != null && current.Type != change.dataType) || (change.dataType == null && TypedValues.Family(current.Type) != "text")) Fail(change, "Typ propozycji jest różny od typu pola IFC"); if (change.before.dataType != null && previous?.Type != change.before.dataType) Fail(change, "Typ początkowy pakietu jest różny od źródłowego IFC"); if (previous != null && previous.Value != null && (previous.Type != current.Type || previous.Unit != current.Unit)) Fail(change, "Zmiana typu / jednostki istniejącego pola nie jest obsługiwana");
            string family = TypedValues.Family(current.Type);
            if (family == "length" || family == "area" || family == "volume") { if (NormalizeUnit(TypedValues.Unit(change)) != NormalizeUnit(current.Unit)) Fail(change, "Jednostka pakietu jest różna od rzeczywistej jednostki IFC"); }
            else if (change.unitInfo != null || change.unitKey != null || change.unitID.HasValue) Fail(change, "Nieobsługiwana jednostka pola bezwymiarowego");
        }
    }
    /// <summary>
    /// Strings and booleans compare by Equals; any other pair is compared as numbers, so a value
    /// stored as an integer equals the same value stored as a double.
    /// </summary>
    static bool SameValue(object left, object right) { if (left == null || right == null) return left == null && right == null; if (left is string || right is string || left is bool || right is bool) return Equals(left, right); return TypedValues.Number(left) == TypedValues.Number(right); }
    /// <summary>
    /// Unit names written in words are mapped to the short labels the reader produces, so "feet"
    /// matches "ft".
    /// </summary>
    static string NormalizeUnit(string unit) { switch (unit) { case "foot": case "feet": return "ft"; case "inch": case "inches": return "in"; default: return unit; } }
    /// <summary>
    /// Every failure throws, aborting the import before any mapping or write, and the message names
    /// the object GUID and the field.
    /// </summary>
    static void Fail(Change change, string reason) { throw new InvalidDataException(reason + ". " + change.guid + " · " + change.pset + "." + change.property + ". Import przerwany przed mapowaniem i zapisem."); }
}
}
