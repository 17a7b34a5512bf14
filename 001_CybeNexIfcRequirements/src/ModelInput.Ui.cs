/*
 * Provides a borderless WinForms window that keeps native behaviour by answering Windows hit-test
 * messages and passing title drags to the system. ModelInputWindowOwner wraps a raw handle as an
 * IWin32Window for use as an owner. EnableTitleDrag wires a surface to act as the title bar, and
 * WndProc turns the outer band into resize edges in normal state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace CybeNex.IfcRequirements
{
    internal sealed class ModelInputWindowOwner : IWin32Window
    {
        public IntPtr Handle { get; }
        internal ModelInputWindowOwner(IntPtr handle)
        {
            Handle = handle;
        }
    }

    // Borderless WinForms shell: native resize messages on all edges, titlebar drag
    // including while maximized, double-click maximize/restore, and Aero snap.
    internal class ModelInputForm : Form
    {
        internal ModelInputForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            // Padding equal to the resize band keeps docked children off the edge pixels that
            // WndProc reports as resize areas.
            Padding = new Padding(ResizeBorder);
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(ModelInputShell.Line))
            {
                e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
        }

        internal void ToggleMaximize()
        {
            // Set on each toggle so a borderless maximize fills the current screen's working area,
            // leaving the taskbar visible.
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        private const int ResizeBorder = 6;

        // Native drag works for normal and maximized forms.
        internal void EnableTitleDrag(Control surface)
        {
            surface.MouseDown += delegate(object s, MouseEventArgs e)
            {
                // The second press of a double-click is ignored so DoubleClick can toggle maximize
                // instead of starting a drag.
                if (e.Button != MouseButtons.Left || e.Clicks != 1)
                {
                    return;
                }
                if (WindowState == FormWindowState.Maximized)
                {
                    Point pointer = Cursor.Position;
                    // Keeps the cursor at the same relative position after restore; pointer at
                    // x=960 on a 1920-wide maximized form gives 0.5, so an 800-wide restored form
                    // gets Left 560.
                    double ratio = (double)(pointer.X - Left) / Math.Max(1, Width);
                    WindowState = FormWindowState.Normal;
                    Location = new Point(pointer.X - (int)(Width * ratio), pointer.Y - 24);
                }
                ReleaseCapture();
                // WM_NCLBUTTONDOWN with HTCAPTION hands the drag to Windows, which runs the move
                // loop and snapping.
                SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            };
            surface.DoubleClick += delegate(object s, EventArgs e) { ToggleMaximize(); };
            // Buttons are skipped so their clicks still reach them.
            foreach (Control child in surface.Controls)
            {
                if (!(child is Button))
                {
                    EnableTitleDrag(child);
                }
            }
        }

        protected override void WndProc(ref Message message)
        {
            // WM_NCHITTEST is answered only in normal state, so a maximized form cannot be resized
            // from its edges.
            if (message.Msg == 0x84 && WindowState == FormWindowState.Normal)
            {
                long value = message.LParam.ToInt64();
                // lParam holds signed 16-bit screen coordinates, which can be negative on monitors
                // left of or above the primary.
                Point client = PointToClient(new Point((short)(value & 0xffff), (short)((value >> 16) & 0xffff)));
                bool left = client.X < ResizeBorder;
                bool right = client.X >= ClientSize.Width - ResizeBorder;
                bool top = client.Y < ResizeBorder;
                bool bottom = client.Y >= ClientSize.Height - ResizeBorder;
                // Returns the standard HT codes (left 10, right 11, top 12, corners 13, 14, 16,
                // 17, bottom 15), corners taking priority; 0 falls through to default handling.
                int hit = top ? (left ? 13 : (right ? 14 : 12)) : (bottom ? (left ? 16 : (right ? 17 : 15)) : (left ? 10 : (right ? 11 : 0)));
                if (hit != 0)
                {
                    message.Result = (IntPtr)hit;
                    return;
                }
            }
            base.WndProc(ref message);
        }
    }
}
