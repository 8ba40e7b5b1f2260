using System;
using System.Drawing;
using System.Windows.Forms;

namespace HanCut {
    /// <summary>
    /// The poem as a grid, one row of cells per line. A click on a character or punctuation cell
    /// digs it (drawn as a block) or, on a block, restores it; blank cells are not diggable.
    /// </summary>
    internal class DigPanel : Panel {
        public Project P;
        public event EventHandler DugChanged;

        private const int Cell = 30, Pad = 8;

        public DigPanel() {
            DoubleBuffered = true; AutoScroll = true;
            BackColor = Color.FromArgb(20, 20, 22); ForeColor = Color.Gainsboro;
            Font = new Font("SimSun", 15f, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>Reads P afresh: the scroll extent follows the longest line and the line count.</summary>
        public void Rebuild() {
            int cols = 0, rows = P == null ? 0 : P.Lines.Count;
            for (int r = 0; r < rows; r++) cols = Math.Max(cols, P.Lines[r].Length);
            AutoScrollMinSize = new Size(cols * Cell + Pad * 2, rows * Cell + Pad * 2);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (P == null) return;
            Graphics g = e.Graphics;
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
            using (SolidBrush ink = new SolidBrush(ForeColor))
            using (SolidBrush block = new SolidBrush(Color.FromArgb(170, 210, 220)))
            using (Pen grid = new Pen(Color.FromArgb(52, 52, 56)))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                for (int r = 0; r < P.Lines.Count; r++)
                    for (int c = 0; c < P.Lines[r].Length; c++) {
                        if (Digger.IsWhite(P.Lines[r][c])) continue;
                        Rectangle rc = new Rectangle(Pad + c * Cell, Pad + r * Cell, Cell, Cell);
                        g.DrawRectangle(grid, rc);
                        if (P.IsDug(r, c)) g.FillRectangle(block, rc.X + 4, rc.Y + 4, rc.Width - 7, rc.Height - 7);
                        else g.DrawString(P.Lines[r][c].ToString(), Font, ink, rc, sf);
                    }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (P == null || e.Button != MouseButtons.Left) return;
            int x = e.X - AutoScrollPosition.X - Pad, y = e.Y - AutoScrollPosition.Y - Pad;
            if (x < 0 || y < 0) return;
            int r = y / Cell, c = x / Cell;
            if (r >= P.Lines.Count || c >= P.Lines[r].Length || Digger.IsWhite(P.Lines[r][c])) return;
            P.Dug[r][c] = !P.Dug[r][c];
            if (DugChanged != null) DugChanged(this, EventArgs.Empty);
        }
    }
}
