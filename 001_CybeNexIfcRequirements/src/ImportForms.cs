/*
 * Builds two Windows Forms dialogs for importing IFC values into Revit. `BuildMappingForm` shows
 * one row per distinct IFC field, keyed by `FieldKey`, and lets the user pick a compatible Revit
 * instance parameter for each row. When the dialog is confirmed, it writes the chosen ids into the
 * caller's `mappings` dictionary. `PreviewForm` lists the proposed `ImportRow` values with a
 * status and a "save" checkbox, and offers filtering, search and a callback that selects an
 * element. On confirm it writes each row's checkbox back into `ImportRow.Apply`. The static status
 * helpers sort status strings into groups, and those groups drive the filter, the badges and the
 * colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
namespace CybeNex.IfcRequirements { internal static class ImportDialogs {
 internal static Form BuildMappingForm(ReturnPacket packet,List<ParameterChoice> choices,Dictionary<string,long> mappings,bool compareOnly=false){var form=new ModelInputForm{Text="cybeNex ModelInput — przypisz pola IFC",Width=1100,Height=660,MinimumSize=new Size(980,560),StartPosition=FormStartPosition.CenterParent};var fields=packet.changes.GroupBy(c=>c.FieldKey).Select(g=>g.First()).ToList();var shell=new ModelInputShell(form,true,compareOnly,fields.Count);var grid=new DataGridView{Name="MappingGrid",Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,EditMode=DataGridViewEditMode.EditOnEnter,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};ModelInputShell.Grid(grid);grid.BindingContext=form.BindingContext;grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;grid.RowTemplate.MinimumHeight=36;grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Pole IFC",ReadOnly=true});grid.Columns.Add(new DataGridViewComboBoxColumn{HeaderText="Parametr instancji Revita",FlatStyle=FlatStyle.Flat});
 // Each field gets a leading blank `ParameterChoice` and then only the choices
 // `ParameterValues.Compatible` accepts. The third argument is `!compareOnly`. The cell starts at
 // `long.MinValue`, which the handlers below treat as "no mapping". `anyChoice` becomes true only
 // if some field has at least one real choice beyond the blank.
 bool anyChoice=false;foreach(var field in fields){var row=grid.Rows[grid.Rows.Add(field.pset+" / "+field.property+" · "+TypedValues.TypeOf(field))];row.Tag=field;var combo=(DataGridViewComboBoxCell)row.Cells[1];var localChoices=new List<ParameterChoice>{new ParameterChoice()};localChoices.AddRange(choices.Where(c=>ParameterValues.Compatible(c.Parameter,field,!compareOnly)));anyChoice|=localChoices.Count>1;combo.DataSource=localChoices;combo.DisplayMember="Label";combo.ValueMember="Id";combo.Value=long.MinValue;}
 foreach(DataGridViewColumn column in grid.Columns)column.SortMode=DataGridViewColumnSortMode.NotSortable;
 // Outside compare mode the button stays disabled until some row has a mapping.
 var importButton=ModelInputShell.Button("Podgląd zmian",true);importButton.Name="MappingNext";importButton.Enabled=compareOnly;
 // Committing on dirty makes `CellValueChanged` fire as soon as a combo item is picked, not only
 // when focus leaves the cell.
 grid.CurrentCellDirtyStateChanged+=(_,__)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
 grid.CellValueChanged+=(_,__)=>{importButton.Enabled=compareOnly||grid.Rows.Cast<DataGridViewRow>().Any(row=>row.Cells[1].Value is long id&&id!=long.MinValue);};
 // Only mapped rows are written, keyed by `FieldKey`. An existing entry for a row left blank keeps
 // its old value.
 importButton.Click+=(_,__)=>{grid.EndEdit();foreach(DataGridViewRow row in grid.Rows){var id=(long)row.Cells[1].Value;if(id!=long.MinValue)mappings[((Change)row.Tag).FieldKey]=id;}form.DialogResult=DialogResult.OK;form.Close();};
 var cancelButton=ModelInputShell.Button("Anuluj",false);cancelButton.DialogResult=DialogResult.Cancel;form.CancelButton=cancelButton;
 // The notice text is chosen in this order: compatible choices exist; else compare mode, which can
 // still proceed; else a prompt to prepare parameters in Revit and retry.
 var noticeText=anyChoice?"Lista pokazuje zgodne typy danych. Nieprzypisane pola zobaczysz w podglądzie.":compareOnly?"Brak zgodnych parametrów instancji. Możesz porównać nieprzypisane pola.":"Brak zgodnych parametrów instancji. Przygotuj je w projekcie Revit i ponów import.";var notice=new Label{Name="MappingNotice",Text=noticeText,Dock=DockStyle.Top,Height=50,ForeColor=ModelInputShell.Muted};
 // The Fill card is added before the Top notice, so the notice docks first and the grid takes the
 // remaining space.
 var card=new ModelInputCard{Dock=DockStyle.Fill};card.Controls.Add(grid);shell.Content.Controls.Add(card);shell.Content.Controls.Add(notice);shell.AddFooter(new Label{Text="Przypisania dotyczą parametrów instancji."},importButton,cancelButton);return form;}
}
/// <summary>
/// Preview grid of `ImportRow` items. The overloads chain down to the full constructor, with
/// `compareOnly` false and no select callback by default.
/// </summary>
internal sealed class PreviewForm:ModelInputForm {
 public PreviewForm(List<ImportRow> rows):this(rows,false){}
 public PreviewForm(List<ImportRow> rows,bool compareOnly):this(rows,compareOnly,null){}
 public PreviewForm(List<ImportRow> rows,bool compareOnly,Action<ImportRow> selectElement){
  Text=compareOnly?"cybeNex ModelInput — porównaj wymagania":"cybeNex ModelInput — aktualizuj wymagania";Width=1440;Height=760;MinimumSize=new Size(1060,580);StartPosition=FormStartPosition.CenterParent;var shell=new ModelInputShell(this,false,compareOnly,rows.Count);
  var grid=new DataGridView{Name="ReviewGrid",Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};ModelInputShell.Grid(grid);grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;grid.RowTemplate.MinimumHeight=54;grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.AllowUserToResizeRows=false;grid.EnableHeadersVisualStyles=false;
  // The save checkbox column is hidden in compare mode.
  grid.Columns.Add(new DataGridViewCheckBoxColumn{HeaderText="Zapisz",FillWeight=38,MinimumWidth=58});grid.Columns[0].Visible=!compareOnly;
  string[] headers={"Element","Pole IFC → Revit","Źródło IFC","Teraz w Revicie","Propozycja","Status"};foreach(var h in headers)grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=h,ReadOnly=true});
  // A row's checkbox is locked in compare mode, and also when the row has no parameter, a
  // read-only parameter, or "Już zastosowano" status. The status colour fills the status and
  // proposal cells, including when selected. Already-applied rows keep plain current and proposal
  // cells.
  foreach(var row in rows){var idx=grid.Rows.Add(row.Apply,row.Change.elementName,row.Change.pset+"."+row.Change.property+" → "+(row.Parameter?.Definition.Name??"(nieprzypisane)"),row.Change.before.present?TypedValues.Display(row.Change.before.value,row.Change):"(brak)",row.Current,TypedValues.Display(row.Change.after,row.Change),row.Status=="Zgodne ze źródłem"?"Zmiana · zgodna baza":row.Status);grid.Rows[idx].Cells[0].ReadOnly=compareOnly||row.Parameter==null||row.Parameter.IsReadOnly||row.Status=="Już zastosowano";grid.Rows[idx].Tag=row;grid.Rows[idx].Cells[1].ToolTipText=row.Change.guid;var statusColor=StatusColor(row.Status);grid.Rows[idx].Cells[6].Style.BackColor=statusColor;grid.Rows[idx].Cells[6].Style.SelectionBackColor=statusColor;grid.Rows[idx].Cells[6].Style.SelectionForeColor=Color.Black;grid.Rows[idx].Cells[6].Style.Font=new Font(Font,FontStyle.Bold);if(row.Status!="Już zastosowano"){grid.Rows[idx].Cells[4].Style.BackColor=Color.FromArgb(244,246,249);grid.Rows[idx].Cells[5].Style.BackColor=statusColor;}}
  foreach(DataGridViewColumn column in grid.Columns)column.SortMode=DataGridViewColumnSortMode.NotSortable;grid.Columns[2].FillWeight=180;grid.Columns[6].FillWeight=140;
  // `changed` counts editable, checked rows, and `hiddenChanged` counts those the filter hides.
  // `visibleChanged` counts every visible row, checked or not. Example: 10 rows, 3 checked, 1 of
  // them filtered out, 7 visible gives "Wybrane: 3 · widoczne: 7 / 10" and an amber "Poza filtrem:
  // 1" line.
  var count=new Label{Name="ReviewSummary"};var apply=ModelInputShell.Button("",true);apply.Name="ReviewApply";apply.Visible=!compareOnly;Action updateCount=()=>{var changed=grid.Rows.Cast<DataGridViewRow>().Where(r=>!r.Cells[0].ReadOnly&&Convert.ToBoolean(r.Cells[0].Value)).ToList();var hiddenChanged=changed.Count(r=>!r.Visible);var visibleChanged=grid.Rows.Cast<DataGridViewRow>().Count(r=>r.Visible);apply.Text="Zapisz wartości: "+changed.Count;apply.Enabled=changed.Count>0;count.Text=compareOnly?"Widoczne: "+visibleChanged+" / "+rows.Count+" · porównanie bez zapisu":"Wybrane: "+changed.Count+" · widoczne: "+visibleChanged+" / "+rows.Count+"\n"+(hiddenChanged>0?"Poza filtrem: "+hiddenChanged+" wybranych wartości":"Cofnięcie zmian: Revit Undo");count.ForeColor=hiddenChanged>0?Color.FromArgb(146,87,0):ModelInputShell.Muted;};
  grid.CurrentCellDirtyStateChanged+=(_,__)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};grid.CellValueChanged+=(_,__)=>updateCount();updateCount();
  // Locked rows always get `Apply=false`. The results reach the caller through the shared
  // `ImportRow` objects. In compare mode the close button returns OK.
  apply.Click+=(_,__)=>{grid.EndEdit();foreach(DataGridViewRow row in grid.Rows)((ImportRow)row.Tag).Apply=!row.Cells[0].ReadOnly&&Convert.ToBoolean(row.Cells[0].Value);DialogResult=DialogResult.OK;Close();};var cancel=ModelInputShell.Button(compareOnly?"Zamknij porównanie":"Anuluj",false);cancel.Width=compareOnly?186:106;cancel.DialogResult=compareOnly?DialogResult.OK:DialogResult.Cancel;CancelButton=cancel;
  // The item order must match the `SelectedIndex` branches in `filterRows`.
  var filter=new ComboBox{Name="ReviewFilter",DropDownStyle=ComboBoxStyle.DropDownList,Width=208,FlatStyle=FlatStyle.Flat,Margin=new Padding(0,5,12,10)};filter.Items.AddRange(new object[]{"Wszystkie wartości","Różnice i problemy","Konflikty","Wymagają decyzji","Zablokowane","Już zastosowano"});filter.SelectedIndex=0;
  var search=new TextBox{Name="ReviewSearch",Width=218,AccessibleName="Szukaj elementu lub parametru",BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(0,5,12,10)};
  // `CurrentCell` is cleared first because `DataGridView` refuses to hide the row that holds the
  // current cell. Index 1 shows every row not yet applied. The search is a case-insensitive
  // substring match, so empty text matches all rows.
  Action filterRows=()=>{grid.CurrentCell=null;foreach(DataGridViewRow row in grid.Rows){var item=(ImportRow)row.Tag;var status=item.Status;var statusMatch=filter.SelectedIndex==0||(filter.SelectedIndex==1&&status!="Już zastosowano")||(filter.SelectedIndex==2&&status.StartsWith("KONFLIKT"))||(filter.SelectedIndex==3&&IsDecision(status))||(filter.SelectedIndex==4&&IsBlocked(status))||(filter.SelectedIndex==5&&status=="Już zastosowano");var searchable=item.Change.elementName+" "+item.Change.guid+" "+item.Change.pset+" "+item.Change.property+" "+item.Parameter?.Definition.Name;row.Visible=statusMatch&&searchable.IndexOf(search.Text.Trim(),StringComparison.OrdinalIgnoreCase)>=0;}updateCount();};
  filter.SelectedIndexChanged+=(_,__)=>filterRows();search.TextChanged+=(_,__)=>filterRows();
  var toolbar=new FlowLayoutPanel{Name="ReviewToolbar",Dock=DockStyle.Top,Height=104,WrapContents=true,BackColor=ModelInputShell.Surface};toolbar.Controls.Add(filter);toolbar.Controls.Add(new Label{Text="Szukaj",AutoSize=true,Padding=new Padding(0,7,6,0)});toolbar.Controls.Add(search);
  var showElement=ModelInputShell.Button("Zaznacz w Revicie",false);showElement.Name="ReviewSelectElement";showElement.Width=164;showElement.Height=34;showElement.Margin=new Padding(0,0,0,10);showElement.Enabled=false;showElement.Visible=selectElement!=null;
  // The button is enabled only when a callback exists and the current row has a non-null
  // `ElementId`.
  Action enableElement=()=>showElement.Enabled=selectElement!=null&&grid.CurrentRow?.Tag is ImportRow item&&item.ElementId!=null;
  grid.SelectionChanged+=(_,__)=>enableElement();
  showElement.Click+=(_,__)=>{if(grid.CurrentRow?.Tag is ImportRow item)selectElement?.Invoke(item);};
  toolbar.Controls.Add(showElement);enableElement();toolbar.SetFlowBreak(showElement,true);
  // There is one badge per status group. Colouring by the first member's status is enough because
  // `StatusColor` depends only on the group.
  foreach(var group in rows.GroupBy(r=>StatusGroup(r.Status)))toolbar.Controls.Add(new Label{Text=group.Key+": "+group.Count(),BackColor=StatusColor(group.First().Status),AutoSize=true,Padding=new Padding(9,7,9,7),Margin=new Padding(0,0,8,0)});
  var card=new ModelInputCard{Dock=DockStyle.Fill};card.Controls.Add(grid);shell.Content.Controls.Add(card);shell.Content.Controls.Add(toolbar);shell.AddFooter(count,apply,cancel);updateCount();
 }
 /// <summary>
 /// Blocked means any status that is neither an exact success/applied status nor a decision prefix.
 /// </summary>
 internal static bool IsBlocked(string status)=>status!="Zgodne ze źródłem"&&status!="Już zastosowano"&&!IsDecision(status);
 internal static bool IsDecision(string status)=>status.StartsWith("KONFLIKT")||status.StartsWith("Nowe pole")||status.StartsWith("Brak wartości źródłowej")||status.StartsWith("Usunięcie wartości");
 /// <summary>
 /// "KONFLIKT" is tested before `IsDecision` because `IsDecision` also matches it. Anything
 /// unmatched falls to "Blokada".
 /// </summary>
 internal static string StatusGroup(string status){if(status=="Zgodne ze źródłem")return"Zmiana";if(status=="Już zastosowano")return"Już zastosowano";if(status.StartsWith("KONFLIKT"))return"Konflikt";return IsDecision(status)?"Decyzja":"Blokada";}
 internal static Color StatusColor(string status){switch(StatusGroup(status)){case"Zmiana":return Color.FromArgb(218,236,255);case"Już zastosowano":return Color.FromArgb(220,243,227);case"Konflikt":return Color.FromArgb(255,220,218);case"Decyzja":return Color.FromArgb(255,238,199);default:return Color.FromArgb(229,232,237);}}
}}
