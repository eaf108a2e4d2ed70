/*
 * Panel that fills a rounded rectangle in its BackColor and clears the corners outside the curve
 * to the parent's BackColor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PochittoQR
{
    internal sealed class RoundedPanel : Panel
    {
        public int Radius { get; set; }

        public RoundedPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent.BackColor);
            // Math.Max keeps the arc at least 1 pixel when Radius is 0 or negative; Radius 8 gives
            // 16-pixel arcs.
            int diameter = Math.Max(1, Radius * 2);
            using (var path = new GraphicsPath())
            using (var brush = new SolidBrush(BackColor))
            {
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                // The -1 keeps the right and bottom arcs inside the last pixel column and row.
                path.AddArc(Width - diameter - 1, 0, diameter, diameter, 270, 90);
                path.AddArc(Width - diameter - 1, Height - diameter - 1, diameter, diameter, 0, 90);
                path.AddArc(0, Height - diameter - 1, diameter, diameter, 90, 90);
                path.CloseFigure();
                e.Graphics.FillPath(brush, path);
            }
        }
    }
}
