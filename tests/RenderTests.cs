using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static HanCut.Tests.JobTests;

namespace HanCut.Tests
{
    /// <summary>The poster's drawing, view and window jobs: style, zoom, slips on the poster, export, help, error log.</summary>
    public class RenderTests
    {
        /// <summary>The demo project of the render command.</summary>
        internal static Project Sample()
        {
            // Same order as the render command. AutoSize comes after SyncPieces because the canvas
            // height grows with the slip count.
            Project p = new Project();
            p.SetPoem(SampleData.Poem);
            string missing;
            Digger.AutoDig(p, SampleData.Sentence, out missing);
            p.SyncPieces();
            p.AutoSize();
            return p;
        }

        /// <summary>
        /// Compares pixel by pixel with GetPixel, which is slow, so keep rectangles small. The
        /// rectangle must lie inside both bitmaps, or GetPixel throws.
        /// </summary>
        internal static bool Same(Bitmap a, Bitmap b, Rectangle r)
        {
            for (int x = r.Left; x < r.Right; x++)
                for (int y = r.Top; y < r.Bottom; y++)
                    if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
            return true;
        }

        [Fact]
        public void Style_ASwatchRedrawsThePosterInItsColours()
        {
            using (MainForm f = Open())
            {
                Project p = Canvas(f).P;
                using (Bitmap before = Renderer.Render(p, false))
                {
                    // The swatch has no text and is found by its background alone. ToArgb is
                    // compared because Color equality also compares names.
                    Find<Button>(f, b => b.Text == "" && b.BackColor.ToArgb() == Color.FromArgb(203, 219, 149).ToArgb()).PerformClick();
                    using (Bitmap after = Renderer.Render(p, false))
                    {
                        // A pixel at mid width, 3 pixels above the bottom edge, should show the
                        // swatch colour as background.
                        Assert.Equal(Color.FromArgb(203, 219, 149).ToArgb(), after.GetPixel(p.CanvasW / 2, p.CanvasH - 3).ToArgb());
                        Assert.False(Same(before, after, new Rectangle(0, 0, p.CanvasW, p.BandTop)));
                    }
                }
            }
        }

        [Fact]
        public void Zoom_CtrlWheelZoomsAndFitRestores()
        {
            using (MainForm f = Open())
            {
                TrackBar zoom = Find<TrackBar>(f, t => t.Maximum == 200);
                int fitted = zoom.Value;
                // One wheel notch (120) with Ctrl zooms by about 12%, allowing ±1 for integer
                // rounding. For example, a fit of 50 becomes 56.
                Call(Canvas(f), "Wheel", new Point(10, 10), 120, Keys.Control);
                Assert.InRange(zoom.Value, (int)(fitted * 1.12f) - 1, (int)(fitted * 1.12f) + 1);
                Btn(f, "适应").PerformClick();
                Assert.Equal(fitted, zoom.Value);
            }
        }

        [Fact]
        public void Slips_DragMovesDropOnHolePastesBackDoubleClickStraightens()
        {
            using (MainForm f = Open())
            {
                PosterCanvas c = Canvas(f);
                Project p = c.P;
                Piece pc = p.Pieces[0];
                // Pressing at the slip's centre keeps the press off its edge.
                float cx = pc.X + pc.W / 2, cy = pc.Y + pc.H / 2, x0 = pc.X;
                Call(c, "OnMouseDown", Mouse(OnCanvas(c, cx, cy)));
                Call(c, "OnMouseMove", Mouse(OnCanvas(c, cx + 100, cy)));
                Call(c, "OnMouseUp", Mouse(OnCanvas(c, cx + 100, cy)));
                Assert.Equal(x0 + 100, pc.X, 3f);
                // Moving a slip does not undo its dig.
                Assert.True(p.IsDug(pc.Line, pc.Index));

                pc.Rot = 9;
                Call(c, "OnMouseDoubleClick", Mouse(OnCanvas(c, pc.X + pc.W / 2, pc.Y + pc.H / 2)));
                Assert.Equal(0f, pc.Rot);

                // The hole is the slip's own source cell, laid out at the poem size.
                RectangleF hole = LayoutUtil.Build(p, p.PoemSize).First(it => it.Line == pc.Line && it.Index == pc.Index).Rect;
                Call(c, "OnMouseDown", Mouse(OnCanvas(c, pc.X + pc.W / 2, pc.Y + pc.H / 2)));
                Call(c, "OnMouseMove", Mouse(OnCanvas(c, hole.X + hole.Width / 2, hole.Y + hole.Height / 2)));
                Call(c, "OnMouseUp", Mouse(OnCanvas(c, hole.X + hole.Width / 2, hole.Y + hole.Height / 2)));
                // Dropping a slip on its own hole undoes the dig and removes the slip, taking the
                // count from 10 to 9.
                Assert.False(p.IsDug(pc.Line, pc.Index));
                Assert.Equal(9, p.Pieces.Count);
                Assert.DoesNotContain(pc, p.Pieces);
                Assert.Equal(p.DugString(), DugBox(f).Text);
            }
        }

