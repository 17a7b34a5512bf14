/*
 * Tests the add-in's Revit side from end to end, on documents opened from JSON model files written
 * to the temp folder. Each element built here carries the same fixed set of parameters, so changes
 * and mappings can refer to them by id. Rows tests go through the same steps as the add-in: build
 * an index of the document, match each change by its compressed GUID, then classify it with
 * BuildRows. The tests drive Summarize, ApplyRows, ShowIn3D, the mapping and preview forms, ribbon
 * startup and the JSON API against these documents, and they check both the written parameter
 * values and the reason codes.
 */
using System.Globalization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CybeNex.IfcRequirements;
using WinForms = System.Windows.Forms;

// L's language and the WinForms message loop are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModelInput.Tests;

/// <summary>
/// The Revit side of the add-in on stand-in documents read from model files made here.
/// </summary>
public class RevitSideTests
{
    /// <summary>
    /// Builds the compressed GUID for element n by padding n to twelve digits as the last group of
    /// the GUID. For example, 10 becomes …-000000000010, which matches the exportGuid written by
    /// Element. No document here has element 99, so Guid(99) never matches anything.
    /// </summary>
    internal static string Guid(int n) => ReturnPacket.CompressGuid(new Guid("00000000-0000-0000-0000-" + n.ToString("D12")));

    /// <summary>
    /// Every element gets type 3 and level 2, which ModelFile always supplies, and a 10 × 1 × 10
    /// box. Its parameters are FireRating (100, left without a value when fireRating is null),
    /// Width (101, 0.5 in internal units), the read-only Locked (104), Comment and COMMENT (105 and
    /// 106, both without values) and a built-in Mark. The extra text is spliced in before the
    /// parameters, which is how an owner is added.
    /// </summary>
    static string Element(int id, string category, string fireRating, string extra = "") =>
        "{\"id\":" + id + ",\"name\":\"W" + id + "\",\"category\":\"" + category + "\",\"type\":3,\"level\":2,\"exportGuid\":\"00000000-0000-0000-0000-" + id.ToString("D12") + "\",\"box\":[[0,0,0],[10,1,10]]" + extra + ",\"parameters\":[" +
        "{\"id\":100,\"name\":\"FireRating\",\"type\":\"text\"" + (fireRating == null ? "" : ",\"value\":\"" + fireRating + "\"") + "}," +
        "{\"id\":101,\"name\":\"Width\",\"type\":\"length\",\"value\":0.5},{\"id\":104,\"name\":\"Locked\",\"type\":\"text\",\"readOnly\":true,\"value\":\"A\"}," +
        "{\"id\":105,\"name\":\"Comment\",\"type\":\"text\"},{\"id\":106,\"name\":\"COMMENT\",\"type\":\"text\"},{\"id\":\"ALL_MODEL_MARK\",\"name\":\"Mark\",\"type\":\"text\",\"value\":\"M-" + id + "\"}]}";

