using System.Drawing;
using System.Windows.Forms;
using Xunit;
using static HanCut.Tests.JobTests;

namespace HanCut.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Digs one cell and creates its slip.
        /// </summary>
        private static Project Dug(string poem, int line, int index)
        {
            Project p = new Project();
            p.SetPoem(poem);
            p.Dug[line][index] = true;
            p.SyncPieces();
            return p;
        }

        [Fact]
        public void SetPoem_SplitsCrLfAndCrAndResetsDigs()
        {
            Project p = Dug("甲乙", 0, 1);
            // CRLF, CR and LF each end exactly one line, so CRLF adds no empty line.
            p.SetPoem("一\r\n二\r三\n四");
            Assert.Equal(new[] { "一", "二", "三", "四" }, p.Lines);
            Assert.Equal(4, p.Dug.Length);
            Assert.Empty(p.Pieces);
        }

        [Fact]
        public void AutoDig_TakesTheLineWithFewestDugFirst()
        {
            Project p = new Project();
            p.SetPoem("天天地\n地天");
            string missing;
            Assert.True(Digger.AutoDig(p, "天，天。天", out missing));
            Assert.Equal(new[] { true, true, false }, p.Dug[0]);
            Assert.Equal(new[] { false, true }, p.Dug[1]);
        }

        [Fact]
        public void SyncPieces_KeepsAPlacedSlipsCentreAndDropsUndugOnes()
        {
            Project p = Dug("春风", 0, 1);
            Piece pc = p.Pieces[0];
            pc.X = 300; pc.Y = 900;
            float cx = pc.X + pc.W / 2, cy = pc.Y + pc.H / 2, w = pc.W;
            // A larger poem size makes SyncPieces grow the slip while keeping its centre fixed.
            p.PoemSize = 90;
            p.SyncPieces();
            Assert.True(pc.W > w);
            Assert.Equal(cx, pc.X + pc.W / 2, 2);
            Assert.Equal(cy, pc.Y + pc.H / 2, 2);
            p.Dug[0][1] = false;
            p.SyncPieces();
            Assert.Empty(p.Pieces);
        }

        [Fact]
        public void ClampPieces_PullsStraySlipsBackOnTheCanvas()
        {
            Project p = Dug("春风", 0, 0);
            Piece pc = p.Pieces[0];
            pc.X = p.CanvasW + 500; pc.Y = -500;
            p.ClampPieces();
            // Clamping keeps 20% of the slip on the canvas: X ≤ CanvasW − 0.8W and Y ≥ −0.2H. For
            // example, with W = 50, X becomes CanvasW − 40.
            Assert.Equal(p.CanvasW - pc.W * 0.8f, pc.X, 2);
            Assert.Equal(-pc.H * 0.2f, pc.Y, 2);
        }

        [Fact]
        public void AutoSize_GrowsTheCanvasWithTheSlipCount()
        {
            Project p = new Project();
            p.SetPoem(SampleData.Poem);
            p.AutoSize();
            int few = p.CanvasH;
            // Digging every cell gives the most slips.
            foreach (bool[] row in p.Dug) for (int i = 0; i < row.Length; i++) row[i] = true;
            p.SyncPieces();
            p.AutoSize();
            Assert.True(p.CanvasH > few);
            Assert.True(p.BandTop < p.CanvasH);
        }

        [Fact]
        public void Render_GrainIsSeededAndOnlyWithTexture()
        {
            Project p = RenderTests.Sample();
            using (Bitmap a = Renderer.Render(p, true))
            using (Bitmap b = Renderer.Render(p, true))
            using (Bitmap plain = Renderer.Render(p, false))
            {
                Rectangle all = new Rectangle(0, 0, p.CanvasW, p.CanvasH);
                // Grain is seeded, so two textured renders are equal. Textured differs from plain,
                // and Grain 0 draws the same as plain.
                Assert.True(RenderTests.Same(a, b, new Rectangle(0, 0, 200, 200)));
                Assert.False(RenderTests.Same(a, plain, new Rectangle(0, 0, 200, 200)));
                p.Grain = 0;
                using (Bitmap none = Renderer.Render(p, true)) Assert.True(RenderTests.Same(none, plain, new Rectangle(0, 0, 200, 200)));
            }
        }

        [Fact]
        public void Canvas_HitsTheTopmostSlipByItsTurnedOutline()
        {
            Project p = new Project();
            p.SetPoem("日月");
            p.AutoSize();
            p.Dug[0][0] = p.Dug[0][1] = true;
            p.SyncPieces();
            Piece under = p.Pieces[0], top = p.Pieces[1];
            // Both slips sit on the same spot. The later one in Pieces is expected to be on top
            // and take the hit.
            under.X = top.X = 100; under.Y = top.Y = p.BandTop + 100; under.Rot = 0; top.Rot = 45;
            using (PosterCanvas c = new PosterCanvas { P = p })
            {
                Call(c, "OnMouseDown", Mouse(new Point((int)(top.X + top.W / 2), (int)(top.Y + top.H / 2))));
                Call(c, "OnMouseMove", Mouse(new Point((int)(top.X + top.W / 2), (int)(top.Y + top.H / 2) + 10)));
                Call(c, "OnMouseUp", Mouse(new Point((int)(top.X + top.W / 2), (int)(top.Y + top.H / 2) + 10)));
                Assert.Equal(p.BandTop + 110f, top.Y, 1);
                // The corner of the unturned slip lies outside the turned one.
                Call(c, "OnMouseDown", Mouse(new Point((int)under.X + 3, (int)under.Y + 3)));
                Call(c, "OnMouseMove", Mouse(new Point((int)under.X + 13, (int)under.Y + 3)));
                Call(c, "OnMouseUp", Mouse(new Point((int)under.X + 13, (int)under.Y + 3)));
                // The press at the corner reaches the lower slip only because it lies outside the
                // turned outline. The slip moves 10 units, to X = 110.
                Assert.Equal(110f, under.X, 1);
            }
        }

        [Fact]
        public void DigPanel_ScrollsToTheLastCellOfALongPoem()
        {
            // A 100 × 100 panel is far smaller than the content, so the panel must scroll.
            using (DigPanel d = new DigPanel { P = new Project(), Size = new Size(100, 100) })
            {
                // One line of 40 characters followed by 31 line breaks gives 32 lines. With
                // 30-pixel cells, that needs at least 1200 × 960.
                d.P.SetPoem(new string('字', 40) + "\n" + new string('\n', 30));
                d.Rebuild();
                Assert.True(d.AutoScrollMinSize.Width >= 40 * 30 && d.AutoScrollMinSize.Height >= 32 * 30);
            }
        }
    }
}
