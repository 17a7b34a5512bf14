/*
 * Builds a review dialog that lists proposed parameter changes (ImportRow items) side by side with
 * their IFC source value, the current Revit value and the proposal, and lets the user tick which
 * values to save. The shorter constructors pass through to the five-argument one with nulls for
 * the missing callbacks. Each grid row keeps its ImportRow in Tag, and the filter, search,
 * buttons, details box and Save handler all read rows back through it. On Save, the checkbox
 * states are written to ImportRow.Apply and the form closes with OK. The static helpers sort
 * status strings into groups and colours that are shared by the cells, the filter and the summary
 * badges.
 */
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;

namespace CybeNex.IfcRequirements;

/// <summary>
/// Review and source comparison.
/// </summary>
internal sealed class PreviewForm : ModelInputForm
{
    public PreviewForm(List<ImportRow> rows) : this(rows, false) { }

    public PreviewForm(List<ImportRow> rows, bool compareOnly)
        : this(rows, compareOnly, null)
    {
    }

    public PreviewForm(List<ImportRow> rows, bool compareOnly, Action<ImportRow>? selectElement)
        : this(rows, compareOnly, selectElement, null, null)
    {
    }

    /// <summary>
    /// Each optional callback controls a toolbar button: null hides or disables it. In compare-only
    /// mode the Save column and Save button are hidden and closing returns OK.
    /// </summary>
    public PreviewForm(List<ImportRow> rows, bool compareOnly, Action<ImportRow>? selectElement,
        Action<IEnumerable<ImportRow>>? selectAll, Func<ImportRow, string>? show3D)
    {
        StartPosition = FormStartPosition.CenterParent;
        Text = compareOnly ? L.T("cybeNex ModelInput — porównaj wymagania") : L.T("cybeNex ModelInput — aktualizuj wymagania");
        Width = 1440; Height = 760;
        MinimumSize = new Size(1060, 580);
        var shell = new ModelInputShell(this, false, compareOnly, rows.Count);
        var grid = new DataGridView { Name = "ReviewGrid", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        ModelInputShell.Grid(grid); grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False; grid.RowTemplate.MinimumHeight = 40; grid.RowTemplate.Height = 40; grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None; grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.AllowUserToResizeRows = false; grid.EnableHeadersVisualStyles = false;
        // The Save column is fixed-width: at least 86, or the header text width plus 28 if that is
        // larger. For example, text measuring 70 gives 98.
        var apply = new DataGridViewCheckBoxColumn { HeaderText = L.T("Zapisz"), AutoSizeMode = DataGridViewAutoSizeColumnMode.None }; var saveHeaderWidth = Math.Max(86, TextRenderer.MeasureText(L.T("Zapisz"), grid.ColumnHeadersDefaultCellStyle.Font ?? Font).Width + 28); apply.Width = saveHeaderWidth; apply.MinimumWidth = 86; apply.ToolTipText = L.T("Zapisz"); grid.Columns.Add(apply); grid.Columns[0].Visible = !compareOnly;
        // These six read-only text columns take indexes 1 to 6. Later code reaches cells by those
        // positions: 4 is current, 5 is proposal, 6 is status.
        foreach (var header in new[] { L.T("Element"), L.T("Pole IFC → Revit"), L.T("Źródło IFC"), L.T("Teraz w Revicie"), L.T("Propozycja"), L.T("Status") }) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, ReadOnly = true });
        foreach (var row in rows)
        {
            // The values are positional and match the columns. When there is no target parameter,
            // or no before value, a placeholder text is shown in its place.
            var index = grid.Rows.Add(row.Apply, CompactElement(row), row.Change.pset + "." + row.Change.property + " → " + (row.Parameter?.Definition.Name ?? L.T("(nieprzypisane)")), row.Change.before.present ? TypedValues.Display(row.Change.before.value, row.Change) : L.T("(brak)"), row.Current, TypedValues.Display(row.Change.after, row.Change), ShortStatus(row));
            // The checkbox is locked in compare-only mode, when there is no parameter, when the
            // parameter is read-only, or when the row is already applied. updateCount and the Save
            // handler ignore locked rows, so a row that starts with Apply true but is locked is
            // never saved.
            grid.Rows[index].Cells[0].ReadOnly = compareOnly || row.Parameter == null || row.Parameter.IsReadOnly || row.Status == "Już zastosowano"; grid.Rows[index].Tag = row; grid.Rows[index].Cells[1].ToolTipText = (row.ElementDisplay ?? row.Change.elementName) + "\n" + row.Change.guid;
            // The element column's tooltip holds the name and guid. Every other cell shows the
            // row's diagnostic.
            foreach (DataGridViewCell cell in grid.Rows[index].Cells) if (cell.ColumnIndex != 1) cell.ToolTipText = row.Diagnostic;
            // For these two codes, ShortStatus adds a second hint line, so the row is made taller
            // and the status cell wraps.
            if (row.Code == ModelInputReasonCode.MISSING_PARAMETER || row.Code == ModelInputReasonCode.TYPE_MISMATCH) { grid.Rows[index].Height = 62; grid.Rows[index].Cells[6].Style.WrapMode = DataGridViewTriState.True; }
            var statusColor = StatusColor(row.Status);
            // The selection colours match the normal ones, so the status colour stays visible on
            // the selected row.
            grid.Rows[index].Cells[6].Style.BackColor = statusColor; grid.Rows[index].Cells[6].Style.SelectionBackColor = statusColor; grid.Rows[index].Cells[6].Style.SelectionForeColor = Color.Black; grid.Rows[index].Cells[6].Style.Font = new Font(Font.FontFamily, 9);
            if (row.Status != "Już zastosowano") { grid.Rows[index].Cells[4].Style.BackColor = Color.FromArgb(244, 246, 249); grid.Rows[index].Cells[5].Style.BackColor = statusColor; }
        }
        // Sorting is turned off, so rows stay in the order of the input list.
        foreach (DataGridViewColumn gridColumn in grid.Columns) gridColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
        grid.Columns[6].DefaultCellStyle.Font = new Font(Font.FontFamily, 9);
        // The minimum width is the widest fixed text ShortStatus can produce plus 18, measured
        // with the 9-point font set just above.
        grid.Columns[6].MinimumWidth = new[] { L.T("Zmiana · zgodna baza") + " [CHANGE]", L.T("Brak parametru") + " [MISSING_PARAMETER]", L.T("Niezgodny typ") + " [TYPE_MISMATCH]", L.T("Utwórz parametr instancji."), L.T("Popraw mapowanie.") }.Max(text => TextRenderer.MeasureText(text, grid.Columns[6].DefaultCellStyle.Font).Width + 18);
        // The weights add up to 100 across columns 1 to 6. Column 0 has a fixed width and takes no
        // share.
        grid.Columns[1].FillWeight = 20; grid.Columns[2].FillWeight = 28; grid.Columns[3].FillWeight = 10; grid.Columns[4].FillWeight = 10; grid.Columns[5].FillWeight = 10; grid.Columns[6].FillWeight = 22;