    /// <summary>
    /// flags is raw JSON spliced in after "user", for example ,"readOnly":true or
    /// ,"workshared":true. The fixed elements give every element its type and level, plus a 3D view
    /// and a view family type.
    /// </summary>
    internal static string ModelFile(string flags, params string[] elements)
    {
        // Each call writes a file with a unique name, so tests never share a model file.
        var path = Path.Combine(Path.GetTempPath(), "model-" + System.Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{\"title\":\"Test\",\"user\":\"me\"" + flags + ",\"elements\":[{\"id\":1,\"kind\":\"projectInformation\"},{\"id\":2,\"kind\":\"level\",\"name\":\"Level 1\"}," +
            "{\"id\":3,\"kind\":\"type\",\"familyName\":\"Basic Wall\",\"name\":\"Generic\"},{\"id\":20,\"kind\":\"view3D\",\"name\":\"{3D}\"},{\"id\":21,\"kind\":\"viewFamilyType\",\"viewFamily\":\"ThreeDimensional\"}" +
            string.Concat(elements.Select(e => "," + e)) + "]}");
        return path;
    }

    internal static Document Open(string flags, params string[] elements) => new Application().OpenDocumentFile(ModelFile(flags, elements));

    /// <summary>
    /// present = false means the field had no value on the before side, and BuildRows reports that
    /// as NEW_FIELD. Passing a null before with present left true gives SOURCE_VALUE_MISSING
    /// instead.
    /// </summary>
    static Change Text(int element, string property, object before, string after, bool present = true, string ifcClass = "IfcWall") =>
        new Change { guid = Guid(element), elementName = "W" + element, ifcClass = ifcClass, pset = "Pset_Test", property = property, after = after, before = new BeforeValue { present = present, value = before } };

    /// <summary>
    /// Both values are in millimetres and typed as lengths. 152.4 mm equals the 0.5 ft that Element
    /// stores, and 304.8 mm should be written as 1.0 ft.
    /// </summary>
    static Change Width(int element, double beforeMm, double afterMm) =>
        new Change { guid = Guid(element), ifcClass = "IfcWall", pset = "Pset_Test", property = "Width", dataType = "IFCLENGTHMEASURE", unitInfo = new FieldUnit { label = "mm" }, after = afterMm, before = new BeforeValue { present = true, value = beforeMm, dataType = "IFCLENGTHMEASURE" } };

    /// <summary>
    /// The index is built once per call. Rebuilding the rows after a write therefore compares the
    /// changes with the document as it is now.
    /// </summary>
    static List<ImportRow> Rows(Document doc, ReturnPacket packet, Dictionary<string, long> mappings, bool compareOnly = false)
    {
        var index = ImportCommand.BuildIndex(doc);
        return ImportCommand.BuildRows(packet, packet.changes.ToDictionary(c => c.Key, c => ImportCommand.Match(index, c.guid)), mappings, compareOnly);
    }

    static Dictionary<string, long> Map(params (string property, long id)[] pairs) => pairs.ToDictionary(p => MappingContract.Key("Pset_Test", p.property), p => p.id);

    static Parameter Param(Document doc, int element, long id) => ImportCommand.FindParameter(doc.GetElement(new ElementId(element)), id);

    /// <summary>
    /// Text(10, "FireRating", "EI30", "EI60")
    /// </summary>
    [Fact]
    public void Import_writes_ticked_rows_in_internal_units_rolls_back_on_drift_and_then_reads_as_applied()
    {
        var doc = Open("", Element(10, "OST_Walls", "EI30"));
        var packet = new ReturnPacket { changes = new List<Change> { Text(10, "FireRating", "EI30", "EI60"), Width(10, 152.4, 304.8) } };
        var mappings = Map(("FireRating", 100), ("Width", 101));
        var rows = Rows(doc, packet, mappings);
        Assert.All(rows, r => Assert.Equal(ModelInputReasonCode.CHANGE, r.Code));
        Assert.All(rows, r => Assert.True(r.Apply));

        // Another change to Width after the preview: the whole import, FireRating included, is undone.
        using (var t = new Transaction(doc, "drift")) { t.Start(); Param(doc, 10, 101).Set(0.7); t.Commit(); }
        // The drift on Width is seen at apply time, after the rows were built. The error also
        // undoes the FireRating row that had already passed.
        var error = Assert.Throws<InvalidOperationException>(() => ImportCommand.ApplyRows(doc, rows));
        Assert.Equal(L.T("Model zmienił się po podglądzie. Cały import zostanie wycofany."), error.Message);
        // FireRating still reads EI30, so nothing from the failed import remains. IsModifiable
        // being false shows that no transaction was left open.
        Assert.Equal("EI30", Param(doc, 10, 100).AsString());
        Assert.False(doc.IsModifiable);

        // Putting Width back to its previewed 0.5 and rebuilding the rows lets the same packet
        // apply cleanly.
        using (var t = new Transaction(doc, "restore")) { t.Start(); Param(doc, 10, 101).Set(0.5); t.Commit(); }
        ImportCommand.ApplyRows(doc, Rows(doc, packet, mappings));
        Assert.Equal("EI60", Param(doc, 10, 100).AsString());
        // The 304.8 mm target is stored as 1.0 in internal units.
        Assert.Equal(1.0, Param(doc, 10, 101).AsDouble(), 9);
        // Once the document holds every after value, the same packet classifies as ALREADY_APPLIED
        // rather than as CHANGE again.
        Assert.All(Rows(doc, packet, mappings), r => Assert.Equal(ModelInputReasonCode.ALREADY_APPLIED, r.Code));
    }

    [Fact]
    public void Compare_on_a_read_only_document_ticks_nothing_and_blocks_nothing_for_being_read_only()
    {
        // Comparing on a read-only document still classifies the rows but must refuse to write
        // them.
        var doc = Open(",\"readOnly\":true", Element(10, "OST_Walls", "EI30"));
        var packet = new ReturnPacket { changes = new List<Change> { Text(10, "FireRating", "EI30", "EI60"), Text(10, "Locked", "A", "B") } };
        var rows = Rows(doc, packet, Map(("FireRating", 100), ("Locked", 104)), true);
        // Locked is a read-only parameter, yet in compare mode it still shows as CHANGE rather
        // than READ_ONLY.
        Assert.Equal("CHANGE,CHANGE", string.Join(",", rows.Select(r => r.Code)));
        Assert.All(rows, r => Assert.False(r.Apply));
        Assert.Equal(L.T("Otwórz projekt architekta. Aktualizacja wymaga możliwości edycji."), Assert.Throws<InvalidOperationException>(() => ImportCommand.ApplyRows(doc, rows)).Message);
    }

    [Fact]
    public void BuildRows_sets_the_first_failing_code_blocks_collisions_and_Summarize_counts_them()
    {
        // The project is workshared, and element 12 has an owner set, which BuildRows reports as
        // OWNED_BY_OTHER_USER. Element 11 is a door, so it does not fit the IfcWall class. Element
        // 13's EI45 and element 17's missing value both differ from the before value EI30, so both
        // give CONFLICT. Element 16 already holds EI60.
        var doc = Open(",\"workshared\":true", Element(10, "OST_Walls", "EI30"), Element(11, "OST_Doors", "EI30"), Element(12, "OST_Walls", "EI30", ",\"owner\":\"anna\""),
            Element(13, "OST_Walls", "EI45"), Element(14, "OST_Walls", "EI30"), Element(15, "OST_Walls", "EI30"), Element(16, "OST_Walls", "EI60"), Element(17, "OST_Walls", null));
        var packet = new ReturnPacket { changes = new List<Change> {
            Text(99, "FireRating", "EI30", "EI60"), Text(11, "FireRating", "EI30", "EI60"), Text(10, "Missing", "x", "y"), Text(10, "Locked", "A", "B"),
            Text(12, "FireRating", "EI30", "EI60"), Text(10, "WrongType", "x", "y"), Text(13, "FireRating", "EI30", "EI60"), Text(10, "FireRating", null, "EI60", false),
            Text(14, "FireRating", null, "EI60"), Text(15, "FireRating", "EI30", ""), Text(16, "FireRating", "EI30", "EI60"), Width(10, 152.4, 304.8),
            Text(17, "FireRating", "EI30", "EI60"), Text(10, "AliasA", "x", "y"), Text(10, "AliasB", "x", "y") } };
        // Missing maps to id 999, which is not on the element. WrongType sends text to the length
        // parameter 101. AliasA and AliasB both map to 105, which blocks both of them.
        var rows = Rows(doc, packet, Map(("FireRating", 100), ("Missing", 999), ("Locked", 104), ("WrongType", 101), ("Width", 101), ("AliasA", 105), ("AliasB", 105)));
        // Each change yields exactly one row, in packet order. The expected codes line up with the
        // packet: index 11 is the Width change, the only clean CHANGE.
        Assert.Equal("ELEMENT_NOT_FOUND,CATEGORY_MISMATCH,MISSING_PARAMETER,READ_ONLY,OWNED_BY_OTHER_USER,TYPE_MISMATCH,CONFLICT,NEW_FIELD," +
            "SOURCE_VALUE_MISSING,CLEAR_VALUE,ALREADY_APPLIED,CHANGE,CONFLICT,MAPPING_COLLISION,MAPPING_COLLISION", string.Join(",", rows.Select(r => r.Code)));
        // Only a clean CHANGE is ticked; blocking codes clear the parameter but keep the element for review.
        Assert.Equal(new[] { 11 }, Enumerable.Range(0, rows.Count).Where(i => rows[i].Apply));
        // Rows 1 to 5 are CATEGORY_MISMATCH through TYPE_MISMATCH. Row 3, which is READ_ONLY,
        // still points at its element for review.
        Assert.All(rows.Skip(1).Take(5), r => Assert.Null(r.Parameter));
        Assert.NotNull(rows[3].ReviewElement);

        // 15 rows: with 1 passed in, written is 1, and the other 14 rows split into 8 blocked and
        // 6 skipped. Each MAPPING_COLLISION row is counted under its reason.
        var summary = ImportCommand.Summarize(rows, 1);
        Assert.Equal((1, 8, 6), (summary.written, summary.blocked, summary.skipped));
        Assert.Equal(2, summary.reasons["MAPPING_COLLISION"]);
        Assert.False(summary.reasons.ContainsKey("CHANGE"));
    }

    [Fact]
    public void ShowIn3D_selects_the_element_and_boxes_it_in_the_3D_view()
    {
        // The element's box runs from (0,0,0) to (10,1,10).
        var doc = Open("", Element(10, "OST_Walls", "EI30"));
        var uidoc = new UIDocument(doc);
        // A null result means ShowIn3D met no error.
        Assert.Null(ImportCommand.ShowIn3D(uidoc, new ElementId(10)));
        var box = ((View3D)uidoc.ActiveView).GetSectionBox();
        // Margin: 35% of the longest side (10 ft) beats the 1.5 ft minimum.
        Assert.Equal((-3.5, -3.5, 13.5, 4.5), (box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
        Assert.Equal(new[] { new ElementId(10) }, uidoc.Selection.GetElementIds());
        // Setting the section box must not leave a transaction open.
        Assert.False(doc.IsModifiable);
    }

    /// <summary>
    /// Searches nested controls too. Single throws unless exactly one control has that name.
    /// </summary>
    static T Find<T>(WinForms.Form form, string name) where T : WinForms.Control => (T)form.Controls.Find(name, true).Single();

    [Fact]
    public void Mapping_screen_matches_by_name_leaves_an_ambiguous_name_unmapped_and_its_mapping_file_loads_back()
    {
        // Text(10, "FireRating", "EI30", "EI60")
        var doc = Open("", Element(10, "OST_Walls", "EI30"));
        var packet = new ReturnPacket { changes = new List<Change> { Text(10, "FireRating", "EI30", "EI60"), Text(10, "Comment", "x", "y") } };
        // The choices are every parameter on element 10, so both Comment and COMMENT are offered.
        var choices = doc.GetElement(new ElementId(10)).Parameters.Cast<Parameter>().Select(p => new ParameterChoice(p)).ToList();
        var mappings = new Dictionary<string, long>();
        using var form = ImportDialogs.BuildMappingForm(packet, choices, mappings);
        form.Show();
        var grid = Find<WinForms.DataGridView>(form, "MappingGrid");
        // FireRating is matched to parameter 100 without any mapping given, and the cell is shaded
        // green with a tooltip.
        Assert.Equal(100L, grid.Rows[0].Cells[1].Value);
        Assert.Equal(System.Drawing.Color.FromArgb(220, 243, 227), grid.Rows[0].Cells[1].Style.BackColor);
        Assert.False(string.IsNullOrEmpty(grid.Rows[0].Cells[1].ToolTipText));
        // "Comment" and "COMMENT" both fit the field's name.
        Assert.Equal(long.MinValue, grid.Rows[1].Cells[1].Value);
        var next = Find<WinForms.Button>(form, "MappingNext");
        // An unmapped row does not disable Next. Clicking it stores only the rows that have a
        // parameter, keyed by FieldKey.
        Assert.True(next.Enabled);
        next.PerformClick();
        Assert.Equal(new Dictionary<string, long> { [packet.changes[0].FieldKey] = 100 }, mappings);

        // Round trip: a mapping saved to a file and parsed back must give the same selections
        // against the same packet and choices.
        var file = MappingContract.Parse(MappingContract.Serialize(MappingContract.FromSelections(packet, mappings, choices, "/tmp/original.ifc")));
        Assert.Equal(mappings, MappingContract.ToSelections(packet, file, choices));
        // Once the file's recorded data type for the field no longer matches the packet, loading
        // it throws rather than reusing the mapping.
        file.fields[0].dataType = "IFCTEXT";
        Assert.Throws<InvalidDataException>(() => MappingContract.ToSelections(packet, file, choices));
    }

    [Fact]
    public void Preview_filter_and_search_hide_rows_with_the_counts_and_locked_rows_stay_unticked()
    {
        // Element 10 gives CHANGE. Element 13 (EI45) gives CONFLICT, element 16 (EI60) gives
        // ALREADY_APPLIED and element 99 gives ELEMENT_NOT_FOUND.
        var doc = Open("", Element(10, "OST_Walls", "EI30"), Element(13, "OST_Walls", "EI45"), Element(16, "OST_Walls", "EI60"));
        var packet = new ReturnPacket { changes = new List<Change> { Text(10, "FireRating", "EI30", "EI60"), Text(13, "FireRating", "EI30", "EI60"), Text(16, "FireRating", "EI30", "EI60"), Text(99, "FireRating", "EI30", "EI60") } };
        var rows = Rows(doc, packet, Map(("FireRating", 100)));
        // Forces a tick onto the ALREADY_APPLIED row, which the form must not keep.
        rows[2].Apply = true;
        using var form = new PreviewForm(rows, false, r => { }, null, r => null);
        form.Show();
        var grid = Find<WinForms.DataGridView>(form, "ReviewGrid");
        var summary = Find<WinForms.Label>(form, "ReviewSummary");
        // Index 2 of the filter leaves only the CONFLICT row visible.
        Find<WinForms.ComboBox>(form, "ReviewFilter").SelectedIndex = 2;
        Assert.Equal(new[] { false, true, false, false }, grid.Rows.Cast<WinForms.DataGridViewRow>().Select(r => r.Visible));
        Assert.Contains(L.T(" · widoczne: ") + "1 / 4", summary.Text);
        // The ticked CHANGE row is now outside the filter.
        Assert.Contains(L.T("Poza filtrem: ") + "1", summary.Text);
        Find<WinForms.ComboBox>(form, "ReviewFilter").SelectedIndex = 0;
        // The search matches the element name, so W16 shows only row 2.
        Find<WinForms.TextBox>(form, "ReviewSearch").Text = "W16";
        Assert.Equal(new[] { false, false, true, false }, grid.Rows.Cast<WinForms.DataGridViewRow>().Select(r => r.Visible));
        Find<WinForms.Button>(form, "ReviewApply").PerformClick();
        // Row 0 stays ticked although the search hides it, and the forced tick on row 2 is gone.
        Assert.Equal(new[] { true, false, false, false }, rows.Select(r => r.Apply));
    }

    [Fact]
    public void Startup_registers_update_and_compare_and_only_compare_accepts_a_read_only_project()
    {
        // The Polish language setting is why the button captions below are checked as literal
        // text.
        var app = new UIControlledApplication(new ControlledApplication(LanguageType.Polish));
        Assert.Equal(Result.Succeeded, new ModelInputApplication().OnStartup(app));
        var buttons = app.GetRibbonPanels().Single().GetItems().Cast<PushButton>().ToList();
        Assert.Equal(new[] { "Aktualizuj wymagania", "Porównaj wymagania" }, buttons.Select(b => b.ItemText));
        // Creates the command the button names from the button's assembly path and class name, as
        // Revit does when the button is pressed.
        IExternalCommand Command(PushButton button) => (IExternalCommand)Activator.CreateInstance(System.Reflection.Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName));

        var uiapp = new UIApplication(new Application(LanguageType.Polish));
        uiapp.OpenAndActivateDocument(ModelFile(",\"readOnly\":true", Element(10, "OST_Walls", "EI30")));
        // Any window the command opens is closed, as a user would, and counted.
        var dialogs = 0;
        // A WinForms timer fires only while a message loop runs, such as a modal dialog's, so it
        // counts and closes just the windows a command opens.
        using var timer = new WinForms.Timer { Interval = 300 };
        timer.Tick += (_, _) => { foreach (var open in WinForms.Application.OpenForms.Cast<WinForms.Form>().ToList()) { dialogs++; open.Close(); } };
        timer.Start();
        string message = null;
        // Update stops on a read-only project before opening any window.
        Assert.Equal(Result.Failed, Command(buttons[0]).Execute(new ExternalCommandData(uiapp), ref message, new ElementSet()));
        Assert.Equal("Otwórz projekt architekta. Aktualizacja wymaga możliwości edycji.", message);
        Assert.Equal(0, dialogs);

        // Compare goes on to the file dialog; closing it cancels the command.
        message = null;
        // Compare accepts the read-only project and opens one dialog. The timer closes it, and
        // that ends the command as Cancelled.
        Assert.Equal(Result.Cancelled, Command(buttons[1]).Execute(new ExternalCommandData(uiapp), ref message, new ElementSet()));
        Assert.Equal(1, dialogs);
    }

    [Fact]
    public void Api_applies_the_compared_rows_by_their_tokens_dry_run_writes_nothing_and_an_older_token_is_stale()
    {
        // The demo's returned IFC proposes two CHANGE rows: W1's fire rating and D1's clear width.
        var demo = Path.Combine(LocalizationTests.RepoRoot(), "stubs", "demo");
        // Element 1001 holds the fire rating, and element 1101 is the one edited later.
        var doc = new Application().OpenDocumentFile(Path.Combine(demo, "model.json"));
        var returned = Path.Combine(demo, "returned.ifc");
        // The mapping file holds a directory placeholder. Backslashes are doubled because the path
        // lands inside a JSON string.
        var mapping = File.ReadAllText(Path.Combine(demo, "mapping.json")).Replace("@DEMO_DIR@", demo.Replace("\\", "\\\\"));
        // Picks only the rows marked CHANGE and sends back each one's key and token.
        string Selection(string compared) => "{\"schemaVersion\":1,\"rows\":[" + string.Join(",", System.Text.Json.JsonDocument.Parse(compared).RootElement.GetProperty("rows").EnumerateArray()
            .Where(r => r.GetProperty("statusCode").GetString() == "CHANGE").Select(r => "{\"key\":" + System.Text.Json.JsonSerializer.Serialize(r.GetProperty("key").GetString()) + ",\"token\":\"" + r.GetProperty("token").GetString() + "\"}")) + "]}";
        System.Text.Json.JsonElement Apply(string selection, bool dryRun) => System.Text.Json.JsonDocument.Parse(ModelInputApi.ApplyJson(doc, returned, mapping, selection, dryRun)).RootElement;
        var fire = Param(doc, 1001, 900001);

        var first = Selection(ModelInputApi.CompareJson(doc, returned, mapping));
        // A dry run reports wouldWrite as 2 but writes nothing.
        var dry = Apply(first, true);
        Assert.Equal((true, 2, 0), (dry.GetProperty("ok").GetBoolean(), dry.GetProperty("wouldWrite").GetInt32(), dry.GetProperty("written").GetInt32()));
        Assert.Equal("EI 30", fire.AsString());

        // Any edit made after the comparison makes its tokens stale.
        using (var t = new Transaction(doc, "edit")) { t.Start(); Param(doc, 1101, 900003).Set(3.0); t.Commit(); }
        var stale = Apply(first, false);
        Assert.Equal(0, stale.GetProperty("written").GetInt32());
        // Both rows are refused, including W1, whose own value did not change.
        Assert.Equal(2, stale.GetProperty("reasons").GetProperty("STALE_COMPARISON").GetInt32());
        Assert.Equal("EI 30", fire.AsString());

        // Compared again, D1 is a conflict now and only W1 is a clean change.
        var written = Apply(Selection(ModelInputApi.CompareJson(doc, returned, mapping)), false);
        Assert.Equal(1, written.GetProperty("written").GetInt32());
        Assert.Equal("EI 60", fire.AsString());
    }
}
