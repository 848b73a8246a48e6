/*
 * Gives ToolStrips a flat look. A color table paints menu item selection and borders WhiteSmoke
 * and the drop-down and image margin backgrounds plain white. A renderer built on that table draws
 * its own black submenu arrow and check mark with antialiasing instead of the default glyphs.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelmeLix.Views
{
    internal class Windows10ColorTable : ProfessionalColorTable
    {
        public override Color MenuItemBorder => Color.WhiteSmoke;
        public override Color MenuItemSelected => Color.WhiteSmoke;
        public override Color ToolStripDropDownBackground => Color.White;
        public override Color ImageMarginGradientBegin => Color.White;
        public override Color ImageMarginGradientMiddle => Color.White;
        public override Color ImageMarginGradientEnd => Color.White;
    }


    internal class Windows10Renderer : ToolStripProfessionalRenderer
    {
        public Windows10Renderer() : base(new Windows10ColorTable()) { }

        /// <summary>
        /// Shrinks the arrow area by 2 pixels left and right and 6 pixels top and bottom, so 10 by
        /// 20 becomes 6 by 8. It then draws an open chevron from the top-left corner to the middle
        /// of the right edge and back to the bottom-left.
        /// </summary>
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(e.ArrowRectangle.Location, e.ArrowRectangle.Size);
            r.Inflate(-2, -6);
            e.Graphics.DrawLines(Pens.Black, new Point[]{
                new Point(r.Left, r.Top),
                new Point(r.Right, r.Top + r.Height /2),
                new Point(r.Left, r.Top+ r.Height)});
        }

        /// <summary>
        /// Draws a tick inside the image area shrunk by 4 and 6 pixels per side. The line runs from
        /// the left edge at mid-height down to a third of the width along the bottom, then up to
        /// the top-right corner.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(e.ImageRectangle.Location, e.ImageRectangle.Size);
            r.Inflate(-4, -6);
            e.Graphics.DrawLines(Pens.Black, new Point[]{
                new Point(r.Left,r.Bottom-r.Height/2),
                new Point(r.Left+r.Width/3,r.Bottom),
                new Point(r.Right,r.Top)});
        }
    }
}
