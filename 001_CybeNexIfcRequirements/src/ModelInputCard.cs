/*
 * Paints a white card with rounded corners (18-pixel arcs) and a one-pixel border in the
 * ModelInputShell.Line colour. The corners outside the outline are cleared to the parent's
 * background colour.
 */
namespace CybeNex.IfcRequirements;
internal sealed class ModelInputCard : Panel {
    internal ModelInputCard() {
        // ResizeRedraw makes the whole outline repaint on every size change, and double buffering
        // avoids flicker.
        Padding=new Padding(10);BackColor=Color.White;DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw,true);
    }
    protected override void OnPaintBackground(PaintEventArgs e){
        e.Graphics.Clear(Parent?.BackColor??ModelInputShell.Surface);
        e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using(var path=new System.Drawing.Drawing2D.GraphicsPath()){
            // Width-1 and Height-1 keep the stroked right and bottom edges inside the control.
            int r=18;var b=new Rectangle(0,0,Width-1,Height-1);
            path.AddArc(b.Left,b.Top,r,r,180,90);path.AddArc(b.Right-r,b.Top,r,r,270,90);path.AddArc(b.Right-r,b.Bottom-r,r,r,0,90);path.AddArc(b.Left,b.Bottom-r,r,r,90,90);path.CloseFigure();
            using(var fill=new SolidBrush(Color.White))e.Graphics.FillPath(fill,path);
            using(var pen=new Pen(ModelInputShell.Line))e.Graphics.DrawPath(pen,path);
        }
    }
}