        var details = new TextBox { Name = "ReviewDetails", Dock = DockStyle.Bottom, Height = 64, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = ModelInputShell.Surface, AccessibleName = L.T("Szczegóły") };
        // Runs once now to set the initial text. It clears the box when there is no current row,
        // for example after filterRows resets CurrentCell.
        Action updateDetails = () => { if (grid.CurrentRow?.Tag is not ImportRow row) details.Text = ""; else details.Text = (row.ElementDisplay ?? row.Change.elementName) + Environment.NewLine + row.Diagnostic; }; grid.SelectionChanged += (_, _) => updateDetails(); updateDetails();
        var summary = new Label { Name = "ReviewSummary" };
        var confirm = ModelInputShell.Button("Save", true); confirm.Name = "ReviewApply"; confirm.Visible = !compareOnly;
        Action updateCount = delegate {
            // A row counts as selected only if it is editable and ticked. hidden counts the
            // selected rows that the filter or search currently hides.
            var selected = grid.Rows.Cast<DataGridViewRow>().Where(row => !row.Cells[0].ReadOnly && Convert.ToBoolean(row.Cells[0].Value)).ToList();
            var hidden = selected.Count(row => !row.Visible);
            var visible = grid.Rows.Cast<DataGridViewRow>().Count(row => row.Visible);
            confirm.Text = L.T("Zapisz wartości: ") + selected.Count; confirm.Enabled = selected.Count > 0;
            // When selected rows are hidden, the summary warns about them in amber, because Save
            // still applies them.
            summary.Text = compareOnly ? L.T("Widoczne: ") + visible + " / " + rows.Count + L.T(" · porównanie bez zapisu") : L.T("Wybrane: ") + selected.Count + L.T(" · widoczne: ") + visible + " / " + rows.Count + "\n" + (hidden > 0 ? L.T("Poza filtrem: ") + hidden + L.T(" wybranych wartości") : L.T("Cofnięcie zmian: Revit Undo"));
            summary.ForeColor = hidden > 0 ? Color.FromArgb(146, 87, 0) : ModelInputShell.Muted;
        };
        // A checkbox edit stays pending until it is committed. Committing whenever the cell
        // becomes dirty makes CellValueChanged fire on each click, so the count updates at once.
        grid.CurrentCellDirtyStateChanged += (_, _) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); }; grid.CellValueChanged += (_, _) => updateCount(); updateCount();
        confirm.Click += delegate {
            grid.EndEdit();
            // Apply is overwritten on every row, including hidden ones. Rows that are unticked or
            // locked become false, and a ticked row hidden by the filter is still saved.
            foreach (DataGridViewRow row in grid.Rows) ((ImportRow)row.Tag).Apply = !row.Cells[0].ReadOnly && Convert.ToBoolean(row.Cells[0].Value);
            DialogResult = DialogResult.OK; Close();
        };
        // In compare-only mode nothing is saved, so closing reports OK rather than Cancel.
        // CancelButton also maps Escape to this button.
        var cancel = ModelInputShell.Button(compareOnly ? L.T("Zamknij porównanie") : L.T("Anuluj"), false); cancel.Width = compareOnly ? 186 : 106; cancel.DialogResult = compareOnly ? DialogResult.OK : DialogResult.Cancel; CancelButton = cancel;
        var filter = new ComboBox { Name = "ReviewFilter", DropDownStyle = ComboBoxStyle.DropDownList, Width = 208, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 5, 12, 10) }; filter.Items.AddRange(new object[] { L.T("Wszystkie wartości"), L.T("Różnice i problemy"), L.T("Konflikty"), L.T("Wymagają decyzji"), L.T("Zablokowane"), L.T("Już zastosowano") }); filter.SelectedIndex = 0;
        var search = new TextBox { Name = "ReviewSearch", Width = 218, AccessibleName = L.T("Szukaj elementu lub parametru"), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 5, 12, 10) };
        // This is declared before filterRows so that filterRows can call it; it is assigned
        // further down.
        Action? enableElement = null;
        Action filterRows = delegate {
            // The current cell is cleared before rows are hidden, so no hidden row stays current.
            // The details box and buttons then reflect having no selection.
            grid.CurrentCell = null;
            foreach (DataGridViewRow row in grid.Rows)
            {
                var r = (ImportRow)row.Tag;
                var s = r.Status;
                // Filter indexes: 0 shows all, 1 shows all but applied, 2 shows the KONFLIKT
                // prefix, 3 shows decisions (which include conflicts), 4 shows blocked, 5 shows
                // applied only.
                var visible = filter.SelectedIndex switch { 0 => true, 1 => s != "Już zastosowano", 2 => s.StartsWith("KONFLIKT"), 3 => IsDecision(s), 4 => IsBlocked(s), 5 => s == "Już zastosowano", _ => false };
                // The search is a case-insensitive substring match over the name, guid, pset,
                // property and parameter name. Empty text matches every row, because IndexOf of an
                // empty string is 0.
                row.Visible = visible && (r.Change.elementName + " " + r.Change.guid + " " + r.Change.pset + " " + r.Change.property + " " + r.Parameter?.Definition.Name).IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
            updateCount();
            enableElement?.Invoke();
        }; filter.SelectedIndexChanged += (_, _) => filterRows(); search.TextChanged += (_, _) => filterRows();
        var controls = new FlowLayoutPanel { Name = "ReviewToolbar", Dock = DockStyle.Top, Height = 104, WrapContents = true, BackColor = ModelInputShell.Surface }; controls.Controls.Add(filter); controls.Controls.Add(new Label { Text = L.T("Szukaj"), AutoSize = true, Padding = new Padding(0, 7, 6, 0) }); controls.Controls.Add(search);
        var showElement = ModelInputShell.Button(L.T("Zaznacz w Revicie"), false); showElement.Name = "ReviewSelectElement"; showElement.Width = 164; showElement.Height = 34; showElement.Margin = new Padding(0, 0, 8, 10); showElement.Enabled = false; showElement.Visible = selectElement != null || selectAll != null;
        var zoom = ModelInputShell.Button(L.T("Pokaż w 3D"), false); zoom.Name = "ReviewShow3D"; zoom.Width = 140; zoom.Height = 34; zoom.Margin = new Padding(0, 0, 8, 10); zoom.Enabled = false; zoom.Visible = show3D != null;
        var tips = new ToolTip(); tips.SetToolTip(showElement, selectAll != null ? L.T("Zaznacza wszystkie widoczne elementy z listy w Revicie.") : L.T("Zaznacz w Revicie")); tips.SetToolTip(zoom, L.T("Widok 3D z przekrojem wokół wybranego elementu. Zmienia tylko przekrój widoku (Cofnij w Revicie)."));
        // Only visible rows that have an ElementId are passed to selectAll.
        Func<IEnumerable<ImportRow>> visibleRows = () => grid.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => (ImportRow)r.Tag).Where(r => r.ElementId != null);
        // With selectAll, the button depends on any visible row having an element, not on the
        // current row. Without it, the current row must have an element.
        enableElement = delegate { var row = grid.CurrentRow?.Tag as ImportRow; showElement.Enabled = selectAll != null ? visibleRows().Any() : selectElement != null && row?.ElementId != null; zoom.Enabled = show3D != null && row?.ElementId != null; }; grid.SelectionChanged += (_, _) => enableElement();
        showElement.Click += delegate { if (selectAll != null) selectAll(visibleRows().ToList()); else if (grid.CurrentRow?.Tag is ImportRow row) selectElement?.Invoke(row); };
        // show3D returns a message, and a non-empty one replaces the details text.
        zoom.Click += delegate { if (grid.CurrentRow?.Tag is not ImportRow row || row.ElementId == null) return; var result = show3D!(row); if (!string.IsNullOrEmpty(result)) details.Text = result; };
        controls.Controls.Add(showElement); controls.Controls.Add(zoom);
        enableElement();
        var copy = ModelInputShell.Button(L.T("Kopiuj listę"), false); copy.Name = "ReviewCopyList"; copy.Width = 150; copy.Height = 34;
        // Copies every input row, not just the visible ones. A clipboard failure is reported as a
        // warning and nothing else happens.
        copy.Click += delegate { try { Clipboard.SetText(string.Join(Environment.NewLine, rows.Select(row => row.Change.elementName + " | " + row.Change.guid + " | " + row.Change.pset + "." + row.Change.property + " | " + row.Code + " | " + L.T(row.Status) + " | " + row.Diagnostic))); } catch (Exception error) { MessageBox.Show(this, L.T("Nie można skopiować listy: ") + error.Message, L.T("Lista diagnostyczna"), MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
        controls.Controls.Add(copy); controls.SetFlowBreak(copy, true);
        // Adds one badge per status group, counted over all rows. Using the first row's colour is
        // enough, because StatusColor depends only on the group.
        foreach (var group in rows.GroupBy(r => StatusGroup(r.Status))) controls.Controls.Add(new Label { Text = L.T(group.Key) + ": " + group.Count(), BackColor = StatusColor(group.First().Status), AutoSize = true, Padding = new Padding(9, 7, 9, 7), Margin = new Padding(0, 0, 8, 0) });
        var card = new ModelInputCard { Dock = DockStyle.Fill }; card.Controls.Add(grid); shell.Content.Controls.Add(card);
        // The fill card is added first, so in WinForms dock order the bottom details box and the
        // top toolbar are laid out before it, and the card takes the remaining space.
        shell.Content.Controls.Add(details); shell.Content.Controls.Add(controls); shell.AddFooter(summary, confirm, cancel); updateCount();
    }

    // Use the same Revit identity as the action dialogs instead of concatenating
    // family, type, and element name directly. Missing Mark remains semantic
    // rather than exposing a raw built-in parameter name.
    internal static string CompactElement(ImportRow row)
    {
        // With neither a review element nor a parameter element, the display name is used, falling
        // back to the change's element name.
        var e = row.ReviewElement ?? row.Parameter?.Element; if (e == null) return row.ElementDisplay ?? row.Change.elementName;
        var mark = ParameterMatcher.ElementMark(e);
        // With no mark the result looks like "Family: Name · Id". When the type is not an
        // ElementType, the element name stands in for the family.
        if (string.IsNullOrWhiteSpace(mark)) return ((e.Document.GetElement(e.GetTypeId()) as ElementType)?.FamilyName ?? e.Name) + ": " + e.Name + " · " + e.Id.Value;
        var family = (e.Document.GetElement(e.GetTypeId()) as ElementType)?.FamilyName ?? e.Name;
        // Coordinates are added only when there is a review parameter and LevelMatches succeeds
        // for it. Otherwise the result is "mark · family".
        var levelMatches = row.ReviewParameter != null && ParameterMatcher.LevelMatches(e, row.ReviewParameter, new ModelConnection(row.ReviewParameter.Element.Document), row.Change);
        var coordinates = levelMatches ? ParameterMatcher.ElementCoordinateLabel(e) : null;
        return mark + " · " + family + (string.IsNullOrEmpty(coordinates) ? "" : " · " + coordinates);
    }
    /// <summary>
    /// The output is a label, then the code in brackets, then a second hint line for a missing
    /// parameter or a type mismatch. For example: "Brak parametru [MISSING_PARAMETER]" followed by
    /// a new line and the hint.
    /// </summary>
    internal static string ShortStatus(ImportRow row) => (row.Code == ModelInputReasonCode.MISSING_PARAMETER ? L.T("Brak parametru") : row.Code == ModelInputReasonCode.TYPE_MISMATCH ? L.T("Niezgodny typ") : row.Status == "Zgodne ze źródłem" ? L.T("Zmiana · zgodna baza") : L.T(row.Status)) + " [" + row.Code + "]" + (row.Code == ModelInputReasonCode.MISSING_PARAMETER ? "\n" + L.T("Utwórz parametr instancji.") : row.Code == ModelInputReasonCode.TYPE_MISMATCH ? "\n" + L.T("Popraw mapowanie.") : null);
    /// <summary>
    /// Any status that is not "Zgodne ze źródłem", not applied, and not a decision counts as
    /// blocked, including statuses it does not recognise.
    /// </summary>
    internal static bool IsBlocked(string status) => status != "Zgodne ze źródłem" && status != "Już zastosowano" && !IsDecision(status);
    internal static bool IsDecision(string status) => status.StartsWith("KONFLIKT") || status.StartsWith("Nowe pole") || status.StartsWith("Brak wartości źródłowej") || status.StartsWith("Usunięcie wartości");
    /// <summary>
    /// KONFLIKT is checked before IsDecision, so conflicts form their own group even though
    /// IsDecision also returns true for them.
    /// </summary>
    internal static string StatusGroup(string status) => status == "Zgodne ze źródłem" ? "Zmiana" : status == "Już zastosowano" ? "Już zastosowano" : status.StartsWith("KONFLIKT") ? "Konflikt" : !IsDecision(status) ? "Blokada" : "Decyzja";
    /// <summary>
    /// Blocked statuses, and anything else not matched above, get the grey default.
    /// </summary>
    internal static Color StatusColor(string status) => StatusGroup(status) switch
    {
        "Zmiana" => Color.FromArgb(218, 236, 255),
        "Już zastosowano" => Color.FromArgb(220, 243, 227),
        "Konflikt" => Color.FromArgb(255, 220, 218),
        "Decyzja" => Color.FromArgb(255, 238, 199),
        _ => Color.FromArgb(229, 232, 237)
    };

}
