/*
 * Runs a Revit command that takes proposed property values from an IFC file or a BCF package,
 * matches each change to one model element by IFC GUID, lets the user map fields to instance
 * parameters, previews the classified rows and, unless only comparing, writes the chosen values in
 * one transaction. Run drives the flow: two file dialogs, packet loading, BuildIndex and Match to
 * find targets, the mapping form filling the chosen dictionary, BuildRows to classify each change,
 * the preview form, then ApplyRows and Summarize. ApplyRows re-reads every parameter against the
 * state BuildRows captured and rolls back the whole import if anything differs. ShowIn3D is handed
 * to the preview as a callback that frames a row's element in a sectioned 3D view.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WinForms = System.Windows.Forms;

namespace CybeNex.IfcRequirements;

[Transaction(TransactionMode.Manual)]
public sealed class ImportCommand : IExternalCommand
{
    /// <summary>
    /// Execute always takes the writing path (compareOnly false); compare-only mode is reached only
    /// by calling Run directly.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => Run(commandData, ref message, false);

    /// <summary>
    /// compareOnly relaxes the read-only checks on the document and its parameters and stops after
    /// the preview without writing. Every user cancel returns Cancelled, and any exception becomes
    /// the message with Result.Failed.
    /// </summary>
    internal static Result Run(ExternalCommandData commandData, ref string message, bool compareOnly)
    {
        try
        {
            L.Configure(commandData.Application.Application.Language.ToString());
            var doc = commandData.Application.ActiveUIDocument?.Document;
            // Family documents are always refused; a read-only project is accepted only in compare
            // mode, because nothing is written there.
            if (doc == null || doc.IsFamilyDocument || (!compareOnly && doc.IsReadOnly))
                throw new InvalidOperationException(L.T("Otwórz projekt architekta. Aktualizacja wymaga możliwości edycji."));
            string source;
            using (var open = new WinForms.OpenFileDialog { Filter = "IFC / BCF 3.0 (*.ifc;*.bcf;*.bcfzip)|*.ifc;*.bcf;*.bcfzip", Title = L.T("IFC lub BCF 3.0 z IFC Snippet") })
            {
                if (open.ShowDialog() != WinForms.DialogResult.OK) return Result.Cancelled;
                source = open.FileName;
            }
            string originalIfcPath;
            // The original IFC is asked for whether the first file is IFC or BCF; cancelling
            // either dialog ends the command.
            using (var openSource = new WinForms.OpenFileDialog { Filter = "IFC (*.ifc)|*.ifc", Title = L.T("Pierwotny IFC przekazany branżyście — kontrola źródła") })
            {
                if (openSource.ShowDialog() != WinForms.DialogResult.OK) return Result.Cancelled;
                originalIfcPath = openSource.FileName;
            }
            ReturnPacket packet;
            // Only an .ifc extension, in any letter case, goes straight to ReturnPacket.Load; .bcf
            // and .bcfzip go through BcfImportSource, whose warnings are shown and must be
            // confirmed before continuing.
            if (Path.GetExtension(source).Equals(".ifc", StringComparison.OrdinalIgnoreCase))
                packet = ReturnPacket.Load(source, originalIfcPath);
            else
            {
                var bcf = BcfImportSource.Load(source, originalIfcPath);
                packet = bcf.Packet;
                var bcfDialog = new TaskDialog("cybeNex ModelInput — BCF 3.0")
                {
                    MainInstruction = L.T("Proponowane właściwości z IFC Snippet"),
                    MainContent = L.T("Źródłowy IFC wybrano ręcznie. BCF nie poświadcza autora ani zgodności z tą wersją modelu. Sprawdź przypisania i wartości przed zapisem.\nZmiany: ") + packet.changes.Count + L.T(". Pominięcia: ") + bcf.Warnings.Count + ".",
                    ExpandedContent = string.Join("\n", bcf.Warnings.Take(200).Select(warning => L.T(warning))),
                    CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel
                };
                if (bcfDialog.Show() != TaskDialogResult.Ok) return Result.Cancelled;
            }
            if (packet.changes.Count == 0) { TaskDialog.Show("cybeNex ModelInput", L.T("Brak nowych wartości do importu.")); return Result.Cancelled; }
            var index = BuildIndex(doc);
            // Keyed by each change's Key, so duplicate keys make ToDictionary throw and the
            // command fails. Values may be null where Match finds no element or more than one.
            var targets = packet.changes.ToDictionary(c => c.Key, c => Match(index, c.guid));
            // Offers the union of parameters of all matched elements, dropping None and ElementId
            // storage and, when writing, read-only ones. Grouping by id keeps one choice per
            // parameter id, taken from its first occurrence, sorted by label.
            var parameters = targets.Values.Where(e => e != null).SelectMany(e => e.Parameters.Cast<Parameter>())
                .Where(p => p.StorageType != StorageType.None && p.StorageType != StorageType.ElementId && (compareOnly || !p.IsReadOnly))
                .GroupBy(p => p.Id.Value).Select(g => new ParameterChoice(g.First())).OrderBy(p => p.Label).ToList();
            // Filled by the mapping form with field key to parameter id, then read by BuildRows.
            var chosen = new Dictionary<string, long>();
            using (var form = ImportDialogs.BuildMappingForm(packet, parameters, chosen, compareOnly, originalIfcPath))
                if (form.ShowDialog(new ModelInputWindowOwner(commandData.Application.MainWindowHandle)) != WinForms.DialogResult.OK)
                    return Result.Cancelled;
            var rows = BuildRows(packet, targets, chosen, compareOnly);
            var uidoc = commandData.Application.ActiveUIDocument;
            // The three callbacks select one row's element, select a list's distinct non-null
            // elements, and frame one element in 3D.
            using (var preview = new PreviewForm(rows, compareOnly, row => uidoc.Selection.SetElementIds(new[] { row.ElementId }),
                list => uidoc.Selection.SetElementIds(list.Where(r => r.ElementId != null).Select(r => r.ElementId).Distinct().ToList()),
                row => ShowIn3D(uidoc, row.ElementId)))
                if (preview.ShowDialog(new ModelInputWindowOwner(commandData.Application.MainWindowHandle)) != WinForms.DialogResult.OK) return Result.Cancelled;
            if (compareOnly) return Result.Succeeded;
            // ALREADY_APPLIED rows are dropped here even if ticked; ApplyRows also filters by
            // CanApply.
            var selected = rows.Where(r => r.Apply && r.Parameter != null && r.Code != ModelInputReasonCode.ALREADY_APPLIED).ToList();
            if (selected.Count == 0) { TaskDialog.Show("cybeNex ModelInput", L.T("Nie wybrano zmian możliwych do zapisania.")); return Result.Cancelled; }
            ApplyRows(doc, selected);
            // ApplyRows throws on any failure, so reaching this line means its transaction
            // committed.
            var summary = Summarize(rows, selected.Count);
            TaskDialog.Show("cybeNex ModelInput", L.F("{0} zapisano; {1} pominięto; {2} zablokowano. Projekt nie został zapisany na dysku.", summary.written, summary.skipped, summary.blocked) + "\n" +
                string.Join("\n", summary.reasons.Select(reason => reason.Key + ": " + reason.Value)));
            return Result.Succeeded;
        }
        catch (Exception ex) { message = L.T(ex.Message); return Result.Failed; }
    }

    /// <summary>
    /// Refuses an already modifiable document, because it opens its own transaction. Ownership is
    /// checked for every row before the transaction starts; inside it each row is checked again for
    /// editability, for compatibility (called with true where BuildRows passed false), and for
    /// HasValue and raw value equal to those BuildRows recorded at preview time. Any mismatch or
    /// rejected write throws, so the import is all or nothing.
    /// </summary>
    public static void ApplyRows(Document doc, IEnumerable<ImportRow> rows)
    {
        if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly || doc.IsModifiable)
            throw new InvalidOperationException(L.T("Otwórz projekt architekta. Aktualizacja wymaga możliwości edycji."));
        var selected = rows.Where(r => r.Apply && CanApply(r.Code) && r.Parameter != null).ToList();
        if (selected.Count == 0) return;
        // Runs before Start so an element owned by another user fails the import before any
        // transaction is opened.
        foreach (var row in selected)
        {
            var target = doc.GetElement(row.ElementId);
            if (!CanEdit(doc, target)) throw new InvalidOperationException(L.T("Element jest edytowany przez innego użytkownika."));
        }
        using var transaction = new Transaction(doc, L.T("cybeNex ModelInput — wymagania z IFC"));
        transaction.Start();
        try
        {
            foreach (var row in selected)
            {
                var target = doc.GetElement(row.ElementId);
                var parameter = FindParameter(target, row.ParameterId);
                // Example: the preview read 30 into CurrentRaw; if someone changed it to 45 before
                // confirming, this comparison fails and every row is rolled back.
                if (!CanEdit(doc, target) || !ParameterValues.Compatible(parameter, row.Change, true) || parameter.HasValue != row.CurrentHasValue || !object.Equals(ParameterValues.Read(parameter), row.CurrentRaw))
                    throw new InvalidOperationException(L.T("Model zmienił się po podglądzie. Cały import zostanie wycofany."));
                if (!ParameterValues.Write(parameter, ParameterValues.Native(row.Change, row.Change.after)))
                    throw new InvalidOperationException(L.T("Revit odrzucił zapis parametru."));
            }
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(L.T("Revit nie zatwierdził importu."));
        }
        catch
        {
            // Rolls back only while still Started; after a failed Commit the status has already
            // moved on. The rethrow lets Run report the message.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Returns null on success, otherwise a notice or the text of the last caught error. Errors
    /// from activating the view and from showing the element are caught, so selection still
    /// happens.
    /// </summary>
    public static string ShowIn3D(UIDocument uidoc, ElementId id)
    {
        var doc = uidoc?.Document;
        var element = id == null ? null : doc?.GetElement(id);
        var box = element?.get_BoundingBox(null);
        if (box == null) return L.T("Element nie ma geometrii 3D.");
        var view = uidoc.ActiveView as View3D;
        // Uses the active view only if it is a non-template orthographic 3D view; otherwise picks
        // any such view, with names that are "{3D}" or start with "{3D" sorted first because true
        // orders before false when descending.
        if (view == null || view.IsTemplate || view.IsPerspective)
            view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate && !v.IsPerspective)
                .OrderByDescending(v => v.Name == "{3D}" || v.Name.StartsWith("{3D")).FirstOrDefault();
        // With no usable view and no way to open a transaction (read-only or already modifiable),
        // no view can be created, so it gives up early.
        if (view == null && (doc.IsReadOnly || doc.IsModifiable))
            return L.T("Brak widoku 3D w projekcie. Utwórz widok 3D i spróbuj ponownie.");
        var diagonal = box.Max - box.Min;
        // Margin is 35% of the largest box extent, but at least 1.5 internal units (feet).
        // Example: a 10 x 2 x 3 box gives 3.5; a 2 x 1 x 1 box gives 0.7, raised to 1.5.
        var margin = Math.Max(1.5, 0.35 * Math.Max(diagonal.X, Math.Max(diagonal.Y, diagonal.Z)));
        var section = new BoundingBoxXYZ { Min = box.Min - new XYZ(margin, margin, margin), Max = box.Max + new XYZ(margin, margin, margin) };
        string error = null;
        // The section box is changed only when a transaction can be opened; in a read-only
        // document an existing view is still activated without it.
        if (!doc.IsReadOnly && !doc.IsModifiable) using (var transaction = new Transaction(doc, L.T("cybeNex ModelInput — przekrój 3D")))
        {
            try
            {
                transaction.Start();
                if (view == null)
                {
                    // Creating an isometric view needs a 3D ViewFamilyType; the first one found is
                    // used.
                    var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                    if (type == null) throw new InvalidOperationException(L.T("Brak widoku 3D w projekcie. Utwórz widok 3D i spróbuj ponownie."));
                    view = View3D.CreateIsometric(doc, type.Id);
                }
                view.IsSectionBoxActive = true;
                view.SetSectionBox(section);
                transaction.Commit();
            }
            catch (Exception ex) { if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack(); error = ex.Message; }
        }
        // Reached with no view only when creation failed, so the caught error is returned if there
        // is one.
        if (view == null) return error ?? L.T("Brak widoku 3D w projekcie. Utwórz widok 3D i spróbuj ponownie.");
        try { if (uidoc.ActiveView.Id != view.Id) uidoc.ActiveView = view; }
        catch (Exception ex) { error = ex.Message; }
        uidoc.Selection.SetElementIds(new[] { id });
        try { uidoc.ShowElements(id); uidoc.RefreshActiveView(); }
        catch (Exception ex) { error = ex.Message; }
        return error;
    }

    /// <summary>
    /// Family documents are counted as read-only along with truly read-only ones.
    /// </summary>
    static bool DocumentReadOnly(Element element) => element.Document.IsReadOnly || element.Document.IsFamilyDocument;

    /// <summary>
    /// In a non-workshared project only the document checks apply; in a workshared one only
    /// elements owned by another user are refused.
    /// </summary>
    public static bool CanEdit(Document doc, Element element) =>
        element != null && doc != null && !doc.IsFamilyDocument && !doc.IsReadOnly &&
        (!doc.IsWorkshared || WorksharingUtils.GetCheckoutStatus(doc, element.Id) != CheckoutStatus.OwnedByOtherUser);

    /// <summary>
    /// Exactly these five codes may be written; every other code set in BuildRows, including
    /// ALREADY_APPLIED, is not.
    /// </summary>
    public static bool CanApply(ModelInputReasonCode code) =>
        code == ModelInputReasonCode.CHANGE || code == ModelInputReasonCode.CONFLICT ||
        code == ModelInputReasonCode.NEW_FIELD || code == ModelInputReasonCode.SOURCE_VALUE_MISSING ||
        code == ModelInputReasonCode.CLEAR_VALUE;
    /// <summary>
    /// blocked counts rows whose code cannot be written, excluding ALREADY_APPLIED; skipped is the
    /// rest after written, so already applied and unticked writable rows count as skipped. Example:
    /// 10 rows, 4 written, 3 blocked gives 3 skipped. reasons groups unticked or unwritable rows by
    /// code name.
    /// </summary>
    public static UpdateSummary Summarize(IEnumerable<ImportRow> rows, int written)
    {
        var list = rows.ToList();
        return new UpdateSummary {
            written = written, blocked = list.Count(row => !CanApply(row.Code) && row.Code != ModelInputReasonCode.ALREADY_APPLIED),
            skipped = list.Count - written - list.Count(row => !CanApply(row.Code) && row.Code != ModelInputReasonCode.ALREADY_APPLIED),
            reasons = list.Where(row => !row.Apply || !CanApply(row.Code)).GroupBy(row => row.Code.ToString()).ToDictionary(group => group.Key, group => group.Count())
        };
    }
    /// <summary>
    /// Builds the IFC type, an arrow and a Revit family label; any family not listed gets the last,
    /// catch-all label.
    /// </summary>
    static string ExpectedType(Change change) => TypedValues.TypeOf(change) + " → Revit " + L.T(TypedValues.Family(TypedValues.TypeOf(change)) switch { "text"=>"Tekst","integer"=>"Liczba całkowita","boolean"=>"Tak/Nie","number"=>"Liczba","length"=>"Długość","area"=>"Powierzchnia","volume"=>"Objętość",_=>"Nieobsługiwany typ"});

    /// <summary>
    /// The closing sentence is a fixed hint for MISSING_PARAMETER and TYPE_MISMATCH, otherwise the
    /// row's status text.
    /// </summary>
    public static string Describe(ImportRow row) =>
        L.F("Parametr: {0}; oczekiwany typ: {1}; kategoria: {2}. {3}", row.ParameterName, row.ExpectedType, row.Category,
            row.Code == ModelInputReasonCode.MISSING_PARAMETER ? L.T("Dodaj edytowalny parametr instancji do tej kategorii i ponów mapowanie.") :
            row.Code == ModelInputReasonCode.TYPE_MISMATCH ? L.T("Zmień przypisanie na zgodny typ parametru instancji.") : L.T(row.Status));
    /// <summary>
    /// Joins the fallback name, element id, level name and mark with " · ", skipping empty parts; a
    /// null target gives the fallback alone.
    /// </summary>
    static string ElementDisplay(Element target, string fallback)
    {
        if (target == null) return fallback;
        var mark = ParameterMatcher.ElementMark(target);
        var level = target.LevelId == ElementId.InvalidElementId ? null : target.Document.GetElement(target.LevelId)?.Name;
        return fallback + " · " + target.Id.Value + (string.IsNullOrEmpty(level) ? "" : " · " + level) + (string.IsNullOrEmpty(mark) ? "" : " · " + mark);
    }

    /// <summary>
    /// Maps each key to every element carrying it, skipping element types, elements without a
    /// category and link instances. Keys come from non-blank string IfcGUID parameters and from the
    /// compressed export id; the per-element set stops one element being listed twice when both
    /// sources give the same key.
    /// </summary>
    public static Dictionary<string, List<Element>> BuildIndex(Document doc)
    {
        var index = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
        foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.Category != null && e is not RevitLinkInstance))
        {
            var keys = new HashSet<string>();
            foreach (Parameter parameter in element.GetParameters("IfcGUID"))
                if (parameter.StorageType == StorageType.String && !string.IsNullOrWhiteSpace(parameter.AsString())) keys.Add(parameter.AsString());
            // An ArgumentException from GetExportId is ignored, leaving that element indexed only
            // by its IfcGUID parameter.
            try { keys.Add(ReturnPacket.CompressGuid(ExportUtils.GetExportId(doc, element.Id))); } catch (ArgumentException) { }
            foreach (var key in keys)
            {
                if (!index.TryGetValue(key, out var list)) index[key] = list = new List<Element>();
                list.Add(element);
            }
        }
        return index;
    }

    /// <summary>
    /// Only a key held by exactly one element matches; a GUID shared by two elements yields null
    /// and later ELEMENT_NOT_FOUND.
    /// </summary>
    public static Element Match(Dictionary<string, List<Element>> index, string guid) =>
        index.TryGetValue(guid, out var list) && list.Count == 1 ? list[0] : null;

    public static Parameter FindParameter(Element element, long id) => element?.Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id.Value == id);

    /// <summary>
    /// Only the listed IFC classes are supported, case-insensitively, and only when the element's
    /// category equals the mapped one.
    /// </summary>
    static bool SupportedCategory(Element element, string ifcClass)
    {
        var categories = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase) {
            ["IfcWall"] = BuiltInCategory.OST_Walls, ["IfcWallStandardCase"] = BuiltInCategory.OST_Walls,
            ["IfcSlab"] = BuiltInCategory.OST_Floors, ["IfcDoor"] = BuiltInCategory.OST_Doors,
            ["IfcWindow"] = BuiltInCategory.OST_Windows, ["IfcRoof"] = BuiltInCategory.OST_Roofs,
            ["IfcSpace"] = BuiltInCategory.OST_Rooms };
        return categories.TryGetValue(ifcClass, out var category) && element.Category.Id.Value == (long)category;
    }

    /// <summary>
    /// For each change the first failing check decides the code, in this order: target, category,
    /// parameter, read-only, ownership, compatibility, then the value comparisons. Only CHANGE rows
    /// start ticked, and not in compare mode.
    /// </summary>
    public static List<ImportRow> BuildRows(ReturnPacket packet, Dictionary<string, Element> targets, Dictionary<string, long> mappings, bool compareOnly = false)
    {
        var rows = new List<ImportRow>();
        foreach (var change in packet.changes)
        {
            targets.TryGetValue(change.Key, out var target);
            // When the field has no mapping, parameterId is left at 0 and the parameter is null,
            // giving MISSING_PARAMETER if the target passed.
            Parameter parameter = mappings.TryGetValue(change.FieldKey, out var parameterId) ? FindParameter(target, parameterId) : null;
            var row = new ImportRow { Change = change, ElementId = target?.Id, ParameterId = parameterId, Parameter = parameter };
            if (target == null) { row.Status = "Brak jednoznacznego GUID"; row.Code = ModelInputReasonCode.ELEMENT_NOT_FOUND; }
            else if (!SupportedCategory(target, change.ifcClass)) { row.Status = "Nieobsługiwana lub inna kategoria"; row.Code = ModelInputReasonCode.CATEGORY_MISMATCH; row.Parameter = null; }
            else if (parameter == null) { row.Status = "Niezgodny typ lub brak parametru instancji"; row.Code = ModelInputReasonCode.MISSING_PARAMETER; }
            else if (!compareOnly && (parameter.IsReadOnly || DocumentReadOnly(target))) { row.Status = "Parametr jest tylko do odczytu."; row.Code = ModelInputReasonCode.READ_ONLY; row.Parameter = null; }
            else if (!compareOnly && !CanEdit(target.Document, target)) { row.Status = "Element jest edytowany przez innego użytkownika."; row.Code = ModelInputReasonCode.OWNED_BY_OTHER_USER; row.Parameter = null; }
            else if (!ParameterValues.Compatible(parameter, change, false)) { row.Status = "Niezgodny typ lub brak parametru instancji"; row.Code = ModelInputReasonCode.TYPE_MISMATCH; row.Parameter = null; }
            else try
            {
                // An InvalidDataException from converting or reading values marks the row
                // TYPE_MISMATCH.
                var desired = ParameterValues.Native(change, change.after);
                row.CurrentHasValue = parameter.HasValue; row.CurrentRaw = ParameterValues.Read(parameter); row.Current = ParameterValues.Display(parameter, change);
                // Example with before 30 and after 60: current 60 gives ALREADY_APPLIED, current
                // 30 gives CHANGE, current 45 gives CONFLICT because the model no longer holds the
                // handed-over value. An empty current value also conflicts unless the desired
                // value is a string.
                if (row.CurrentHasValue && ParameterValues.Equal(row.CurrentRaw, desired)) { row.Status = "Już zastosowano"; row.Code = ModelInputReasonCode.ALREADY_APPLIED; }
                else if (!change.before.present) { row.Status = "Nowe pole — sprawdź przypisanie"; row.Code = ModelInputReasonCode.NEW_FIELD; }
                else if (change.before.value == null) { row.Status = "Brak wartości źródłowej — sprawdź"; row.Code = ModelInputReasonCode.SOURCE_VALUE_MISSING; }
                else if ((!row.CurrentHasValue && !(desired is string)) || !ParameterValues.Equal(row.CurrentRaw, ParameterValues.Native(change, change.before.value))) { row.Status = "KONFLIKT — wymaga decyzji"; row.Code = ModelInputReasonCode.CONFLICT; }
                else if (desired is string s && s == "") { row.Status = "Usunięcie wartości — wymaga decyzji"; row.Code = ModelInputReasonCode.CLEAR_VALUE; }
                else { row.Status = "Zgodne ze źródłem"; row.Code = ModelInputReasonCode.CHANGE; row.Apply = !compareOnly; }
            }
            catch (InvalidDataException ex) { row.Status = ex.Message; row.Code = ModelInputReasonCode.TYPE_MISMATCH; row.Parameter = null; }
            // These display fields are filled for every row whatever its code, falling back to the
            // packet's names when no parameter or target was found.
            row.ParameterName = parameter?.Definition.Name ?? change.property;
            row.Category = target?.Category?.Name ?? change.ifcClass;
            row.ExpectedType = ExpectedType(change);
            row.ElementDisplay = ElementDisplay(target, change.elementName);
            row.ReviewElement = target;
            row.ReviewParameter = parameter;
            row.Diagnostic = Describe(row);
            rows.Add(row);
        }
        // After all rows exist, any element and parameter pair targeted by more than one
        // still-writable row blocks all of them, so two changes never write the same parameter.
        // Rows already cleared of their parameter are left out of this check.
        foreach (var group in rows.Where(r => r.Parameter != null).GroupBy(r => r.ElementId.Value + ":" + r.ParameterId).Where(g => g.Count() > 1))
            foreach (var row in group)
            {
                row.Status = "Kolizja przypisań — zmień mapowanie";
                row.Code = ModelInputReasonCode.MAPPING_COLLISION;
                row.Parameter = null;
                row.Diagnostic = Describe(row);
                row.Apply = false;
            }
        return rows;
    }
}
