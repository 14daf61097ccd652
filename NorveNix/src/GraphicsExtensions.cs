using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorveNix
{
    public static class GraphicsExtensions
    {
        public static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Paints a button as a rounded rectangle in its BackColor on its parent's colour, with its
        /// text centred.
        /// </summary>
        public static void DrawRoundedButton(object sender, PaintEventArgs e, int radius)
        {
            if (!(sender is Button button)) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(button.Parent?.BackColor ?? button.BackColor);
            using (var path = CreateRoundedRectanglePath(new Rectangle(0, 0, button.Width - 1, button.Height - 1), radius))
            using (var brush = new SolidBrush(button.BackColor))
            {
                g.FillPath(brush, path);
            }
            TextRenderer.DrawText(g, button.Text, button.Font, button.ClientRectangle, button.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
