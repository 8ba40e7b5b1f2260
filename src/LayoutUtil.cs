/*
 * Lays the poem out as per-character rectangles, measuring one character at a time with GDI+ on a
 * throwaway 1×1 bitmap. Build walks Lines top to bottom, putting each character at the previous
 * character's advance and each line LineHeight below the last. MeasureLine sums the same advances
 * so AutoSize can size the canvas. Both go through Advance, which gives spaces and tabs fixed
 * widths instead of measured ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

namespace HanCut
{
    /// <summary>按字号逐字排出每个字的位置与宽度。</summary>
    internal static class LayoutUtil
    {
        public static List<LayoutItem> Build(Project p, float fontSize)
        {
            List<LayoutItem> items = new List<LayoutItem>();
            // The bitmap only supplies a Graphics to measure with; nothing is drawn on it.
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = p.MakeFont(fontSize))
            using (StringFormat sf = StringFormat.GenericTypographic)
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                float y = p.TopMargin;
                for (int li = 0; li < p.Lines.Count; li++)
                {
                    string line = p.Lines[li];
                    float x = p.LeftMargin;
                    for (int ci = 0; ci < line.Length; ci++)
                    {
                        char ch = line[ci];
                        float w = Advance(g, font, ch, sf);
                        // Every rectangle is fontSize tall whatever the glyph's height. Whitespace
                        // also gets an item, so Index keeps matching the string position.
                        items.Add(new LayoutItem { Line = li, Index = ci, Ch = ch, Rect = new RectangleF(x, y, w, fontSize) });
                        x += w;
                    }
                    // TopMargin and LineHeight come from the project, where AutoSize sets them.
                    y += p.LineHeight;
                }
            }
            return items;
        }

        public static float MeasureLine(Project p, string line)
        {
            float len = 0;
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = p.MakeFont(p.PoemSize))
            using (StringFormat sf = StringFormat.GenericTypographic)
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                for (int i = 0; i < line.Length; i++) len += Advance(g, font, line[i], sf);
            }
            return len;
        }

        /// <summary>单字的步进宽度；全角空格一字宽，半角空格半字，制表符两字。</summary>
        public static float Advance(Graphics g, Font f, char c, StringFormat sf)
        {
            if (c == '\u3000') return f.Size;
            if (c == ' ') return f.Size * 0.5f;
            if (c == '\t') return f.Size * 2f;
            // GenericTypographic leaves out the padding MeasureString adds by default, so summed
            // widths track the real run width.
            SizeF size = g.MeasureString(c.ToString(), f, new PointF(0, 0), sf);
            // A 1-pixel minimum keeps zero-width characters from producing zero-width pieces.
            if (size.Width < 1f) size.Width = 1f;
            return size.Width;
        }
    }
}
