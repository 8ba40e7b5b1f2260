using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace HanCut.Tests
{
    /// <summary>One test a job of the program, through MainForm as the program joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Shows the form and pumps the message queue once, so layout and the first fit to the
        /// window have run before a test reads sizes or zoom. The caller disposes the form.
        /// </summary>
        internal static MainForm Open()
        {
            MainForm f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>
        /// Searches depth first in the order of each Controls collection and returns the first
        /// match, so an earlier control wins when two satisfy pick. Returns null when none does.
        /// </summary>
        internal static T Find<T>(Control root, Func<T, bool> pick) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T t = c as T;
                if (t != null && pick(t)) return t;
                t = Find(c, pick);
                if (t != null) return t;
            }
            return null;
        }

        internal static Button Btn(Control f, string text) { return Find<Button>(f, b => b.Text == text); }
        internal static PosterCanvas Canvas(Control f) { return Find<PosterCanvas>(f, c => true); }
        /// <summary>
        /// The three text boxes are told apart only by Multiline and ReadOnly. Another box with the
        /// same flags that comes earlier in the tree would be picked instead.
        /// </summary>
        internal static TextBox PoemBox(Control f) { return Find<TextBox>(f, t => t.Multiline && !t.ReadOnly); }
        internal static TextBox SentBox(Control f) { return Find<TextBox>(f, t => !t.Multiline); }
        internal static TextBox DugBox(Control f) { return Find<TextBox>(f, t => t.ReadOnly); }

        /// <summary>Calls a protected or private method, as Windows' messages would.</summary>
        internal static void Call(object target, string name, params object[] args)
        {
            // GetMethod returns null for a public or absent name, so the call then throws. It
            // throws AmbiguousMatchException when several non-public overloads share the name.
            // Exceptions from the method arrive wrapped in TargetInvocationException.
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Left button, one click, no wheel delta.
        /// </summary>
        internal static MouseEventArgs Mouse(Point at) { return new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0); }

        /// <summary>The poster point's place on the canvas control.</summary>
        internal static Point OnCanvas(PosterCanvas c, float x, float y)
        {
            Point o = c.Offset;
            // Control point = Offset + poster point × Zoom, rounded. For example, Offset (20,10),
            // Zoom 0.5 and poster point (300,900) give (170,460).
            return new Point((int)Math.Round(o.X + x * c.Zoom), (int)Math.Round(o.Y + y * c.Zoom));
        }

        /// <summary>
        /// Sorting compares the characters as a multiset, because the order in which they were dug
        /// is not checked.
        /// </summary>
        private static string Sorted(string s) { return new string(s.OrderBy(ch => ch).ToArray()); }

        [Fact]
        public void Start_DigsTheSampleSentenceAndFitsThePoster()
        {
            using (MainForm f = Open())
            {
                Project p = Canvas(f).P;
                Assert.Equal("剪诗 · 挖字剪贴 v2.0", f.Text);
                Assert.Equal(SampleData.Poem.Split('\n'), p.Lines);
                Assert.Equal(Sorted(Digger.StripAll(SampleData.Sentence)), Sorted(p.DugString()));
                Assert.Equal(10, p.Pieces.Count);
                Assert.All(p.Pieces, pc => Assert.True(pc.Y >= p.BandTop));
                Panel host = Canvas(f).Host;
                // Fitted means the whole poster height, scaled by Zoom, fits in the host's client
                // height.
                Assert.True(p.CanvasH * Canvas(f).Zoom <= host.ClientSize.Height);
            }
        }

        [Fact]
        public void RenderCommand_SavesTheDemoPoster()
        {
            string png = Path.Combine(Path.GetTempPath(), "hancut-render-test.png");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Redirected so the "saved" line can be read. The finally block restores the console
            // even when Main throws.
            Console.SetOut(output);
            try { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "render", png } }); }
            finally { Console.SetOut(console); }
            Assert.Equal("saved " + png, output.ToString().Trim());
            Project p = RenderTests.Sample();
            using (Bitmap b = new Bitmap(png))
            {
                Assert.Equal(p.CanvasW, b.Width);
                Assert.Equal(p.CanvasH, b.Height);
            }
        }

        [Fact]
        public void ApplyPoem_ReplacesThePoemAndDropsDigsAndSlips()
        {
            using (MainForm f = Open())
            {
                // Two lines plus 14 repeats make 16 lines. Each CRLF must count as a single break.
                PoemBox(f).Text = "春眠不觉晓\r\n处处闻啼鸟" + string.Concat(Enumerable.Repeat("\r\n夜来风雨声", 14));
                Btn(f, "应用诗句").PerformClick();
                Project p = Canvas(f).P;
                Assert.Equal(16, p.Lines.Count);
                Assert.Equal("处处闻啼鸟", p.Lines[1]);
                // The slip band must start below the last poem line.
                Assert.True(p.BandTop >= p.TopMargin + p.Lines.Count * p.LineHeight);
                Assert.Equal("", p.DugString());
                Assert.Empty(p.Pieces);
                Assert.Equal("", DugBox(f).Text);
            }
        }

        [Fact]
        public void Sample_BringsBackTheSampleDug()
        {
            using (MainForm f = Open())
            {
                PoemBox(f).Text = "春眠不觉晓";
                SentBox(f).Text = "春";
                // Digging something else first makes the sample button restore the poem, the
                // sentence and the slips, not just keep them.
                Btn(f, "自动挖并撒开").PerformClick();
                Btn(f, "示例").PerformClick();
                Project p = Canvas(f).P;
                Assert.Equal(SampleData.Poem.Split('\n'), p.Lines);
                Assert.Equal(SampleData.Sentence, SentBox(f).Text);
                Assert.Equal(10, p.Pieces.Count);
            }
        }

        [Fact]
        public void ToggleScript_ConvertsBothWaysKeepingDigsAndSlips()
        {
            using (MainForm f = Open())
            {
                Project p = Canvas(f).P;
                // A fingerprint of each slip's source cell and position. Converting the script
                // must leave it unchanged.
                Func<string> digs = () => string.Join(";", p.Pieces.Select(pc => pc.Line + "," + pc.Index + "@" + pc.X + "," + pc.Y));
                string before = digs();
                Btn(f, "简 ↔ 繁").PerformClick();
                string poem = string.Join("\n", p.Lines);
                Assert.Contains("長江", poem);
                Assert.Contains("魚", poem);
                Assert.Equal(before, digs());
                Btn(f, "简 ↔ 繁").PerformClick();
                poem = string.Join("\n", p.Lines);
                Assert.Contains("长江", poem);
                Assert.Contains("鱼", poem);
            }
        }

        [Fact]
        public void DigByClick_TogglesACellAndLeavesBlanks()
        {
            using (MainForm f = Open())
            {
                Project p = Canvas(f).P;
                DigPanel grid = Find<DigPanel>(f, d => true);
                // Cells are 30 pixels square after an 8 pixel margin; line 0 starts with two
                // full-width spaces, then 才.
                Point cai = new Point(8 + 2 * 30 + 15, 8 + 15), blank = new Point(8 + 15, 8 + 15);
                Call(grid, "OnMouseDown", Mouse(cai));
                Assert.True(p.Dug[0][2]);
                Assert.Single(p.Pieces, pc => pc.Ch == '才');
                Assert.Contains("才", DugBox(f).Text);
                Call(grid, "OnMouseDown", Mouse(cai));
                Assert.False(p.Dug[0][2]);
                Assert.DoesNotContain(p.Pieces, pc => pc.Ch == '才');
                // A full-width space cannot be dug. The count is back to the sample's 10 because 才
                // was toggled off again.
                Call(grid, "OnMouseDown", Mouse(blank));
                Assert.False(p.Dug[0][0]);
                Assert.Equal(10, p.Pieces.Count);
            }
        }

        [Fact]
        public void AutoDig_DigsTheSentenceAndScattersIt()
        {
            using (MainForm f = Open())
            {
                SentBox(f).Text = "江水，江！";
                Btn(f, "自动挖并撒开").PerformClick();
                Project p = Canvas(f).P;
                Assert.Equal(Sorted("江水江"), Sorted(p.DugString()));
                Assert.Equal(3, p.Pieces.Count);
                Assert.All(p.Pieces, pc => Assert.True(pc.Y >= p.BandTop));
            }
        }

        [Fact]
        public void AutoDig_ReportsAMissingCharacterAndKeepsThePart()
        {
            Project p = new Project();
            p.SetPoem("白日依山尽");
            string missing;
            // Returns false, but the characters that were found stay dug, and missing holds the
            // absent one.
            Assert.False(Digger.AutoDig(p, "白云日", out missing));
            Assert.Equal("云", missing);
            Assert.Equal("白", p.DugString());
        }

        [Fact]
        public void ClearDigs_LeavesNoDugCellAndNoSlip()
        {
            using (MainForm f = Open())
            {
                Btn(f, "清空挖空").PerformClick();
                Project p = Canvas(f).P;
                Assert.All(p.Dug, row => Assert.DoesNotContain(true, row));
                Assert.Empty(p.Pieces);
                Assert.Equal("", DugBox(f).Text);
            }
        }

        [Fact]
        public void ArrangeRows_LaysSlipsInPoemOrderUnrotated()
        {
            using (MainForm f = Open())
            {
                Btn(f, "按顺序排句").PerformClick();
                // Line × 1000 + Index gives poem order while no line has 1000 or more characters.
                List<Piece> order = Canvas(f).P.Pieces.OrderBy(pc => pc.Line * 1000 + pc.Index).ToList();
                Assert.All(order, pc => Assert.Equal(0f, pc.Rot));
                for (int i = 1; i < order.Count; i++)
                    Assert.True(order[i].Y > order[i - 1].Y + 1 || (Math.Abs(order[i].Y + order[i].H / 2 - order[i - 1].Y - order[i - 1].H / 2) < 1 && order[i].X > order[i - 1].X));
            }
        }

        [Fact]
        public void Scatter_SpreadsSlipsOverTheBandWithoutOverlap()
        {
            using (MainForm f = Open())
            {
                Btn(f, "按顺序排句").PerformClick();
                Btn(f, "随手撒开").PerformClick();
                Project p = Canvas(f).P;
                // At least one turned slip shows that scattering did more than keep the row
                // layout.
                Assert.Contains(p.Pieces, pc => pc.Rot != 0);
                Assert.All(p.Pieces, pc => Assert.True(pc.Y >= p.BandTop && pc.Y + pc.H <= p.CanvasH));
                // Checks every pair using unturned boxes. IntersectsWith uses strict comparisons,
                // so slips that only share an edge pass.
                foreach (Piece a in p.Pieces)
                    foreach (Piece b in p.Pieces)
                        Assert.True(a == b || !new RectangleF(a.X, a.Y, a.W, a.H).IntersectsWith(new RectangleF(b.X, b.Y, b.W, b.H)));
            }
        }

        [Fact]
        public void Copy_PutsTheDugCharactersInPoemOrderOnTheClipboard()
        {
            using (MainForm f = Open())
            {
                Btn(f, "复制").PerformClick();
                // The sample's dug characters, read line by line through the poem. Clipboard
                // access needs an STA thread.
                Assert.Equal("长水江不风浪今日起平", Clipboard.GetText());
            }
        }
    }
}
