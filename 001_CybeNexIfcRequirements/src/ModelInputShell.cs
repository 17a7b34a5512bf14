/*
 * Builds the shared frame of a ModelInputForm dialog. It creates a dark side panel with the brand,
 * a step list and a count, and a white header with a title, caption, step breadcrumb and its own
 * maximize and close buttons. Below these sit the Content and Footer panels, which callers fill.
 * mapping and compareOnly choose the texts and the highlighted step, and mapping takes precedence
 * over compareOnly. The form must be a ModelInputForm because it is cast for maximize and title
 * dragging. Static helpers give buttons and grids a common style, and the fonts and images created
 * here are disposed with the form.
 */
namespace CybeNex.IfcRequirements;
internal sealed class ModelInputShell {
    /// <summary>
    /// Shared palette, also used by ModelInputCard and the static helpers.
    /// </summary>
    internal readonly static Color Ink = Color.FromArgb(32,44,59), Muted = Color.FromArgb(105,117,135), Surface = Color.FromArgb(243,245,249), Line = Color.FromArgb(225,231,239);
    /// <summary>
    /// These fonts belong to the shell and are disposed with the form, so no control may keep using
    /// them after that.
    /// </summary>
    readonly Font body=new("Segoe UI",10), bold=new("Segoe UI",10,FontStyle.Bold), title=new("Segoe UI",19,FontStyle.Bold), brand=new("Segoe UI",13,FontStyle.Bold), caption=new("Segoe UI",9);
    private const string RevitLabel="Revit 2027";
    internal Panel Content{get;} internal Panel Footer{get;}
    /// <summary>
    /// count is shown in the side panel, followed by a noun chosen by mapping.
    /// </summary>
    internal ModelInputShell(Form form, bool mapping, bool compareOnly, int count){
        form.Font=body; form.ForeColor=Ink; form.BackColor=Surface; form.AutoScaleMode=AutoScaleMode.Dpi;
        // Controls are added in the order Content, Footer, header. WinForms docks the last-added
        // controls first, so header and Footer take their edges and the Fill panel Content gets
        // the rest.
        var main=new Panel{Dock=DockStyle.Fill,BackColor=Surface}; Content=new Panel{Dock=DockStyle.Fill,Padding=new Padding(24,18,24,18),BackColor=Surface};
        Footer=new Panel{Dock=DockStyle.Bottom,Height=80,Padding=new Padding(24,17,24,17),BackColor=Color.White};
        var header=new Panel{Dock=DockStyle.Top,Height=112,BackColor=Color.White,Padding=new Padding(24,12,24,12)};
        // mapping is tested first, so when both flags are true the mapping title wins.
        header.Controls.Add(new Label{Text=mapping?L.T("Przypisz parametry"):compareOnly?L.T("Porównaj wymagania"):L.T("Aktualizuj wymagania"),Dock=DockStyle.Fill,Font=title,TextAlign=ContentAlignment.MiddleLeft});
        header.Controls.Add(new Label{Name="DialogCaption",Text=mapping?L.T("Wybierz zgodne parametry instancji dla pól IFC."):compareOnly?L.T("Sprawdź wartości przed przekazaniem zmian do modelu."):L.T("Zaznacz wartości do zapisu. Konflikty i nowe pola wymagają decyzji."),Dock=DockStyle.Bottom,Height=23,ForeColor=Muted});
        var stepper=new Panel{Dock=DockStyle.Top,Height=30}; stepper.Controls.Add(new Label{Text=L.T("01  Pliki    ›    02  Przypisania    ›    03  ")+(compareOnly?L.T("Porównanie"):L.T("Aktualizacja")),Dock=DockStyle.Fill,Font=caption,ForeColor=Muted,TextAlign=ContentAlignment.MiddleLeft});
        // Docked right inside the stepper, so the window buttons share the breadcrumb row. Two
        // 38-pixel buttons with 2-pixel side margins need 84 of the 88 pixels.
        var windowActions=new FlowLayoutPanel{Name="WindowActions",Dock=DockStyle.Right,Width=88,FlowDirection=FlowDirection.LeftToRight,WrapContents=false};
        var maximize=new Button{Name="WindowMaximize",Text="□",AccessibleName=L.T("Maksymalizuj okno"),Size=new Size(38,28),FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=Muted,Margin=new Padding(2,0,2,0)};
        var closeWindow=new Button{Name="WindowClose",Text="×",AccessibleName=L.T("Zamknij okno"),Size=new Size(38,28),FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=Ink,Margin=new Padding(2,0,2,0)};
        var windowFont=new Font("Segoe UI Symbol",14);
        maximize.Font=windowFont;
        closeWindow.Font=windowFont;
        maximize.FlatAppearance.BorderSize=0;
        closeWindow.FlatAppearance.BorderSize=0;
        maximize.FlatAppearance.MouseOverBackColor=Surface;
        closeWindow.FlatAppearance.MouseOverBackColor=Color.FromArgb(255,232,232);
        // The cast throws InvalidCastException when clicked if the form is not a ModelInputForm.
        maximize.Click += (s,e) => ((ModelInputForm)form).ToggleMaximize();
        // DialogResult is set to Cancel before closing, so the caller sees the dialog as
        // cancelled.
        closeWindow.Click += (s,e) => { form.DialogResult=DialogResult.Cancel; form.Close(); };
        // Keeps the maximize glyph and its accessible name in line with the window state,
        // including changes made outside this button.
        form.Resize += (s,e) => { bool maximized=form.WindowState==FormWindowState.Maximized; maximize.Text=maximized?"❐":"□"; maximize.AccessibleName=maximized?L.T("Przywróć rozmiar okna"):L.T("Maksymalizuj okno"); };
        windowActions.Controls.Add(maximize); windowActions.Controls.Add(closeWindow); stepper.Controls.Add(windowActions);
        header.Controls.Add(stepper);
        var tooltipHost=new ToolTip();
        tooltipHost.SetToolTip(maximize,L.T("Maksymalizuj / przywróć rozmiar")); tooltipHost.SetToolTip(closeWindow,L.T("Zamknij bez zapisu"));
        ((ModelInputForm)form).EnableTitleDrag(header);
        main.Controls.Add(Content); main.Controls.Add(Footer); main.Controls.Add(header);
        var side=new Panel{Dock=DockStyle.Left,Width=184,BackColor=Color.FromArgb(20,20,20),Padding=new Padding(18,24,18,18)};
        var logo=new PictureBox{Location=new Point(18,27),Size=new Size(28,28),SizeMode=PictureBoxSizeMode.Zoom};
        // The logo stays empty if the resource is absent. The image is copied into a new Bitmap
        // because Image.FromStream needs its stream open for the image's lifetime, and here the
        // stream and the first image are both disposed.
        using(var stream=typeof(ModelInputShell).Assembly.GetManifestResourceStream("ModelInput.Brand.png")) if(stream!=null) using(var image=Image.FromStream(stream)) logo.Image=new Bitmap(image);
        side.Controls.Add(logo);
        side.Controls.Add(new Label{Text="ModelInput",Location=new Point(52,27),Size=new Size(126,30),Font=brand,ForeColor=Color.White,TextAlign=ContentAlignment.MiddleLeft});
        side.Controls.Add(new Label{Text="by cybeNex",Location=new Point(18,66),Size=new Size(148,24),Font=caption,ForeColor=Color.FromArgb(154,169,188)});
        var steps=new[]{L.T("01   Pliki IFC / BCF"),L.T("02   Przypisania"),"03   "+(compareOnly?L.T("Porównanie"):L.T("Aktualizacja"))};
        // Step 1 is highlighted when mapping, otherwise step 2. Labels start at y 126 and are 52
        // pixels apart, so the third sits at 230 and ends at 273, above the count label at 310.
        for(int i=0;i<steps.Length;i++){bool selected=i==(mapping?1:2);side.Controls.Add(new Label{Text=steps[i],Location=new Point(14,126+52*i),Size=new Size(156,43),Padding=new Padding(10,0,0,0),TextAlign=ContentAlignment.MiddleLeft,Font=selected?bold:caption,ForeColor=selected?Color.White:Color.FromArgb(203,213,227),BackColor=selected?Color.FromArgb(49,49,49):side.BackColor});}
        side.Controls.Add(new Label{Text=count+" "+(mapping?L.T("pól IFC"):L.T("propozycji"))+"\n"+(compareOnly?L.T("Porównanie bez zapisu"):L.T("Kontrolowany zapis")),Location=new Point(18,310),Size=new Size(148,55),Font=caption,ForeColor=Color.FromArgb(154,169,188)});
        side.Controls.Add(new Label{Text="ModelInput 1.0 · IFC / BCF 3.0\n"+RevitLabel,Dock=DockStyle.Bottom,Height=46,Font=caption,ForeColor=Color.FromArgb(154,169,188)});
        // main is added before side so that the left-docked side panel claims its edge first and
        // main fills the remainder.
        form.Controls.Add(main); form.Controls.Add(side);
        // Disposes what the shell created outside the controls' ownership: the tooltip, the symbol
        // font, the logo bitmap and the five shared fonts.
        form.Disposed+=(s,e)=>{tooltipHost.Dispose();windowFont.Dispose();logo.Image?.Dispose();body.Dispose();bold.Dispose();title.Dispose();brand.Dispose();caption.Dispose();};
    }
    /// <summary>
    /// Primary buttons are wider and dark. The EnabledChanged handler restyles on every toggle, so
    /// disabled buttons of both kinds look the same: Surface background, Muted text and Line
    /// border. Enabling the button again restores its original look.
    /// </summary>
    internal static Button Button(string text,bool primary=false){var button=new Button{Text=text,Height=44,Width=primary?186:106,FlatStyle=FlatStyle.Flat,BackColor=primary?Color.FromArgb(37,37,37):Color.White,ForeColor=primary?Color.White:Ink,UseVisualStyleBackColor=false,Margin=new Padding(10,0,0,0)};button.FlatAppearance.BorderColor=primary?button.BackColor:Line;button.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(64,64,64):Surface;button.EnabledChanged+=(sender,args)=>{button.BackColor=!button.Enabled?Surface:primary?Color.FromArgb(37,37,37):Color.White;button.ForeColor=!button.Enabled?Muted:primary?Color.White:Ink;button.FlatAppearance.BorderColor=primary&&button.Enabled?button.BackColor:Line;};return button;}
    /// <summary>
    /// Each grid gets two new fonts, the body font and a bold header font built from it, and both
    /// are disposed when the grid is disposed. Rows are at least 54 pixels high.
    /// </summary>
    internal static void Grid(DataGridView grid){grid.Font=new Font("Segoe UI",10);grid.ForeColor=Ink;grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.EnableHeadersVisualStyles=false;grid.GridColor=Line;grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;grid.ColumnHeadersHeight=48;grid.ColumnHeadersDefaultCellStyle.BackColor=Color.White;grid.ColumnHeadersDefaultCellStyle.ForeColor=Muted;grid.ColumnHeadersDefaultCellStyle.Padding=new Padding(8);grid.ColumnHeadersDefaultCellStyle.Font=new Font(grid.Font,FontStyle.Bold);grid.DefaultCellStyle.Padding=new Padding(8,6,8,6);grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(237,242,248);grid.DefaultCellStyle.SelectionForeColor=Ink;grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(250,251,253);grid.AllowUserToResizeRows=false;grid.RowTemplate.MinimumHeight=54;grid.Disposed+=(s,e)=>{grid.ColumnHeadersDefaultCellStyle.Font.Dispose();grid.Font.Dispose();};}
    /// <summary>
    /// Actions flow right to left, so action sits at the far right and cancel to its left. 186 +
    /// 106 plus two 10-pixel left margins is 312, within the 316-pixel width. summary is added
    /// first, so it fills the space that remains.
    /// </summary>
    internal void AddFooter(Label summary,Button action,Button cancel){summary.Dock=DockStyle.Fill;summary.TextAlign=ContentAlignment.MiddleLeft;summary.ForeColor=Muted;summary.Font=caption;var actions=new FlowLayoutPanel{Dock=DockStyle.Right,Width=316,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};actions.Controls.Add(action);actions.Controls.Add(cancel);Footer.Controls.Add(summary);Footer.Controls.Add(actions);}
}
