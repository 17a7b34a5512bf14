/*
 * Defines the JSON contracts for mapping files and compare/apply results, plus a strict reader
 * that turns text into dictionaries, lists, strings, longs, doubles, booleans and nulls.
 * MappingContract.Parse runs text through ContractJson.Read and then checks every object with the
 * Object, Required, Text, Integer and Array helpers, which throw InvalidDataException on any
 * unexpected shape. FromSelections builds a MappingFile from a packet's changes and the chosen
 * parameter ids. ToSelections reverses this against the current packet and parameter choices, and
 * rejects type, unit or target mismatches. Both sides match fields through Key, whose output must
 * equal Change.FieldKey for a field to be found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace CybeNex.IfcRequirements
{
    /// <summary>
    /// One IFC property (pset plus property) mapped to a Revit parameter by id, by name, or both;
    /// Parse requires at least one of the two, and FromSelections fills unitKey only for length,
    /// area and volume types.
    /// </summary>
    public sealed class MappingField
    {
        public string pset { get; set; }
        public string property { get; set; }
        public long? parameterId { get; set; }
        public string parameterName { get; set; }
        public string dataType { get; set; }
        public string unitKey { get; set; }
    }

    /// <summary>
    /// Serialize writes this object and re-parses it at once, so its property names must stay equal
    /// to the keys Parse accepts and schemaVersion must stay 1.
    /// </summary>
    public sealed class MappingFile
    {
        public int schemaVersion { get; set; } = 1;
        public string originalPath { get; set; }
        public List<MappingField> fields { get; set; } = new List<MappingField>();
    }

    internal static class ContractJson
    {
        // Strict JSON: RFC 8259 numbers, duplicate key rejection.
        public static object Read(string text)
        {
            return new Parser(text).Read();
        }

        public static string Write(object value)
        {
            // Also builds the Key strings, so any change to this serializer or its settings
            // changes the keys fields are matched by.
            return new PacketJsonSerializer { MaxJsonLength = 100 * 1024 * 1024, RecursionLimit = 32 }.Serialize(value);
        }

        /// <summary>
        /// Rejects anything that is not a parsed object and any key outside the allowed list, e.g.
        /// allowed a,b with {"a":1,"c":2} throws naming c; presence of listed keys is left to
        /// Required.
        /// </summary>
        internal static IDictionary<string, object> Object(object value, params string[] keys)
        {
            IDictionary<string, object> result = value as IDictionary<string, object>;
            if (result == null) throw new InvalidDataException("Expected JSON object.");
            if (result.Keys.Any(key => !keys.Contains(key))) throw new InvalidDataException("Unknown JSON property: " + result.Keys.First(key => !keys.Contains(key)));
            return result;
        }

        internal static object Required(IDictionary<string, object> obj, string key)
        {
            object value;
            // A key present with JSON null counts as missing, so optional properties are read with
            // TryGetValue instead.
            if (!obj.TryGetValue(key, out value) || value == null) throw new InvalidDataException("Missing JSON property: " + key);
            return value;
        }

        internal static string Text(object value)
        {
            string result = value as string;
            // Accepts only strings with at least one non-whitespace character and at most 4096
            // characters.
            if (result == null || string.IsNullOrWhiteSpace(result) || result.Length > 4096) throw new InvalidDataException("Expected non-empty JSON string.");
            return result;
        }

        internal static long Integer(object value)
        {
            // Only numbers the parser returned as long pass; 1.0, 1e2 or values beyond the long
            // range come back as double and are rejected here.
            if (!(value is long)) throw new InvalidDataException("Expected JSON integer.");
            return (long)value;
        }

        internal static IList<object> Array(object value)
        {
            IList<object> result = value as IList<object>;
            if (result == null) throw new InvalidDataException("Expected JSON array.");
            return result;
        }

        /// <summary>
        /// Recursive-descent reader over one string with a single cursor, at; each helper moves at
        /// past what it consumes, and Fail throws with the current position.
        /// </summary>
        private sealed class Parser
        {
            private readonly string text;
            private int at;

            internal Parser(string text)
            {
                // The limit counts UTF-16 characters, checked before any parsing starts.
                if (text == null || text.Length > 1024 * 1024) throw new InvalidDataException("JSON exceeds 1 MiB limit.");
                this.text = text;
            }

            internal object Read()
            {
                object value = Value(0);
                Space();
                // Anything but whitespace after the root value is an error, which is also how a
                // number such as 012 is rejected once only its 0 has been consumed.
                if (at != text.Length) Fail();
                return value;
            }

            private void Space()
            {
                while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\r' || text[at] == '\n')) at++;
            }

            private void Fail()
            {
                throw new InvalidDataException("Invalid or ambiguous JSON at " + at.ToString(CultureInfo.InvariantCulture) + ".");
            }

            private bool Take(char value)
            {
                // Skips whitespace before testing, so callers need not call Space first; on a
                // mismatch the cursor stays after the skipped whitespace.
                Space();
                if (at < text.Length && text[at] == value) { at++; return true; }
                return false;
            }

            private bool AsciiDigit()
            {
                return at < text.Length && text[at] >= '0' && text[at] <= '9';
            }

            private object Value(int depth)
            {
                // The root is depth 0 and each container adds one, so a value nested more than 32
                // containers below the root fails.
                if (depth > 32) Fail();
                Space();
                if (at >= text.Length) Fail();
                if (text[at] == '"') return String();
                if (Take('{'))
                {
                    Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                    if (Take('}')) return result;
                    do
                    {
                        Space();
                        // Keys must be strings; an unquoted key or a trailing comma such as
                        // {"a":1,} fails here.
                        if (at >= text.Length || text[at] != '"') Fail();
                        string key = String();
                        // A missing colon and a repeated key share this check, so both report the
                        // position just after the key.
                        if (!Take(':') || result.ContainsKey(key)) Fail();
                        result.Add(key, Value(depth + 1));
                    } while (Take(','));
                    if (!Take('}')) Fail();
                    return result;
                }
                if (Take('['))
                {
                    List<object> result = new List<object>();
                    if (Take(']')) return result;
                    // A trailing comma such as [1,] fails because Value then finds the closing
                    // bracket.
                    do { result.Add(Value(depth + 1)); } while (Take(','));
                    if (!Take(']')) Fail();
                    return result;
                }
                foreach (string exact in new[] { "true", "false", "null" })
                {
                    // Literals must match exactly and are case-sensitive, so True or NULL fall
                    // through to the number branch and fail.
                    if (at + exact.Length <= text.Length && text.Substring(at, exact.Length) == exact) { at += exact.Length; return exact == "null" ? null : (object)(exact == "true"); }
                }
                int start = at;
                if (at < text.Length && text[at] == '-') at++;
                if (at >= text.Length || !char.IsDigit(text[at])) { Fail(); return null; }
                // A leading 0 takes no further digits, so 012 stops after the 0 and the remaining
                // digits fail in the caller.
                if (text[at] == '0') at++; else while (AsciiDigit()) at++;
                if (at < text.Length && text[at] == '.')
                {
                    at++;
                    int digits = at;
                    while (AsciiDigit()) at++;
                    // A dot needs at least one digit after it, so 1. fails.
                    if (digits == at) Fail();
                }
                if (at < text.Length && (text[at] == 'e' || text[at] == 'E'))
                {
                    at++;
                    if (at < text.Length && (text[at] == '+' || text[at] == '-')) at++;
                    int digits = at;
                    while (AsciiDigit()) at++;
                    // An exponent needs digits after its optional sign, so 1e or 1e+ fails.
                    if (digits == at) Fail();
                }
                string raw = text.Substring(start, at - start);
                long integer;
                // Integer text within long range comes back as long, e.g. -12; 1.5e3 goes on to
                // parse as the double 1500.0, and 9223372036854775808 becomes a double too.
                if (long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer)) return integer;
                double number;
                // Values overflowing double, such as 1e400, fail instead of becoming infinity.
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsInfinity(number) || double.IsNaN(number)) Fail();
                return number;
            }

            /// <summary>
            /// Scans from the opening quote to the first unescaped quote, then passes the whole
            /// quoted slice to PacketJsonSerializer to decode escapes; any decode error turns into
            /// Fail.
            /// </summary>
            private string String()
            {
                int start = at;
                at++;
                bool escaped = false;
                while (at < text.Length)
                {
                    char value = text[at++];
                    // Raw control characters below 0x20 are refused even inside a string.
                    if (value < 0x20) Fail();
                    if (!escaped && value == '"')
                    {
                        try { return new PacketJsonSerializer().Deserialize<string>(text.Substring(start, at - start)); }
                        catch { Fail(); }
                    }
                    // Only a backslash that is not itself escaped arms the flag, so in "a\\" the
                    // second backslash does not escape the closing quote.
                    escaped = !escaped && value == '\\';
                }
                // Text ending before a closing quote fails.
                Fail();
                return null;
            }
        }
    }

    public static class MappingContract
    {
        public static MappingFile Parse(string json)
        {
            IDictionary<string, object> document = ContractJson.Object(ContractJson.Read(json), "schemaVersion", "originalPath", "fields");
            // schemaVersion must be the integer 1 exactly; 1.0 fails in Integer before this
            // comparison.
            if (ContractJson.Integer(ContractJson.Required(document, "schemaVersion")) != 1L) throw new InvalidDataException("Unsupported mapping schemaVersion.");
            MappingFile file = new MappingFile { originalPath = ContractJson.Text(ContractJson.Required(document, "originalPath")) };
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in ContractJson.Array(ContractJson.Required(document, "fields")))
            {
                IDictionary<string, object> value = ContractJson.Object(item, "pset", "property", "parameterId", "parameterName", "dataType", "unitKey");
                MappingField field = new MappingField { pset = ContractJson.Text(ContractJson.Required(value, "pset")), property = ContractJson.Text(ContractJson.Required(value, "property")), dataType = ContractJson.Text(ContractJson.Required(value, "dataType")) };
                object optional;
                // An explicit null is treated the same as an absent optional property.
                if (value.TryGetValue("parameterId", out optional) && optional != null) field.parameterId = ContractJson.Integer(optional);
                if (value.TryGetValue("parameterName", out optional) && optional != null) field.parameterName = ContractJson.Text(optional);
                if (value.TryGetValue("unitKey", out optional) && optional != null) field.unitKey = ContractJson.Text(optional);
                // A field must name a target by id or name; long.MinValue is refused as an id, and
                // a second field with the same pset and property fails when keys.Add returns
                // false.
                if ((!field.parameterId.HasValue && field.parameterName == null) || field.parameterId == long.MinValue || !keys.Add(Key(field.pset, field.property))) throw new InvalidDataException("Missing/duplicate mapping target or IFC field.");
                file.fields.Add(field);
            }
            // The count limit is checked only once every field has been read and validated.
            if (file.fields.Count > 10000) throw new InvalidDataException("Too many mapping fields.");
            return file;
        }

        internal static string Key(string pset, string property)
        {
            // Encodes the pair as a JSON array, e.g. ["Pset_A","Prop"]; ToSelections compares this
            // text with Change.FieldKey, so both must use the same form.
            return ContractJson.Write(new[] { pset, property });
        }

        public static string Serialize(MappingFile file)
        {
            string value = ContractJson.Write(file);
            // The round trip makes any output that Parse would reject throw here instead of being
            // returned.
            Parse(value);
            return value;
        }

        public static MappingFile FromSelections(ReturnPacket packet, Dictionary<string, long> mappings, List<ParameterChoice> choices, string originalPath)
        {
            MappingFile file = new MappingFile { originalPath = originalPath };
            // Several changes can share a FieldKey; only the first of each group describes the
            // mapped field.
            foreach (Change change in packet.changes.GroupBy(change => change.FieldKey).Select(group => group.First()))
            {
                long id;
                // Fields without a chosen parameter are left out of the file.
                if (!mappings.TryGetValue(change.FieldKey, out id)) continue;
                ParameterChoice choice = choices.FirstOrDefault(item => item.Id == id);
                if (choice == null) throw new InvalidDataException("Mapping target is unavailable.");
                // parameterName is null when the choice has no Parameter, leaving the field
                // matched by id alone.
                file.fields.Add(new MappingField { pset = change.pset, property = change.property, parameterId = id, parameterName = choice.Parameter?.Definition.Name, dataType = TypedValues.TypeOf(change), unitKey = Unit(change) });
            }
            return file;
        }

        internal static string Unit(Change change)
        {
            string family = TypedValues.Family(TypedValues.TypeOf(change));
            // Other families return null, so ToSelections then needs a null unitKey in the file as
            // well.
            return family == "length" || family == "area" || family == "volume" ? TypedValues.Unit(change) : null;
        }

        public static Dictionary<string, long> ToSelections(ReturnPacket packet, MappingFile file, List<ParameterChoice> choices)
        {
            Dictionary<string, long> selections = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (MappingField field in file.fields)
            {
                // A file field with no matching change in the current packet fails along with type
                // or unit mismatches below.
                Change change = packet.changes.FirstOrDefault(item => item.FieldKey == Key(field.pset, field.property));
                if (change == null || TypedValues.TypeOf(change) != field.dataType || Unit(change) != field.unitKey) throw new InvalidDataException("Mapping type/unit does not match this IFC field: " + field.pset + "." + field.property);
                // Id and name filters apply only when set; with parameterId 42 and parameterName
                // "Mark" only a choice with Id 42 whose definition is named Mark qualifies, and
                // zero or two matches throw.
                List<ParameterChoice> matches = choices.Where(choice => choice.Parameter != null && (!field.parameterId.HasValue || choice.Id == field.parameterId.Value) && (field.parameterName == null || choice.Parameter.Definition.Name == field.parameterName)).ToList();
                if (matches.Count != 1) throw new InvalidDataException("Mapping target missing or ambiguous: " + field.parameterName);
                // Add throws if two file fields resolve to the same FieldKey.
                selections.Add(change.FieldKey, matches[0].Id);
            }
            return selections;
        }
    }

    /// <summary>
    /// Counts of an update run, with reasons tallying occurrences per reason string.
    /// </summary>
    public sealed class UpdateSummary
    {
        public int written { get; set; }
        public int skipped { get; set; }
        public int blocked { get; set; }
        public Dictionary<string, int> reasons { get; set; } = new Dictionary<string, int>();
    }

    public sealed class CompareRowJson
    {
        public string key { get; set; }
        public long? elementId { get; set; }
        public string ifcGuid { get; set; }
        public string field { get; set; }
        public string parameter { get; set; }
        public long parameterId { get; set; }
        public string dataType { get; set; }
        public string unit { get; set; }
        public bool sourcePresent { get; set; }
        public object sourceValue { get; set; }
        public bool currentHasValue { get; set; }
        public object currentValue { get; set; }
        public object proposedValue { get; set; }
        public string statusCode { get; set; }
        public string diagnostic { get; set; }
        public bool writable { get; set; }
        public string token { get; set; }
    }

    public sealed class CompareResultJson
    {
        /// <summary>
        /// New results start as schema 1 carrying the ModelInputApi.ApiVersion constant.
        /// </summary>
        public int schemaVersion { get; set; } = 1;
        public string apiVersion { get; set; } = ModelInputApi.ApiVersion;
        public bool ok { get; set; }
        public string sourceSha256 { get; set; }
        public List<CompareRowJson> rows { get; set; } = new List<CompareRowJson>();
        public List<string> warnings { get; set; } = new List<string>();
        public string errorCode { get; set; }
        public string error { get; set; }
    }

    public sealed class ApplyRowJson
    {
        public string key { get; set; }
        public long? elementId { get; set; }
        public string statusCode { get; set; }
        public string reasonCode { get; set; }
        public string diagnostic { get; set; }
    }

    public sealed class ApplyResultJson
    {
        public int schemaVersion { get; set; } = 1;
        public string apiVersion { get; set; } = ModelInputApi.ApiVersion;
        public bool ok { get; set; }
        public bool dryRun { get; set; }
        public int written { get; set; }
        public int wouldWrite { get; set; }
        public int skipped { get; set; }
        public int blocked { get; set; }
        public List<ApplyRowJson> rows { get; set; } = new List<ApplyRowJson>();
        public Dictionary<string, int> reasons { get; set; } = new Dictionary<string, int>();
        public List<string> warnings { get; set; } = new List<string>();
        public string errorCode { get; set; }
        public string error { get; set; }
    }

    public sealed class SelectionRow
    {
        public string key { get; set; }
        public string token { get; set; }
    }

    /// <summary>
    /// A new instance starts as schema 1 with no rows.
    /// </summary>
    public sealed class SelectionFile
    {
        public int schemaVersion { get; set; } = 1;
        public List<SelectionRow> rows { get; set; } = new List<SelectionRow>();
    }
}
