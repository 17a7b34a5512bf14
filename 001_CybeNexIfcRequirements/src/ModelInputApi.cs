/*
 * Compares an IFC or BCF return source against a Revit project and applies selected parameter
 * changes through a JSON contract. CompareJson runs Prepare to load the source, match each change
 * to an element and resolve mapped parameters, then returns one row per change with a SHA-256
 * token. ApplyJson runs the same preparation again and accepts only selected rows whose recomputed
 * token equals the one the caller sent back. A valid selection therefore needs a CompareJson call
 * made earlier in the same session, and the document, source and row state must be unchanged since
 * then. Both entry points report failures as JSON with an error code and never throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CybeNex.IfcRequirements
{
    /// <summary>
    /// Each member is sent to callers through ToString, so renaming a member changes the strings in
    /// the JSON contract.
    /// </summary>
    public enum ModelInputReasonCode
    {
        CHANGE, CONFLICT, NEW_FIELD, ALREADY_APPLIED, MISSING_PARAMETER,
        TYPE_MISMATCH, ELEMENT_NOT_FOUND, READ_ONLY, OWNED_BY_OTHER_USER,
        CATEGORY_MISMATCH, SOURCE_VALUE_MISSING, CLEAR_VALUE,
        MAPPING_COLLISION, INVALID_REQUEST, STALE_COMPARISON, NOT_SELECTED,
        DRY_RUN, WRITTEN, TRANSACTION_FAILED, DOCUMENT_NOT_PROJECT,
        DOCUMENT_READ_ONLY, ACTIVE_TRANSACTION
    }

    public static class ModelInputApi
    {
        public const string ApiVersion = "1.0";
        /// <summary>
        /// A new value is created each time the class is loaded, and it goes into every token, so
        /// tokens from an earlier session never match.
        /// </summary>
        private static readonly string SessionNonce = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Carries a contract error code that ErrorCode returns unchanged, so guard failures can be
        /// told apart from generic INVALID_REQUEST and TRANSACTION_FAILED.
        /// </summary>
        private sealed class ApiGuardException : InvalidOperationException
        {
            public string Code;
            public ApiGuardException(string code, string message) : base(message) { Code = code; }
        }

        /// <summary>
        /// This path only reads. RequireDocument is called with apply false, so a read-only
        /// document or an open transaction is accepted here.
        /// </summary>
        public static string CompareJson(Document doc, string sourcePath, string mappingJson)
        {
            try
            {
                RequireDocument(doc, false);
                string sourceHash;
                List<string> warnings;
                List<ImportRow> rows = Prepare(doc, sourcePath, mappingJson, true, out sourceHash, out warnings);
                return ContractJson.Write(new CompareResultJson
                {
                    ok = true, sourceSha256 = sourceHash, warnings = warnings,
                    rows = rows.Select(row => JsonRow(doc, row, sourceHash)).ToList()
                });
            }
            catch (Exception ex)
            {
                // Any failure, including bad mapping JSON or a missing file, comes back as
                // ok=false with a code rather than as an exception.
                return ContractJson.Write(new CompareResultJson { ok = false, errorCode = ErrorCode(ex), error = ex.Message });
            }
        }

        public static string ApplyJson(Document doc, string sourcePath, string mappingJson, string selectionJson, bool dryRun)
        {
            var result = new ApplyResultJson { dryRun = dryRun };
            try
            {
                // Checked before the source is read, so a blocked document fails fast and no rows
                // are reported.
                RequireDocument(doc, true);
                Dictionary<string, string> selected = ParseSelection(selectionJson);
                string sourceHash;
                List<string> compareWarnings;
                List<ImportRow> rows = Prepare(doc, sourcePath, mappingJson, false, out sourceHash, out compareWarnings);
                result.warnings = compareWarnings;
                var allowed = new HashSet<string>(rows.Select(row => row.Change.Key), StringComparer.Ordinal);
                // One unknown key aborts the whole request as INVALID_REQUEST before any row is
                // added, so the result has no rows.
                if (selected.Keys.Any(key => !allowed.Contains(key))) throw new InvalidDataException("Selection contains an unknown row key.");
                var toApply = new List<ImportRow>();
                foreach (ImportRow row in rows)
                {
                    string token;
                    bool hasSelection = selected.TryGetValue(row.Change.Key, out token);
                    // The token is recomputed from the current state. If another edit has changed
                    // a row's current value since the compare, the row's token differs and that
                    // row is reported as stale.
                    CompareRowJson json = JsonRow(doc, row, sourceHash);
                    ApplyRowJson item = new ApplyRowJson { key = row.Change.Key, elementId = row.ElementId == null ? new long?() : row.ElementId.Value, statusCode = row.Code.ToString(), diagnostic = row.Diagnostic };
                    // The order of these checks matters. A selected row that is already applied
                    // counts as skipped, and a blocked row stays blocked whether or not it was
                    // selected, before its token is ever compared.
                    if (row.Code == ModelInputReasonCode.ALREADY_APPLIED)
                    {
                        item.reasonCode = ModelInputReasonCode.ALREADY_APPLIED.ToString();
                        result.skipped++;
                    }
                    else if (!ImportCommand.CanApply(row.Code) || row.Parameter == null)
                    {
                        item.reasonCode = row.Code.ToString();
                        result.blocked++;
                    }
                    else if (!hasSelection)
                    {
                        item.reasonCode = ModelInputReasonCode.NOT_SELECTED.ToString();
                        result.skipped++;
                    }
                    else if (!string.Equals(json.token, token, StringComparison.Ordinal))
                    {
                        item.reasonCode = ModelInputReasonCode.STALE_COMPARISON.ToString();
                        result.blocked++;
                    }
                    else
                    {
                        row.Apply = true;
                        toApply.Add(row);
                        item.reasonCode = dryRun ? ModelInputReasonCode.DRY_RUN.ToString() : ModelInputReasonCode.WRITTEN.ToString();
                    }
                    result.rows.Add(item);
                }
                // The batch is all-or-nothing. If any row is stale, every row marked WRITTEN or
                // DRY_RUN is also marked stale. For example, three selected rows with one stale
                // token give blocked = 3 and wouldWrite = 0.
                if (result.rows.Any(row => row.reasonCode == ModelInputReasonCode.STALE_COMPARISON.ToString()))
                {
                    foreach (ApplyRowJson row in result.rows.Where(row => row.reasonCode == ModelInputReasonCode.WRITTEN.ToString() || row.reasonCode == ModelInputReasonCode.DRY_RUN.ToString()))
                    { row.reasonCode = ModelInputReasonCode.STALE_COMPARISON.ToString(); result.blocked++; }
                    toApply.Clear();
                }
                result.wouldWrite = toApply.Count;
                // written is set only after ApplyRows returns. If ApplyRows throws, control passes
                // to the catch block, which resets the counts to zero.
                if (!dryRun && toApply.Count > 0) { ImportCommand.ApplyRows(doc, toApply); result.written = toApply.Count; }
                result.ok = true;
            }
            catch (Exception ex)
            {
                // Rows that were headed for writing are marked TRANSACTION_FAILED and added to
                // blocked. Skipped and blocked counts recorded earlier in the loop are kept.
                foreach (ApplyRowJson row in result.rows.Where(row => row.reasonCode == ModelInputReasonCode.WRITTEN.ToString() || row.reasonCode == ModelInputReasonCode.DRY_RUN.ToString()))
                { row.reasonCode = ModelInputReasonCode.TRANSACTION_FAILED.ToString(); result.blocked++; }
                result.written = 0; result.wouldWrite = 0;
                result.ok = false; result.errorCode = ErrorCode(ex); result.error = ex.Message;
            }
            // Built on both the success and the failure path, so the tally always matches the
            // final reason codes on the rows.
            result.reasons = result.rows.GroupBy(row => row.reasonCode).ToDictionary(group => group.Key, group => group.Count());
            return ContractJson.Write(result);
        }

        private static Dictionary<string, string> ParseSelection(string json)
        {
            // schemaVersion must equal 1. Any other value, or a missing member, raises
            // InvalidDataException and the request fails.
            IDictionary<string, object> root = ContractJson.Object(ContractJson.Read(json), "schemaVersion", "rows");
            if (ContractJson.Integer(ContractJson.Required(root, "schemaVersion")) != 1) throw new InvalidDataException("Unsupported selection schemaVersion.");
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (object rowValue in ContractJson.Array(ContractJson.Required(root, "rows")))
            {
                IDictionary<string, object> row = ContractJson.Object(rowValue, "key", "token");
                string key = ContractJson.Text(ContractJson.Required(row, "key"));
                string token = ContractJson.Text(ContractJson.Required(row, "token"));
                // Tokens must be 64 hex characters, the length of a SHA-256 hex string.
                // Uri.IsHexDigit also accepts uppercase, but JsonRow emits lowercase, so an
                // uppercased token passes this check and is later reported as STALE_COMPARISON.
                if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c)) || result.ContainsKey(key)) throw new InvalidDataException("Duplicate selection or invalid comparison token.");
                result.Add(key, token);
            }
            return result;
        }

        private static List<ImportRow> Prepare(Document doc, string sourcePath, string mappingJson, bool compareOnly, out string sourceHash, out List<string> warnings)
        {
            warnings = new List<string>();
            MappingFile file = MappingContract.Parse(mappingJson);
            // Both the returned source and the original IFC must be rooted paths that exist. A
            // null sourcePath becomes "" and fails the rooted check.
            if (!Path.IsPathRooted(sourcePath ?? "") || !Path.IsPathRooted(file.originalPath) || !File.Exists(sourcePath) || !File.Exists(file.originalPath))
                throw new InvalidDataException("Returned source and originalPath must be existing absolute local paths.");
            // The source is hashed before it is parsed and again afterwards. A file that is
            // rewritten during the load is rejected instead of being compared against mixed
            // content.
            sourceHash = HashFile(sourcePath);
            ReturnPacket packet;
            string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (extension == ".ifc") packet = ReturnPacket.Load(sourcePath, file.originalPath);
            else if (extension == ".bcf" || extension == ".bcfzip")
            {
                BcfImportSource source = BcfImportSource.Load(sourcePath, file.originalPath);
                packet = source.Packet;
                warnings.AddRange(source.Warnings);
                // Inserted at index 0 so this warning comes before any warnings produced by the
                // BCF loader.
                warnings.Insert(0, "BCF does not authenticate authorship or certify that the manually selected original IFC is the intended project revision. Review source/mapping/values before applying.");
            }
            else throw new InvalidDataException("Expected IFC or BCF source.");
            if (HashFile(sourcePath) != sourceHash) throw new InvalidDataException("Source changed while comparing.");
            Dictionary<string, List<Element>> index = ImportCommand.BuildIndex(doc);
            // ToDictionary throws ArgumentException on duplicate change keys, which ErrorCode
            // reports as INVALID_REQUEST. Match can return null for a GUID with no element, and
            // such changes are filtered out below.
            Dictionary<string, Element> resolved = packet.changes.ToDictionary(change => change.Key, change => ImportCommand.Match(index, change.guid));
            // Candidate parameters are collected from every matched element and deduplicated by
            // parameter id, keeping the first occurrence.
            List<ParameterChoice> parameters = resolved.Values.Where(target => target != null)
                .SelectMany(target => target.Parameters.Cast<Parameter>())
                .GroupBy(parameter => parameter.Id.Value).Select(group => new ParameterChoice(group.First())).ToList();
            Dictionary<string, long> mappedParameters = ResolveMappings(packet, file, parameters);
            List<ImportRow> rows = ImportCommand.BuildRows(packet, resolved, mappedParameters, compareOnly);
            foreach (ImportRow row in rows)
            {
                // For a row with no resolved parameter, the configured name is shown so the
                // diagnostic names what was expected.
                MappingField config = file.fields.FirstOrDefault(field => MappingContract.Key(field.pset, field.property) == row.Change.FieldKey);
                if (config != null && row.Parameter == null && config.parameterName != null)
                {
                    row.ParameterName = config.parameterName;
                    row.Diagnostic = ImportCommand.Describe(row);
                }
            }
            return rows;
        }

        private static Dictionary<string, long> ResolveMappings(ReturnPacket packet, MappingFile file, List<ParameterChoice> choices)
        {
            var result = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (MappingField field in file.fields)
            {
                string key = MappingContract.Key(field.pset, field.property);
                Change change = packet.changes.FirstOrDefault(item => item.FieldKey == key);
                // Every mapping field must match a source change by field key, data type and unit.
                // A single mismatch fails the whole request.
                if (change == null || TypedValues.TypeOf(change) != field.dataType || MappingContract.Unit(change) != field.unitKey)
                    throw new InvalidDataException("Mapping type/unit or field does not match the source.");
                // A null parameterId or parameterName places no constraint on that property. If
                // both are null, every candidate matches, and more than one candidate gives the
                // ambiguity error.
                var matched = choices.Where(choice => (!field.parameterId.HasValue || choice.Id == field.parameterId.Value)
                    && (field.parameterName == null || choice.Parameter.Definition.Name == field.parameterName)).ToList();
                if (matched.Count > 1) throw new InvalidDataException("Ambiguous parameter name. Specify parameterId.");
                // With no match, the configured id is used, or long.MinValue when none is given.
                // Two fields with the same key make Add throw ArgumentException.
                if (matched.Count == 1) result.Add(key, matched[0].Id);
                else result.Add(key, field.parameterId == null ? long.MinValue : field.parameterId.Value);
            }
            return result;
        }

        /// <summary>
        /// Builds the row view shared by compare and apply. The writable and diagnostic fields are
        /// not hashed into the token, so changes to them alone do not make a selection stale.
        /// </summary>
        private static CompareRowJson JsonRow(Document doc, ImportRow row, string sourceHash)
        {
            var json = new CompareRowJson
            {
                key = row.Change.Key,
                elementId = row.ElementId == null ? new long?() : row.ElementId.Value,
                ifcGuid = row.Change.guid, field = row.Change.FieldKey, parameter = row.ParameterName,
                parameterId = row.ParameterId, dataType = TypedValues.TypeOf(row.Change), unit = MappingContract.Unit(row.Change),
                sourcePresent = row.Change.before.present, sourceValue = row.Change.before.value,
                currentHasValue = row.CurrentHasValue, currentValue = row.CurrentRaw, proposedValue = row.Change.after,
                statusCode = row.Code.ToString(), diagnostic = row.Diagnostic,
                writable = row.Parameter != null && !row.Parameter.IsReadOnly && ImportCommand.CanEdit(doc, doc.GetElement(row.ElementId))
            };
            // The token covers the session, the document identity, the source hash and the row's
            // current and proposed values. Changing any of them, such as reloading the source with
            // a different hash, invalidates earlier selections.
            json.token = HashText(ContractJson.Write(new
            {
                sessionNonce = SessionNonce, documentIdentity = doc.GetHashCode(), projectIdentity = doc.ProjectInformation.UniqueId,
                documentTitle = doc.Title, documentPath = doc.PathName, sourceHash = sourceHash, key = json.key,
                elementId = json.elementId, parameterId = json.parameterId, dataType = json.dataType, unit = json.unit,
                sourcePresent = json.sourcePresent, sourceValue = json.sourceValue,
                currentHasValue = json.currentHasValue, currentValue = json.currentValue,
                proposedValue = json.proposedValue, statusCode = json.statusCode
            }));
            return json;
        }

        private static void RequireDocument(Document doc, bool apply)
        {
            // Family documents and invalid or null documents are rejected for both compare and
            // apply.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument) throw new ApiGuardException("DOCUMENT_NOT_PROJECT", "Open a project document.");
            if (apply && doc.IsReadOnly) throw new ApiGuardException("DOCUMENT_READ_ONLY", "The project is read-only.");
            // IsModifiable is true while a transaction is open. Applying needs its own
            // transaction, so it refuses to run inside the caller's.
            if (apply && doc.IsModifiable) throw new ApiGuardException("ACTIVE_TRANSACTION", "ApplyJson owns its transaction; close the caller transaction first.");
        }

        private static string ErrorCode(Exception error)
        {
            ApiGuardException guard = error as ApiGuardException;
            if (guard != null) return guard.Code;
            // Data, argument and IO errors count as request problems. Any other exception is
            // reported as TRANSACTION_FAILED.
            return error is InvalidDataException || error is ArgumentException || error is IOException ? "INVALID_REQUEST" : "TRANSACTION_FAILED";
        }

        private static string HashText(string value)
        {
            // Produces lowercase hex, 64 characters for a SHA-256 digest. ParseSelection validates
            // tokens against this format.
            using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(item => item.ToString("x2")));
        }

        private static string HashFile(string path)
        {
            // Streams the file instead of reading it into memory. The file is opened again on each
            // call, which lets Prepare detect a change between its two hashes.
            using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(input).Select(item => item.ToString("x2")));
        }
    }
}
