/*
 * Holds the whole editing state: the poem split into Lines, the Dug mask of cut-out characters,
 * the Pieces on the canvas, and the style and canvas settings. SetPoem rebuilds Lines and Dug and
 * drops all pieces. SyncPieces then makes Pieces match the dug characters while keeping existing
 * positions. AutoSize derives LineHeight, the margins, the canvas size and BandTop from the poem
 * and the piece count. Scatter, PlaceFree or ArrangeRows then place pieces in the region below
 * BandTop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace HanCut
{
    /// <summary>贴纸本工程。</summary>
    internal class Project
    {
        public string Poem = "";
        public List<string> Lines = new List<string>();
        /// <summary>
        /// Jagged array with one row per line, each row as long as its line.
        /// </summary>
        public bool[][] Dug = new bool[0][];
        public List<Piece> Pieces = new List<Piece>();

        public Color Band = Color.FromArgb(43, 121, 136);   // 青蓝（淡化）
        public Color Ink = Color.FromArgb(99, 168, 184);    // 浅青（淡化）
        public string FontName = "SimSun";
        public float PoemSize = 62f;
        public int CanvasW = 1200;
        public int CanvasH = 1700;
        public int BandTop = 690;
        public int TopMargin = 50;
        public int LeftMargin = 50;
        public int LineHeight = 63;
        public float Grain = 0.55f;
        /// <summary>边缘粗糙度 2.6 = 撕纸感。</summary>
        public float Rough = 2.6f;
        public bool Shadow = true;
        public bool Torn = true;
        public bool Traditional = false;          // 导出时转繁体
        /// <summary>
        /// Base seed for PlaceFree and for Scatter when it is not reseeded.
        /// </summary>
        public int Seed = 20250909;

        public void SetPoem(string text)
        {
            Poem = text ?? "";
            Lines.Clear();
            // Turns CRLF and lone CR into LF so each break yields exactly one line; an empty poem
            // still gives one empty line.
            string norm = Poem.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] ls = norm.Split('\n');
            for (int i = 0; i < ls.Length; i++) Lines.Add(ls[i]);
            Dug = new bool[Lines.Count][];
            for (int i = 0; i < Lines.Count; i++) Dug[i] = new bool[Lines[i].Length];
            Pieces.Clear();
        }

        public bool IsDug(int line, int index)
        {
            // Lookup with bounds checks, so a piece whose line or index no longer exists counts as
            // not dug.
            return line >= 0 && line < Dug.Length && index >= 0 && index < Dug[line].Length && Dug[line][index];
        }

        /// <summary>已挖出的汉字按原文顺序连起来（就是上半段）。</summary>
        public string DugString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Lines.Count; i++)
                for (int j = 0; j < Lines[i].Length; j++) if (Dug[i][j]) sb.Append(Lines[i][j]);
            return sb.ToString();
        }

        public Font MakeFont(float size)
        {
            // Uses pixel units so PoemSize is in canvas pixels. If constructing the named font
            // throws, a generic serif font is used instead.
            try { return new Font(FontName, size, FontStyle.Regular, GraphicsUnit.Pixel); }
            catch { return new Font(FontFamily.GenericSerif, size, FontStyle.Regular, GraphicsUnit.Pixel); }
        }

        /// <summary>
        /// Puts the line in the high 32 bits and the index in the low 32; the uint cast stops a
        /// negative index from sign-extending over the line bits.
        /// </summary>
        public static long Key(int l, int i) { return ((long)l << 32) ^ (uint)i; }

        /// <summary>根据诗文文本重新布局；新出现的字追加片，已不再的移除。片会保留自己的位置。</summary>
        public void SyncPieces()
        {
            List<LayoutItem> layout = LayoutUtil.Build(this, PoemSize);
            Dictionary<long, LayoutItem> map = new Dictionary<long, LayoutItem>();
            foreach (LayoutItem it in layout) map[Key(it.Line, it.Index)] = it;

            // 已存在的片：更新大小/字符、去掉文本里已不存在的
            for (int i = Pieces.Count - 1; i >= 0; i--)
            {
                Piece p = Pieces[i];
                if (!map.ContainsKey(Key(p.Line, p.Index)) || !IsDug(p.Line, p.Index))
                {
                    // The loop runs from the end, so removing here does not shift pieces still to
                    // be visited.
                    Pieces.RemoveAt(i);
                    continue;
                }
                LayoutItem it = map[Key(p.Line, p.Index)];
                // Keeps the piece's centre fixed while its size changes. For example, a piece 60
                // wide at X=100 that becomes 50 wide moves to X=105.
                float cx = p.X + p.W / 2, cy = p.Y + p.H / 2;
                p.W = it.Rect.Width; p.H = it.Rect.Height; p.Ch = it.Ch;
                p.X = cx - p.W / 2; p.Y = cy - p.H / 2;
            }

            // 只为「这一偏」里挖出的字加片
            foreach (LayoutItem it in layout)
            {
                // Whitespace never becomes a piece.
                if (Digger.IsWhite(it.Ch)) continue;
                if (!IsDug(it.Line, it.Index)) continue;
                bool exists = false;
                foreach (Piece p in Pieces) if (p.Line == it.Line && p.Index == it.Index) { exists = true; break; }
                if (exists) continue;

                Piece np = new Piece { Line = it.Line, Index = it.Index, Ch = it.Ch, W = it.Rect.Width, H = it.Rect.Height };
                // PlaceFree runs before Add, so it checks the new piece only against pieces
                // already in the list.
                PlaceFree(np);
                Pieces.Add(np);
            }
        }

        private static bool Hits(RectangleF a, RectangleF b, float pad)
        {
            return a.Left - pad < b.Right && a.Right + pad > b.Left && a.Top - pad < b.Bottom && a.Bottom + pad > b.Top;
        }

        /// <summary>把新纸条放到画布上一个没人占的随机位置。</summary>
        public void PlaceFree(Piece np)
        {
            // The allowed region runs from m to CanvasW-m-W across and from BandTop+m to
            // CanvasH-m-H down.
            float m = PoemSize * 0.55f;
            float maxX = Math.Max(m, CanvasW - m - np.W);
            float minY = BandTop + m;
            float maxY = Math.Max(minY, CanvasH - m - np.H);
            // The seed depends on the piece count and the character's position, so syncing the
            // same text the same way repeats the same placements.
            Random r = new Random(Seed + Pieces.Count * 7919 + (np.Line * 131 + np.Index * 17));
            for (int t = 0; t < 400; t++)
            {
                // Math.Max(1f, …) keeps the random range positive when a piece is wider than the
                // free space.
                float x = m + (float)r.NextDouble() * Math.Max(1f, maxX - m);
                float y = minY + (float)r.NextDouble() * Math.Max(1f, maxY - minY);
                RectangleF rc = new RectangleF(x, y, np.W, np.H);
                bool ok = true;
                foreach (Piece o in Pieces)
                    if (Hits(rc, new RectangleF(o.X, o.Y, o.W, o.H), PoemSize * 0.18f)) { ok = false; break; }
                if (ok) { np.X = x; np.Y = y; np.Rot = (float)(r.NextDouble() * 22 - 11); return; }
            }
            // After 400 failed tries, the piece goes unrotated to the top-left of the region,
            // where it may overlap other pieces.
            np.X = m; np.Y = minY; np.Rot = 0;
        }

        /// <summary>把片收回画布里、避免消失。</summary>
        public void ClampPieces()
        {
            foreach (Piece p in Pieces)
            {
                // Up to 20% of a piece may stick out past any edge. Past the right or bottom
                // limit, the piece is pulled back so 80% of it shows.
                if (p.X < -p.W * 0.2f) p.X = -p.W * 0.2f;
                if (p.Y < -p.H * 0.2f) p.Y = -p.H * 0.2f;
                if (p.X + p.W > CanvasW + p.W * 0.2f) p.X = CanvasW - p.W * 0.8f;
                if (p.Y + p.H > CanvasH + p.H * 0.2f) p.Y = CanvasH - p.H * 0.8f;
            }
        }

        /// <summary>自动排字号 + 排版，画布高度据挖出的汉字数自动增画，不会叠字丢片。</summary>
        public void AutoSize()
        {
            // At size 62 this gives round(63.24) = 63.
            LineHeight = (int)Math.Round(PoemSize * 1.02f);
            float margin = PoemSize * 0.85f;                       // 边距随字号
            float maxLen = 0;
            for (int i = 0; i < Lines.Count; i++)
            {
                float len = LayoutUtil.MeasureLine(this, Lines[i]);
                if (len > maxLen) maxLen = len;
            }
            int needW = (int)(maxLen + margin * 2);
            if (needW < 900) needW = 900;

            TopMargin = (int)margin;
            LeftMargin = (int)margin;
            // The band starts below all lines plus 0.65 margin. At size 62 with 3 lines: 52 + 3×63
            // + 34.26 = 275.
            int bandTop = (int)(TopMargin + Math.Max(1, Lines.Count) * LineHeight + margin * 0.65f);

            int cell = Math.Max(8, (int)PoemSize);
            int n = Pieces.Count;
            // The placement pitch is 1.85 cells, e.g. 114 at size 62.
            int pitch = (int)(cell * 1.85f);                        // 摆放间距
            int colsByW = Math.Max(pitch, needW - (int)(margin * 2));
            int cols = Math.Max(1, colsByW / Math.Max(1, pitch));
            int rows = Math.Max(2, (int)Math.Ceiling((double)n / cols));
            // Band height fits at least two rows of pitch plus margins and is never below 62% of
            // bandTop.
            int needBandH = Math.Max((int)(bandTop * 0.62f), rows * pitch + (int)(margin * 2));

            CanvasW = needW;
            BandTop = bandTop;
            CanvasH = bandTop + needBandH;
        }

        /// <summary>把所有挖出的字散在撕纸区里，相互不覆盖。</summary>
        public void Scatter(bool reseed)
        {
            if (Pieces.Count == 0) return;
            // Reseeding mixes in Environment.TickCount so each call differs; otherwise the fixed
            // seed repeats the layout.
            Random r = new Random(reseed ? Seed + Environment.TickCount : Seed + 4242);
            float margin = PoemSize * 0.55f;
            List<RectangleF> used = new List<RectangleF>();
            foreach (Piece p in Pieces)
            {
                float maxX = Math.Max(margin, CanvasW - margin - p.W);
                float minY = BandTop + margin;
                float maxY = Math.Max(minY, CanvasH - margin - p.H);
                // This fallback position is used if 400 tries find no free spot.
                float x = margin, y = minY;
                for (int tries = 0; tries < 400; tries++)
                {
                    float cx = margin + (float)r.NextDouble() * Math.Max(1f, maxX - margin);
                    float cy = minY + (float)r.NextDouble() * Math.Max(1f, maxY - minY);
                    RectangleF rc = new RectangleF(cx, cy, p.W, p.H);
                    bool ok = true;
                    // Checks only against pieces already scattered in this pass, because earlier
                    // positions of the others are about to change.
                    foreach (RectangleF o in used) if (Hits(rc, o, PoemSize * 0.1f)) { ok = false; break; }
                    if (ok) { x = cx; y = cy; break; }
                }
                // Rotation falls in [-12, 12) degrees.
                p.X = x; p.Y = y; p.Rot = (float)(r.NextDouble() * 24 - 12);
                used.Add(new RectangleF(p.X, p.Y, p.W, p.H));
            }
        }

        /// <summary>整齐成行的简单放置（易读备选）。</summary>
        public void ArrangeRows()
        {
            List<Piece> ordered = new List<Piece>(Pieces);
            // Sorting by line and index keeps the pieces in reading order.
            ordered.Sort((a, b) => a.Line != b.Line ? a.Line.CompareTo(b.Line) : a.Index.CompareTo(b.Index));
            float pitch = PoemSize * 1.5f;
            float margin = PoemSize * 0.5f;
            int cols = Math.Max(1, (int)((CanvasW - 2 * margin) / pitch));
            int rows = Math.Max(1, (int)Math.Ceiling(ordered.Count / (double)cols));
            float bandH = rows * pitch;
            // Centres the rows vertically in the band, but never closer than margin to BandTop.
            float top = BandTop + Math.Max(margin, (CanvasH - BandTop - bandH) / 2);
            float totalW = cols * pitch;
            float left = Math.Max(margin, (CanvasW - totalW) / 2);
            for (int i = 0; i < ordered.Count; i++)
            {
                int row = i / cols, col = i % cols;
                Piece p = ordered[i];
                // Centres each piece inside its pitch-by-pitch cell.
                p.X = left + col * pitch + (pitch - p.W) / 2;
                p.Y = top + row * pitch + (pitch - p.H) / 2;
                p.Rot = 0;
            }
        }
    }
}
