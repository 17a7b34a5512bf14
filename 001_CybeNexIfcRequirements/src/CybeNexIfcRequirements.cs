/*
 * Reads an IFC STEP file returned from an editor, extracts the single base64 JSON change packet
 * embedded in it, and validates that packet against both the returned file and the original source
 * file. It then builds a WinForms dialog that maps each changed IFC field to a Revit instance
 * parameter. PacketJsonSerializer limits JSON size and depth, and turns untyped values into
 * primitives. ReturnPacket.Load runs cheap text and header checks first, then per-change rules,
 * the SHA-256 match of the original, and finally FullIfcPacketValidator. Change.FieldKey groups
 * changes by pset/property, and the dialog writes the chosen parameter ids into the caller's
 * dictionary, with long.MinValue meaning "unassigned".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CybeNex.IfcRequirements {
    /// <summary>
    /// Wraps System.Text.Json with a length limit and a depth limit, and turns every failure into
    /// InvalidDataException.
    /// </summary>
    internal sealed class PacketJsonSerializer
    {
        /// <summary>
        /// Counted in UTF-16 characters (string.Length), not bytes; the default is 2,097,152.
        /// </summary>
        internal int MaxJsonLength { get; set; } = 2 * 1024 * 1024;
        internal int RecursionLimit { get; set; } = 100;
        /// <summary>
        /// Options are rebuilt on every call, so changes to RecursionLimit made after construction
        /// still apply.
        /// </summary>
        private JsonSerializerOptions Options()
        {
            return new JsonSerializerOptions {
                MaxDepth = RecursionLimit,
                Converters = { new PrimitiveValueConverter() }
            };
        }
        internal T Deserialize<T>(string json)
        {
            // A null input is rejected with the same message as an oversized one.
            if (json == null || json.Length > MaxJsonLength) throw new InvalidDataException(L.T("Pakiet JSON przekracza limit."));
            // JsonException is wrapped with the original as the inner exception, so callers see
            // InvalidDataException for malformed JSON.
            try { return JsonSerializer.Deserialize<T>(json, Options()); }
            catch (JsonException e) { throw new InvalidDataException(L.T("Nieprawidłowy pakiet JSON."), e); }
        }
        internal string Serialize(object value)
        {
            var json = JsonSerializer.Serialize(value, Options());
            // The limit is checked only after the full string has been produced.
            if (json.Length > MaxJsonLength) throw new InvalidDataException(L.T("Pakiet JSON przekracza limit."));
            return json;
        }
        /// <summary>
        /// Used for properties declared as object (after, kind, value), so they come back as plain
        /// CLR values instead of JsonElement wherever possible.
        /// </summary>
        private sealed class PrimitiveValueConverter : JsonConverter<object>
        {
            public override object Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.String: return reader.GetString();
                    case JsonTokenType.True: return true;
                    case JsonTokenType.False: return false;
                    case JsonTokenType.Null: return null;
                    case JsonTokenType.Number:
                        // Integral numbers that fit become long and others become double: 42 gives
                        // 42L, while 4.5 and 1e30 give doubles.
                        if (reader.TryGetInt64(out long integer)) return integer;
                        return reader.GetDouble();
                    default:
                        // Arrays and objects stay JsonElement; Clone is required because the
                        // JsonDocument is disposed when the using block ends.
                        using (JsonDocument document = JsonDocument.ParseValue(ref reader)) return document.RootElement.Clone();
                }
            }
            /// <summary>
            /// A bare object instance is written as {} here, because serializing it again as
            /// typeof(object) would pick this converter again and recurse.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
            {
                if (value == null) writer.WriteNullValue();
                else if (value.GetType() == typeof(object)) { writer.WriteStartObject(); writer.WriteEndObject(); }
                else JsonSerializer.Serialize(writer, value, value.GetType(), options);
            }
        }
    }
    /// <summary>
    /// Packet carried inside the returned IFC; lowercase property names match the JSON keys
    /// exactly.
    /// </summary>
    public sealed class ReturnPacket
    {
        /// <summary>
        /// IFC compressed GUID: 22 base-64 digits, where the first digit holds only the top 2 of
        /// 128 bits, so it lies in 0–3.
        /// </summary>
        private static readonly Regex GuidPattern = new Regex("^[0-3][0-9A-Za-z_$]{21}$");
        /// <summary>
        /// Captures the GUID of each IFCPROJECT entity; Load requires exactly one match per file.
        /// </summary>
        private static readonly Regex ProjectPattern = new Regex("IFCPROJECT\\s*\\(\\s*'([0-3][0-9A-Za-z_$]{21})'", RegexOptions.IgnoreCase);
        public int schemaVersion { get; set; }
        public string product { get; set; }
        public string projectGuid { get; set; }
        public string sourceIfcSha256 { get; set; }
        public string createdUtc { get; set; }
        public List<Change> changes { get; set; }
        /// <summary>
        /// Checks the file size before reading; the limit is 104,857,600 bytes.
        /// </summary>
        private static byte[] ReadBytes(string path)
        {
            // The prototype deliberately reads the complete small file into memory.
            var limit = 100L * 1024 * 1024;
            if (new FileInfo(path).Length > limit) throw new InvalidDataException(L.T("Limit prototypu: 100 MB."));
            return File.ReadAllBytes(path);
        }
        /// <summary>
        /// returnedPath is the edited IFC holding the packet and originalPath is the source IFC;
        /// any failed check throws and returns no packet.
        /// </summary>
        public static ReturnPacket Load(string returnedPath, string originalPath)
        {
            var returnedBytes = ReadBytes(returnedPath);
            // Lenient decoding, so invalid bytes do not throw here; only the embedded packet is
            // decoded strictly.
            var returned = Encoding.UTF8.GetString(returnedBytes);
            // Requires the STEP header, an IFC4 or IFC2X3 FILE_SCHEMA, and the STEP trailer.
            if (!returned.TrimStart().StartsWith("ISO-10303-21;", StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(returned, "FILE_SCHEMA\\s*\\(\\s*\\(\\s*'(IFC4|IFC2X3)'\\s*\\)\\s*\\)", RegexOptions.IgnoreCase) ||
                !returned.TrimEnd().EndsWith("END-ISO-10303-21;", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(L.T("Wymagany plik IFC4 albo IFC2x3 STEP."));
            var packetEntities = Regex.Matches(returned, "IFCPROPERTYSINGLEVALUE\\s*\\(\\s*'cybeNexChangeSet'\\s*,\\s*\\$\\s*,\\s*IFCTEXT\\s*\\(\\s*'([A-Za-z0-9+/=]+)'\\s*\\)\\s*,\\s*\\$\\s*\\)", RegexOptions.IgnoreCase);
            // Zero or several carrier properties are both rejected, so the packet source is never
            // ambiguous.
            if (packetEntities.Count != 1) throw new InvalidDataException(L.T("Wymagany jeden pakiet zmian z edytora cybeNex."));
            // Strict UTF-8 decoding throws on invalid byte sequences inside the decoded base64.
            var json = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(packetEntities[0].Groups[1].Value));
            // Looser size and tighter depth than the serializer defaults: 104,857,600 characters
            // and depth 32.
            var packet = new PacketJsonSerializer { MaxJsonLength = 100 * 1024 * 1024, RecursionLimit = 32 }.Deserialize<ReturnPacket>(json);
            // Header checks: version 1 or 2, the exact product string, a compressed project GUID,
            // a lowercase 64-character hex hash, and a non-null change list.
            if (packet==null || ((packet.schemaVersion!=1 && packet.schemaVersion!=2) || packet.product!="cybeNex IFC Requirements Prototype" || !GuidPattern.IsMatch(packet.projectGuid??"") || !Regex.IsMatch(packet.sourceIfcSha256??"","^[a-f0-9]{64}$") || packet.changes==null)) throw new InvalidDataException(L.T("Nieobsługiwana lub niekompletna lista zmian."));
            var returnedProjects = ProjectPattern.Matches(returned);
            // The returned file's only project must be the one the packet claims.
            if(returnedProjects.Count!=1 || returnedProjects[0].Groups[1].Value!=packet.projectGuid) throw new InvalidDataException(L.T("Projekt pakietu i IFC są różne."));
            var changeKeys=new HashSet<string>();
            // Rejects incomplete changes, names over 255 characters, the carrier's own
            // pset/property names, and repeated element+field keys found through changeKeys.
            foreach(var c in packet.changes){ if(c==null || !GuidPattern.IsMatch(c.guid??"") || string.IsNullOrWhiteSpace(c.ifcClass) || string.IsNullOrWhiteSpace(c.pset) || c.pset.Length>255 || c.pset=="cybeNex_ReturnPacket" || string.IsNullOrWhiteSpace(c.property) || c.property.Length>255 || c.property=="cybeNexChangeSet" || c.after==null || c.before==null || !changeKeys.Add(c.Key)) throw new InvalidDataException(L.T("Niejednoznaczna lub nieprawidłowa zmiana."));
                // In version 2, a missing dataType is accepted only for a plain string value with
                // no unit fields.
                if(packet.schemaVersion==2 && c.dataType==null && (!(c.after is string) || c.unitInfo!=null || c.unitKey!=null || c.unitID.HasValue)) throw new InvalidDataException(L.T("Brak typu danych pola."));
                var type=TypedValues.TypeOf(c); TypedValues.Validate(c.after,type);
                // The before value is validated only when it existed and was not null.
                if(c.before.present && c.before.value!=null) TypedValues.Validate(c.before.value,type);
                // A change may not alter the declared type of an existing field.
                if(c.before.dataType!=null && c.before.dataType!=type) throw new InvalidDataException(L.T("Zmiana typu istniejącego pola."));
                // Version 1 packets may carry only text-family values, with no unit data.
                if(packet.schemaVersion==1 && (TypedValues.Family(type)!="text" || c.unitKey!=null || (c.unitID.HasValue || c.unitInfo!=null))) throw new InvalidDataException(L.T("Typowane pole wymaga pakietu wersji 2.")); }
            // Every change sharing a pset/property must resolve to one type, because the mapping
            // dialog shows one row per FieldKey using its first change.
            if(packet.changes.GroupBy(c=>c.FieldKey).Any(g=>g.Select(TypedValues.TypeOf).Distinct().Count()!=1)) throw new InvalidDataException(L.T("Pole ma różne typy danych."));
            var originalBytes=ReadBytes(originalPath);
            // Lowercase hex of the digest, matching the pattern required for sourceIfcSha256.
            using(var hash=SHA256.Create()) if(string.Concat(hash.ComputeHash(originalBytes).Select(b=>b.ToString("x2")))!=packet.sourceIfcSha256) throw new InvalidDataException(L.T("To nie jest pierwotny IFC użyty przez branżystę. Hash pliku jest inny."));
            var original = Encoding.UTF8.GetString(originalBytes);
            var originalProjects = ProjectPattern.Matches(original);
            if(originalProjects.Count!=1 || originalProjects[0].Groups[1].Value!=packet.projectGuid) throw new InvalidDataException(L.T("Inny projekt w źródłowym IFC."));
            // Runs last, after the cheaper checks have passed.
            FullIfcPacketValidator.Validate(packet,returnedBytes,originalBytes);
            return packet;
        }
        /// <summary>
        /// Encodes the 128-bit GUID as 22 base-64 digits, most significant first. An all-f GUID
        /// gives value 2^128−1, whose top digit is floor(value/64^21) = 3, so the result is "3"
        /// followed by 21 "$".
        /// </summary>
        public static string CompressGuid(Guid guid)
        {
            // The leading "0" keeps BigInteger from reading a high first hex digit as a negative
            // number.
            var value = BigInteger.Parse("0" + guid.ToString("N"), System.Globalization.NumberStyles.HexNumber);
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
            var result = new char[22];
            for (var i = 21; i >= 0; i--) { result[i] = chars[(int)(value % 64)]; value /= 64; }
            return new string(result);
        }
    }
    /// <summary>
    /// present tells a property that did not exist apart from one that existed with a null value.
    /// </summary>
    public sealed class BeforeValue
    {
        public bool present { get; set; }
        public object value { get; set; }
        public object kind { get; set; }
        public string dataType { get; set; }
        public long? unitID { get; set; }
    }
    public sealed class FieldUnit
    {
        public string label { get; set; }
        public string source { get; set; }
    }
    /// <summary>
    /// One edit of one property on one element, identified by its compressed guid.
    /// </summary>
    public sealed class Change
    {
        public string guid { get; set; }
        public string elementName { get; set; }
        public string ifcClass { get; set; }
        public string pset { get; set; }
        public string property { get; set; }
        public BeforeValue before { get; set; }
        public object after { get; set; }
        public object kind { get; set; }
        public string dataType { get; set; }
        public string unitKey { get; set; }
        public long? unitID { get; set; }
        public FieldUnit unitInfo { get; set; }
        /// <summary>
        /// A JSON array keeps names apart that plain concatenation would merge: pset "A_B" with
        /// property "C" gives ["A_B","C"], distinct from pset "A" with property "_BC".
        /// </summary>
        public string FieldKey => new PacketJsonSerializer().Serialize(new[] { pset, property });
        /// <summary>
        /// guid is validated as exactly 22 characters, so the prefix cannot run into FieldKey.
        /// </summary>
        public string Key => guid + FieldKey;
    }
    internal static class ImportDialogs
    {
        /// <summary>
        /// Keeps only letters and digits, lowercased: "Pset_WallCommon" becomes "psetwallcommon",
        /// and null becomes "".
        /// </summary>
        private static string Norm(string text) { return new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant(); }
        /// <summary>
        /// Returns the Id of the single parameter whose normalized name matches, or long.MinValue
        /// when none or several match.
        /// </summary>
        internal static long AutoMatch(Change field, IEnumerable<ParameterChoice> choices)
        {
            // Candidates: pset + property, short prefix + property, property; two equal matches stay ambiguous.
            var list = choices.Where(c => c.Parameter != null).ToList();
            // Text before the first underscore; a pset without an underscore yields the whole
            // pset, which the check below excludes.
            var manufacturer = (field.pset ?? "").Split('_')[0];
            // For pset "ABC_Fire" and property "Rating", the candidates are "abcfirerating",
            // "abcrating" and "rating", tried in that order.
            var candidates = new List<string> { Norm(field.pset + field.property) };
            if (manufacturer.Length > 0 && manufacturer.Length <= 4 &&
                !manufacturer.Equals("Pset", StringComparison.OrdinalIgnoreCase) && manufacturer != field.pset)
                candidates.Add(Norm(manufacturer + field.property));
            candidates.Add(Norm(field.property));
            // The first candidate with any hit decides: several hits stop the search as ambiguous
            // instead of falling through to a shorter candidate.
            foreach (var candidate in candidates.Where(c=>c.Length>0).Distinct())
            {
                var exact = list.Where(c => Norm(c.Parameter.Definition.Name) == candidate).ToList();
                if (exact.Count == 1) return exact[0].Id;
                if (exact.Count > 1) return long.MinValue;
            }
            return long.MinValue;
        }
        /// <summary>
        /// Fills the caller-owned mappings dictionary only when the user continues. compareOnly
        /// relaxes the compatibility filter and lets the user continue without assignments;
        /// originalPath is used only for export.
        /// </summary>
        internal static Form BuildMappingForm(ReturnPacket packet, List<ParameterChoice> choices,
            Dictionary<string, long> mappings, bool compareOnly = false, string originalPath = null)
        {
            var form = new ModelInputForm
            {
                Text = L.T("cybeNex ModelInput — przypisz pola IFC"), Width = 1100, Height = 660,
                MinimumSize = new Size(980, 560), StartPosition = FormStartPosition.CenterParent
            };
            // One row per distinct pset/property; Load guarantees every change in a group has the
            // same type.
            var fields = packet.changes.GroupBy(c => c.FieldKey).Select(g => g.First()).ToList();
            var shell = new ModelInputShell(form, true, compareOnly, fields.Count);
            var grid = new DataGridView { Name = "MappingGrid", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, EditMode = DataGridViewEditMode.EditOnEnter, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            ModelInputShell.Grid(grid);
            grid.BindingContext = form.BindingContext;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; grid.RowTemplate.MinimumHeight = 36;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText= L.T("Pole IFC"), ReadOnly=true });
            grid.Columns.Add(new DataGridViewComboBoxColumn { HeaderText= L.T("Parametr instancji Revita"), FlatStyle=FlatStyle.Flat });
            var ambiguous = false; var matched=0;
            foreach (var field in fields)
            {
                // The row Tag keeps the change so its FieldKey can be recovered on continue,
                // import and export.
                var row = grid.Rows.Add(field.pset + " / " + field.property + " · " + TypedValues.TypeOf(field)); grid.Rows[row].Tag = field;
                var cell = (DataGridViewComboBoxCell)grid.Rows[row].Cells[1];
                // The first option is the blank choice offered before the compatible parameters.
                var options = new List<ParameterChoice> { new ParameterChoice() };
                options.AddRange(choices.Where(c => ParameterValues.Compatible(c.Parameter, field, !compareOnly)));
                // Set when at least one compatible parameter exists for any field; this only
                // decides which notice text is shown.
                ambiguous |= options.Count > 1;
                // Binding by Id makes the cell value the parameter's long Id.
                cell.DataSource = options; cell.DisplayMember = "Label"; cell.ValueMember = "Id";
                var auto = AutoMatch(field, options);
                cell.Value = auto;
                if (auto != long.MinValue) { matched++; cell.Style.BackColor = Color.FromArgb(220, 243, 227);
                    cell.ToolTipText = L.T("Przypisano automatycznie po nazwie. Sprawdź."); }
            }
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            var continueButton = ModelInputShell.Button(L.T("Podgląd zmian"), true); continueButton.Name="MappingNext"; continueButton.Enabled = compareOnly || matched>0;
            // Commits combo selections at once, so CellValueChanged and the button state update on
            // pick rather than when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += (_, __) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (_, __) => continueButton.Enabled = compareOnly || grid.Rows.Cast<DataGridViewRow>().Any(row => row.Cells[1].Value is long && (long)row.Cells[1].Value != long.MinValue);
            continueButton.Click += (_, __) => {
                grid.EndEdit();
                // Unassigned rows are skipped; existing dictionary entries for other keys stay,
                // and entries for the same key are overwritten.
                foreach (DataGridViewRow row in grid.Rows) { var selected=(long)row.Cells[1].Value; if(selected!=long.MinValue) mappings[((Change)row.Tag).FieldKey]=selected; }
                form.DialogResult = DialogResult.OK; form.Close();
            };
            var cancel = ModelInputShell.Button(L.T("Anuluj"), false); cancel.DialogResult = DialogResult.Cancel; form.CancelButton = cancel;
            // Text priority: automatic matches, then available compatible choices, then the
            // compare-only or preparation hints.
            var notice = new Label { Name="MappingNotice", Text=matched>0
                ? L.F("Automatycznie przypisano {0} z {1} pól po nazwie. Sprawdź przypisania przed podglądem.", matched, fields.Count)
                : (ambiguous ? L.T("Lista pokazuje zgodne typy danych. Nieprzypisane pola zobaczysz w podglądzie.")
                : (compareOnly ? L.T("Brak zgodnych parametrów instancji. Możesz porównać nieprzypisane pola.")
                : L.T("Brak zgodnych parametrów instancji. Przygotuj je w projekcie Revit i ponów import.")) ), Dock=DockStyle.Top, Height=50, ForeColor=ModelInputShell.Muted };
            var mappingTools = new FlowLayoutPanel { Name="MappingTools", Dock=DockStyle.Top, Height=54, WrapContents=false };
            var importButton = ModelInputShell.Button(L.T("Importuj mapowanie"), false); importButton.Name="MappingImport"; importButton.Width=210;
            var exportButton = ModelInputShell.Button(L.T("Eksportuj mapowanie"), false); exportButton.Name="MappingExport"; exportButton.Width=210;
            // Same collection as the continue handler, but type-checked, so the export never casts
            // a missing value.
            Func<Dictionary<string,long>> selections = () => { grid.EndEdit(); var result = new Dictionary<string,long>(); foreach (DataGridViewRow row in grid.Rows) { var selected = row.Cells[1].Value; if (selected is long && (long)selected != long.MinValue) result[((Change)row.Tag).FieldKey] = (long)selected; } return result; };
            importButton.Click += (_, __) => {
                using (var ofd = new OpenFileDialog { Filter = "ModelInput JSON (*.json)|*.json", Title = L.T("Plik mapowania ModelInput") }) { if (ofd.ShowDialog(form) != DialogResult.OK) return;
                    // Two passes: every imported id is first checked against that row's compatible
                    // options, throwing before any cell changes, so a rejected file leaves the
                    // grid untouched; the second pass sets rows and clears those absent from the
                    // file.
                    try { var file = MappingContract.Parse(File.ReadAllText(ofd.FileName)); var result = MappingContract.ToSelections(packet, file, choices); foreach (DataGridViewRow row in grid.Rows) { long id; if (result.TryGetValue(((Change)row.Tag).FieldKey, out id) && !((List<ParameterChoice>)((DataGridViewComboBoxCell)row.Cells[1]).DataSource).Any(choice => choice.Id == id)) throw new InvalidOperationException(L.T("Zmień przypisanie na zgodny typ parametru instancji.")); } foreach (DataGridViewRow row in grid.Rows) { long id; row.Cells[1].Value = result.TryGetValue(((Change)row.Tag).FieldKey, out id) ? id : long.MinValue; } }
                    catch (Exception error) { MessageBox.Show(form, L.T("Nie można wczytać mapowania: ") + L.T(error.Message), "ModelInput", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            };
            exportButton.Click += (_, __) => {
                // Export writes the current grid selections, not the dictionary passed in.
                using (var sfd = new SaveFileDialog { Filter = "ModelInput JSON (*.json)|*.json", Title = L.T("Plik mapowania ModelInput"), FileName = "ModelInput-mapping.json", DefaultExt = "json", AddExtension = true, OverwritePrompt = true })
                { if (sfd.ShowDialog(form) != DialogResult.OK) return; try { File.WriteAllText(sfd.FileName, MappingContract.Serialize(MappingContract.FromSelections(packet, selections(), choices, originalPath))); } catch (Exception error) { MessageBox.Show(form, L.T("Nie można zapisać mapowania: ") + L.T(error.Message), "ModelInput", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
            };
            mappingTools.Controls.Add(importButton); mappingTools.Controls.Add(exportButton);
            var tableCard = new ModelInputCard(); tableCard.Dock = DockStyle.Fill; tableCard.Controls.Add(grid);
            // The order of these additions decides how the fill card and the two top-docked panels
            // are stacked.
            shell.Content.Controls.Add(tableCard); shell.Content.Controls.Add(notice); shell.Content.Controls.Add(mappingTools);
            shell.AddFooter(new Label { Text = L.T("Przypisania dotyczą parametrów instancji.") }, continueButton, cancel);
            return form;
        }
    }
}