        [Fact]
        public void Drawing_DugCellShowsAHoleAndSlipLiesOnItsPiece()
        {
            Project p = new Project();
            p.SetPoem("山水");
            p.AutoSize();
            RectangleF cell = LayoutUtil.Build(p, p.PoemSize)[0].Rect;
            // Inset by a quarter on each side, so only the cell's interior is compared and its
            // edges are not.
            Rectangle inCell = Rectangle.Round(RectangleF.Inflate(cell, -cell.Width / 4, -cell.Height / 4));
            using (Bitmap before = Renderer.Render(p, true))
            {
                p.Dug[0][0] = true;
                p.SyncPieces();
                Piece pc = p.Pieces[0];
                Rectangle onSlip = new Rectangle((int)(pc.X + pc.W / 4), (int)(pc.Y + pc.H / 4), (int)(pc.W / 2), (int)(pc.H / 2));
                using (Bitmap after = Renderer.Render(p, true))
                {
                    Assert.False(Same(before, after, inCell));
                    Assert.False(Same(before, after, onSlip));
                    // The neighbouring cell, starting 2 pixels right of the dug one and 4 pixels
                    // narrower, must be unchanged.
                    Assert.True(Same(before, after, new Rectangle((int)cell.Right + 2, (int)cell.Top, (int)cell.Width - 4, (int)cell.Height)));
                }
            }
        }

        [Fact]
        public void Help_ShowsTheUsage()
        {
            using (MainForm f = Open())
            {
                string shown = null;
                // The timer runs on the UI thread. If the click opens a modal window, that
                // window's loop runs the tick, which closes it so the click can return.
                Timer t = new Timer { Interval = 200 };
                t.Tick += delegate {
                    foreach (Form open in Application.OpenForms)
                        if (open != f) { shown = open.Text; t.Stop(); open.Close(); break; }
                };
                t.Start();
                Btn(f, "用法").PerformClick();
                t.Dispose();
                Assert.Equal("用法", shown);
            }
        }

        [Fact]
        public void ErrorLog_AnExceptionOnTheUiThreadIsLoggedAndTheProgramGoesOn()
        {
            // The log is expected beside the test binary.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HanCut_error.log");
            // A GUID makes the text unique, so an older log cannot pass the check.
            string probe = "probe " + Guid.NewGuid();
            bool alive = false;
            Timer t = new Timer { Interval = 300 };
            t.Tick += delegate {
                t.Stop();
                // Raises the ThreadException event as an unhandled UI exception would. A
                // still-visible form then shows the handler did not end the program, and closing
                // that form lets Main return.
                Application.OnThreadException(new InvalidOperationException(probe));
                foreach (Form open in Application.OpenForms)
                    if (open is MainForm) { alive = open.Visible; open.Close(); break; }
            };
            t.Start();
            typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            t.Dispose();
            Assert.True(alive);
            Assert.Contains(probe, File.ReadAllText(log));
        }
    }
}
