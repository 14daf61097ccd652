using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorveNix
{
    /// <summary>
    /// A panel clipped to a rounded rectangle of CornerRadius.
    /// </summary>
    public class CustomPanel : Panel
    {
        public int CornerRadius { get; set; }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (CornerRadius > 0 && Width > 0 && Height > 0)
            {
                using (var path = GraphicsExtensions.CreateRoundedRectanglePath(ClientRectangle, CornerRadius))
                {
                    Region = new Region(path);
                }
            }
        }
    }
}
