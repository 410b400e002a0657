/*
 * Paints one DataGridView cell as equal-width side-by-side segments, each with its own colours,
 * centred text and optional borders, in place of the grid's normal content. Draw is meant to be
 * called from a CellPainting handler with the units for that cell.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UI
{
    public class TextDrawUnit
    {
        public Color BackColor = Color.White;
        public Color ForeColor = Color.Black;
        public string Text = "";
        public DrawBorder LeftBorder = null;
        public DrawBorder RightBorder = null;
        public DrawBorder Border = null;
        /// <summary>
        /// 指定ユニット配列を描画
        /// </summary>
        /// <param name="e"></param>
        /// <param name="units"></param>
        /// <returns></returns>
        public static void Draw(DataGridViewCellPaintingEventArgs e, TextDrawUnit[] units, Font f)
        {

            // The content part is left out, so the grid's own text is not drawn beneath the
            // segments.
            DataGridViewPaintParts parts = DataGridViewPaintParts.Background
                | DataGridViewPaintParts.ErrorIcon
                | DataGridViewPaintParts.Focus
                | DataGridViewPaintParts.SelectionBackground;

            e.Paint(e.CellBounds, parts);

            RectangleF b = e.CellBounds;
            Graphics g = e.Graphics;

            // Each unit gets an equal share of the width. For example, a cell 90 wide with 3 units
            // gives segments at offsets 0, 30 and 60. An empty array draws no segments, and only
            // the background and border are painted.
            float w = b.Width / units.Length;

            RectangleF[] rects = new RectangleF[units.Length];

            bool selected = DataGridViewElementStatesExt.HasFlag(e.State, DataGridViewElementStates.Selected);

            for (int i = 0; i < units.Length; i++)
            {
                rects[i] = new RectangleF(b.X + w * i, b.Y, w, b.Height);

                string txt = units[i].Text;
                Pen pb = new Pen(units[i].BackColor);
                Pen pf = new Pen(units[i].ForeColor);

                g.FillRectangle(pb.Brush, rects[i]);

                SizeF s = g.MeasureString(txt, f);

                // Centres the measured text inside its segment on both axes. Text wider than the
                // segment starts left of it.
                float y = rects[i].Y + (rects[i].Height - s.Height) / 2;
                float x = rects[i].X + (rects[i].Width - s.Width) / 2;

                g.DrawString(txt, f, pf.Brush, new RectangleF(x, y, s.Width, s.Height));
                pb.Dispose();
                pf.Dispose();

                // A thin gray divider sits on the left edge of every segment except the first.
                if (i > 0)
                    using (Pen p = new Pen(Brushes.Gray, 0.01f)) g.DrawLine(p, rects[i].X, rects[i].Y, rects[i].X, rects[i].Bottom);

                if (units[i].LeftBorder != null)
                {
                    using (Pen p = new Pen(units[i].LeftBorder.Color, units[i].LeftBorder.Width)) g.DrawLine(p
                        , rects[i].X + units[i].LeftBorder.Width / 2f, rects[i].Y, rects[i].X + units[i].LeftBorder.Width / 2f, rects[i].Bottom);
                }
                if (units[i].RightBorder != null)
                {
                    using (Pen p = new Pen(units[i].RightBorder.Color, units[i].RightBorder.Width)) g.DrawLine(p
                        , rects[i].Right - units[i].RightBorder.Width / 2f, rects[i].Y, rects[i].Right - units[i].RightBorder.Width / 2f, rects[i].Bottom);
                }
                if (units[i].Border != null)
                {
                    using (Pen p = new Pen(units[i].Border.Color, units[i].Border.Width)) g.DrawRectangle(p
                        , rects[i].X + units[i].Border.Width / 2f, rects[i].Y + units[i].Border.Width / 2f, rects[i].Width - units[i].Border.Width, rects[i].Height - units[i].Border.Width);
                }

            }

            // Selection is shown as a 3-wide highlight outline, because the segment fills cover
            // the selection background painted earlier.
            if (selected)
            {
                using (Pen p = new Pen(SystemColors.Highlight, 3.0f)) g.DrawRectangle(p, e.CellBounds.Left + 1, e.CellBounds.Top + 1
                    , e.CellBounds.Width - 3, e.CellBounds.Height - 3);
            }

            // The grid border is painted last so it stays visible over the segment fills.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Border);

            // Tells the grid the cell is fully painted, so it skips its default painting.
            e.Handled = true;

        }

    }
}
