/*
 * Builds the main window: a left column for entering the poem and digging characters out, and a
 * right column with poster settings above a scrolling host that holds the canvas. One Project
 * instance is shared by the form, the dig panel and the canvas. Each handler changes it, then
 * calls RefreshAll, which redraws every view from that state. Zoom lives in zoom. fitMode decides
 * whether resizes and refreshes recompute a fit-to-view zoom or keep the user's zoom. Both columns
 * must be built before the constructor's first ApplyPoem and AutoDigClick, because those touch
 * digPanel, canvas and status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace HanCut {
    internal class MainForm : Form {
        /// <summary>
        /// The same instance is handed to digPanel and canvas in BuildLeft and BuildRight, so all
        /// three views read and write one shared state.
        /// </summary>
        private Project P = new Project();
        private TextBox poemBox, sentBox, dugBox;
        private DigPanel digPanel;
        private PosterCanvas canvas;
        private Panel host;
        /// <summary>
        /// Slot k matches index k of ThemeBand and ThemeInk.
        /// </summary>
        private Button[] swatches = new Button[4];
        private ComboBox cmbFont;
        private TrackBar trkGrain, trkRough, trkZoom;
        private CheckBox chkShadow, chkTorn, chkTexture;
        private Label status;

        private static readonly string[] ThemeNames = new string[] { "青蓝", "黄绿", "赭橙", "素灰" };
        /// <summary>
        /// ThemeBand and ThemeInk are parallel arrays: clicking swatch k sets P.Band from one and
        /// P.Ink from the other at the same index.
        /// </summary>
        private static readonly Color[] ThemeBand = new Color[] {
            Color.FromArgb(43, 121, 136), Color.FromArgb(203, 219, 149), Color.FromArgb(150, 92, 22), Color.FromArgb(221, 221, 219)
        };
        private static readonly Color[] ThemeInk = new Color[] {
            Color.FromArgb(99, 168, 184), Color.FromArgb(206, 222, 152), Color.FromArgb(172, 108, 30), Color.FromArgb(228, 228, 226)
        };
        /// <summary>
        /// Each row starts with the name shown in the combo box and stored in P.FontName, followed
        /// by alternative family names. LoadFonts offers a row if any one of its names is
        /// installed.
        /// </summary>
        private static readonly string[][] FontChoices = new string[][] {
            new string[] { "宋体", "SimSun" }, new string[] { "楷体", "KaiTi", "楷体_GB2312" }, new string[] { "仿宋", "FangSong" },
            new string[] { "黑体", "SimHei" }, new string[] { "隶书", "LiSu" }, new string[] { "华文行楷", "STXingkai" }
        };

        /// <summary>
        /// Kept within 0.05–2 by SetZoom, matching the zoom slider's 5–200 range.
        /// </summary>
        private float zoom = 1f;
        /// <summary>
        /// True means resizes and refreshes recompute the zoom to fit the host. The slider and
        /// Ctrl+wheel clear it; the fit button sets it again.
        /// </summary>
        private bool fitMode = true;
        /// <summary>
        /// Set while SetZoom writes the slider, so the slider's ValueChanged handler does not treat
        /// that write as a user change and turn fitMode off.
        /// </summary>
        private bool zoomGuard = false;

        public MainForm() {
            Text = "剪诗 · 挖字剪贴 v2.0";
            Width = 1480; Height = 900; MinimumSize = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(30, 30, 33); ForeColor = Color.Gainsboro;
            Font = new Font("Microsoft YaHei", 9f);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 2; root.RowCount = 1;
            // The left column stays a fixed 560 px wide; the canvas column takes the rest.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 560f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(root);
            BuildLeft(root);
            BuildRight(root);

            // Startup runs the same sequence as the sample button: load the poem, auto-dig the
            // sentence and scatter the pieces, then fit the canvas to the host.
            ApplyPoem();
            AutoDigClick();
            FitZoom();
            status.Text = "左挖右拖 · 拖回原洞贴回 · 滚轮滚动 · Alt+滚轮转字";
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The host only has its final client size once the form is on screen, so the fit
            // computed in the constructor is redone here unless a manual zoom has been chosen.
            if (fitMode) FitZoom();
        }

        /* ----------------- 左栏：诗句 / 挖空 / 已剪字 ----------------- */
        private void BuildLeft(TableLayoutPanel root) {
            TableLayoutPanel left = new TableLayoutPanel();
            left.Dock = DockStyle.Fill; left.ColumnCount = 1; left.RowCount = 3;
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 132f));
            left.Padding = new Padding(8);
            root.Controls.Add(left, 0, 0);

            GroupBox g1 = new GroupBox();
            g1.Text = "1  诗句"; g1.Dock = DockStyle.Fill; g1.ForeColor = Color.Gainsboro;
            poemBox = new TextBox();
            poemBox.Multiline = true; poemBox.ScrollBars = ScrollBars.Vertical; poemBox.Dock = DockStyle.Fill;
            poemBox.BorderStyle = BorderStyle.None;
            poemBox.BackColor = Color.FromArgb(20, 20, 22); poemBox.ForeColor = Color.Gainsboro;
            poemBox.Font = new Font("SimSun", 12f);
            poemBox.Text = SampleData.Poem;
            FlowLayoutPanel g1t = new FlowLayoutPanel();
            g1t.Dock = DockStyle.Bottom; g1t.Height = 36; g1t.Padding = new Padding(0, 4, 0, 0);
            Button b1a = MkButton("应用诗句", 90);
            // ApplyPoem only rebuilds the dig panel, so RefreshAll is needed to update the dug
            // text, status and canvas.
            b1a.Click += delegate { ApplyPoem(); RefreshAll(); };
            Button b1b = MkButton("示例", 70);
            // Restores both sample texts and clears the Traditional flag. No RefreshAll is needed
            // because AutoDigClick ends with one.
            b1b.Click += delegate { poemBox.Text = SampleData.Poem; sentBox.Text = SampleData.Sentence; P.Traditional = false; ApplyPoem(); AutoDigClick(); };
            Button b1c = MkButton("简 ↔ 繁", 90);
            b1c.Click += delegate { ToggleScript(); };
            g1t.Controls.Add(b1a); g1t.Controls.Add(b1b); g1t.Controls.Add(b1c);
            g1.Controls.Add(poemBox); g1.Controls.Add(g1t);
            left.Controls.Add(g1, 0, 0);

            GroupBox g2 = new GroupBox();
            g2.Text = "2  点字挖空（再点方块还原）"; g2.Dock = DockStyle.Fill; g2.ForeColor = Color.Gainsboro;
            digPanel = new DigPanel();
            digPanel.Dock = DockStyle.Fill; digPanel.P = P;
            // Every dig or undig in the panel goes through SyncAfterDig, so pieces, canvas size
            // and positions follow the new dug flags.
            digPanel.DugChanged += delegate { SyncAfterDig(); };
            g2.Controls.Add(digPanel);
            left.Controls.Add(g2, 0, 1);

            GroupBox g3 = new GroupBox();
            g3.Text = "3  挖出来的字"; g3.Dock = DockStyle.Fill; g3.ForeColor = Color.Gainsboro;
            FlowLayoutPanel g3t = new FlowLayoutPanel();
            g3t.Dock = DockStyle.Bottom; g3t.Height = 38; g3t.Padding = new Padding(0, 5, 0, 0);
            Button b3a = MkButton("清空挖空", 90);
            b3a.Click += delegate { ClearDug(); };
            Button b3b = MkButton("按顺序排句", 100);
            b3b.Click += delegate { P.ArrangeRows(); RefreshAll(); };
            Button b3c = MkButton("随手撒开", 90);
            b3c.Click += delegate { P.Scatter(true); RefreshAll(); };
            Button b3d = MkButton("复制", 60);
            // Clipboard errors are swallowed; the copy simply does nothing.
            b3d.Click += delegate { try { Clipboard.SetText(P.DugString()); } catch { } };
            g3t.Controls.Add(b3a); g3t.Controls.Add(b3b); g3t.Controls.Add(b3c); g3t.Controls.Add(b3d);
            dugBox = new TextBox();
            dugBox.Multiline = true; dugBox.ReadOnly = true; dugBox.BorderStyle = BorderStyle.None; dugBox.Dock = DockStyle.Fill;
            dugBox.BackColor = Color.FromArgb(22, 22, 24); dugBox.ForeColor = Color.Gainsboro;
            dugBox.Font = new Font("SimSun", 12f);
            g3.Controls.Add(dugBox); g3.Controls.Add(g3t);
            left.Controls.Add(g3, 0, 2);
        }

        /* ----------------- 右栏：画布 ----------------- */
        private void BuildRight(TableLayoutPanel root) {
            TableLayoutPanel right = new TableLayoutPanel();
            right.Dock = DockStyle.Fill; right.ColumnCount = 1; right.RowCount = 2;
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 120f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.Padding = new Padding(8);
            root.Controls.Add(right, 1, 0);

            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill; panel.BackColor = Color.FromArgb(38, 38, 41);
            right.Controls.Add(panel, 0, 0);

            panel.Controls.Add(MkLabel("字体", 10, 12));
            cmbFont = new ComboBox(); cmbFont.DropDownStyle = ComboBoxStyle.DropDownList; cmbFont.SetBounds(48, 8, 120, 24);
            LoadFonts();
            // LoadFonts runs before this handler is attached, so the initial selection does not
            // write P.FontName; only later user choices do.
            cmbFont.SelectedIndexChanged += delegate { if (cmbFont.SelectedItem != null) { P.FontName = cmbFont.SelectedItem.ToString(); RefreshAll(); } };
            panel.Controls.Add(cmbFont);

            panel.Controls.Add(MkLabel("配色", 186, 12));
            for (int k = 0; k < swatches.Length; k++) {
                Button sw = new Button();
                // The swatches sit 34 px apart: x = 222, 256, 290, 324.
                sw.SetBounds(222 + k * 34, 8, 30, 24);
                sw.FlatStyle = FlatStyle.Flat; sw.BackColor = ThemeBand[k];
                sw.FlatAppearance.BorderColor = Color.FromArgb(120, 120, 126);
                // The index is copied because a C# for-loop variable is shared across iterations.
                // Without the copy, every closure would read k after the loop (4) and index past
                // the arrays.
                int idx = k;
                sw.Click += delegate { P.Band = ThemeBand[idx]; P.Ink = ThemeInk[idx]; RefreshAll(); };
                panel.Controls.Add(sw);
                swatches[k] = sw;
            }

            panel.Controls.Add(MkLabel("纸纹", 374, 12));
            trkGrain = new TrackBar();
            trkGrain.Minimum = 0; trkGrain.Maximum = 100; trkGrain.TickFrequency = 25;
            // Slider 0–100 maps to Grain 0–1, e.g. Value 35 ↔ Grain 0.35. Value is set before
            // ValueChanged is hooked and before canvas exists, so the handler cannot run against a
            // null canvas.
            trkGrain.SetBounds(410, 6, 110, 30); trkGrain.Value = (int)(P.Grain * 100f);
            // Only the canvas cache is invalidated. The dig panel, the status line and the canvas
            // layout are left alone.
            trkGrain.ValueChanged += delegate { P.Grain = trkGrain.Value / 100f; canvas.InvalidateCache(); };
            panel.Controls.Add(trkGrain);

            panel.Controls.Add(MkLabel("毛边", 536, 12));
            trkRough = new TrackBar();
            trkRough.Minimum = 0; trkRough.Maximum = 100; trkRough.TickFrequency = 25;
            // Rough is scaled by 20, so the 0–100 slider covers Rough 0–5, e.g. Rough 2.5 ↔ Value
            // 50. The cast truncates any fraction.
            trkRough.SetBounds(572, 6, 110, 30); trkRough.Value = (int)(P.Rough * 20f);
            trkRough.ValueChanged += delegate { P.Rough = trkRough.Value / 20f; canvas.InvalidateCache(); };
            panel.Controls.Add(trkRough);

            panel.Controls.Add(MkLabel("缩放", 692, 12));
            trkZoom = new TrackBar();
            trkZoom.Minimum = 5; trkZoom.Maximum = 200; trkZoom.TickFrequency = 25;
            trkZoom.SetBounds(726, 6, 110, 30); trkZoom.Value = 100;
            // Any user move of the slider switches to manual zoom; Value 87 gives zoom 0.87.
            trkZoom.ValueChanged += delegate { if (zoomGuard) return; fitMode = false; SetZoom(trkZoom.Value / 100f); };
            panel.Controls.Add(trkZoom);
            Button bFit = MkButton("适应", 56, 842, 8);
            bFit.Click += delegate { fitMode = true; FitZoom(); };
            panel.Controls.Add(bFit);

            panel.Controls.Add(MkLabel("一句话（自动挖）", 10, 50));
            sentBox = new TextBox();
            sentBox.SetBounds(120, 46, 200, 24);
            sentBox.BackColor = Color.FromArgb(24, 24, 26); sentBox.ForeColor = Color.Gainsboro;
            sentBox.BorderStyle = BorderStyle.FixedSingle;
            sentBox.Text = SampleData.Sentence;
            panel.Controls.Add(sentBox);
            Button autoBtn = MkButton("自动挖并撒开", 120, 330, 44);
            autoBtn.Click += delegate { AutoDigClick(); };
            panel.Controls.Add(autoBtn);
            panel.Controls.Add(MkLabel("画布随诗句长度与剪下字数自适应", 458, 50));

            chkShadow = new CheckBox();
            chkShadow.Text = "投影"; chkShadow.ForeColor = Color.Gainsboro; chkShadow.SetBounds(10, 86, 60, 24);
            // Checked is set before CheckedChanged is hooked, for the same null-canvas reason as
            // the sliders.
            chkShadow.Checked = P.Shadow;
            chkShadow.CheckedChanged += delegate { P.Shadow = chkShadow.Checked; canvas.InvalidateCache(); };
            panel.Controls.Add(chkShadow);
            chkTorn = new CheckBox();
            chkTorn.Text = "撕边"; chkTorn.ForeColor = Color.Gainsboro; chkTorn.SetBounds(76, 86, 60, 24);
            chkTorn.Checked = P.Torn;
            chkTorn.CheckedChanged += delegate { P.Torn = chkTorn.Checked; canvas.InvalidateCache(); };
            panel.Controls.Add(chkTorn);
            chkTexture = new CheckBox();
            chkTexture.Text = "画布显示纸纹"; chkTexture.ForeColor = Color.Gainsboro; chkTexture.SetBounds(142, 86, 150, 24);
            chkTexture.Checked = true;
            chkTexture.CheckedChanged += delegate { canvas.ShowTexture = chkTexture.Checked; canvas.InvalidateCache(); };
            panel.Controls.Add(chkTexture);
            Button exp = MkButton("导出 PNG", 110, 320, 82);
            exp.Click += delegate { Export(); };
            panel.Controls.Add(exp);
            Button help = MkButton("用法", 70, 438, 82);
            help.Click += delegate {
                MessageBox.Show("1  左边点诗里的字/标点 → 挖成洞，剪下的字出现在右边。\n2  右边拖动字块自由摆放；滚轮=上下滚动，Alt+滚轮=旋转字块，Ctrl+滚轮=缩放，双击=摆正。\n3  把字块拖回它原来的洞（会高亮）松手 → 贴回原文。\n4  左边「按顺序排句 / 随手撒开」可一键排版。\n5  「自动挖并撒开」：按一句话自动在诗里挖字并撒开。\n6  画布大小随诗句长度与字数自适应，也可手动「重新自适应」。",
                    "用法", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            panel.Controls.Add(help);

            status = new Label();
            status.SetBounds(516, 80, 378, 34);
            status.ForeColor = Color.FromArgb(170, 210, 220);
            panel.Controls.Add(status);

            host = new Panel();
            host.Dock = DockStyle.Fill; host.AutoScroll = true;
            host.BackColor = Color.FromArgb(14, 14, 16);
            // A resize refits when in fit mode. Otherwise it only re-lays out, so the canvas is
            // re-centred at the current zoom.
            host.Resize += delegate { if (fitMode) FitZoom(); else LayoutCanvas(); };
            right.Controls.Add(host, 0, 1);

            canvas = new PosterCanvas();
            canvas.P = P; canvas.Host = host; canvas.ShowTexture = true;
            canvas.Location = new Point(0, 0);
            canvas.Changed += delegate { SyncAfterDig(); };
            canvas.ZoomRequest += delegate(object s, ZoomEventArgs z) {
                fitMode = false;
                // Each wheel notch multiplies the zoom by 1.12 or 0.89, e.g. 1.0 → 1.12 → 1.2544.
                // SetZoom then clamps the result to 0.05–2.
                SetZoom(zoom * (z.Delta > 0 ? 1.12f : 0.89f));
            };
            host.Controls.Add(canvas);
        }

        /// <summary>
        /// Position 0,0 is for buttons placed by a FlowLayoutPanel, which sets their location
        /// itself.
        /// </summary>
        private Button MkButton(string text, int w) { return MkButton(text, w, 0, 0); }
        private Button MkButton(string text, int w, int x, int y) {
            return new Button { Text = text, Width = w, Height = 28, Left = x, Top = y,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(58, 58, 62), ForeColor = Color.Gainsboro,
                FlatAppearance = { BorderColor = Color.FromArgb(92, 92, 98) } };
        }
        private Label MkLabel(string text, int x, int y) {
            return new Label { Text = text, Left = x, Top = y, AutoSize = true, ForeColor = Color.Gainsboro };
        }
        private NumericUpDown MkNum(int x, int y, int min, int max, decimal val) {
            return new NumericUpDown { Left = x, Top = y, Width = 58, Minimum = min, Maximum = max,
                Value = Math.Min(max, Math.Max(min, val)), BackColor = Color.FromArgb(24, 24, 26),
                ForeColor = Color.Gainsboro, BorderStyle = BorderStyle.FixedSingle };
        }

        /* ----------------- 操作逻辑 ----------------- */
        private void LoadFonts() {
            // If font enumeration throws, the list stays empty and only the fallback entry below
            // is offered.
            List<string> installed = new List<string>();
            try {
                System.Drawing.Text.InstalledFontCollection fc = new System.Drawing.Text.InstalledFontCollection();
                foreach (FontFamily ff in fc.Families) installed.Add(ff.Name);
            } catch { }
            for (int i = 0; i < FontChoices.Length; i++) {
                bool has = false;
                // A row counts as available when any of its names is installed, e.g. the KaiTi row
                // matches on either of its two alternatives. The combo shows the row's first name.
                for (int j = 0; j < FontChoices[i].Length; j++) if (installed.Contains(FontChoices[i][j])) { has = true; break; }
                if (has) cmbFont.Items.Add(FontChoices[i][0]);
            }
            // The fallback entry keeps SelectedIndex = 0 valid when no row matched.
            if (cmbFont.Items.Count == 0) cmbFont.Items.Add("宋体");
            cmbFont.SelectedIndex = 0;
        }

        private void ApplyPoem() {
            P.SetPoem(poemBox.Text);
            // The canvas follows the new poem's length at once, so the band starts below its last
            // line and the first slip dug from it lands on the band.
            P.AutoSize();
            digPanel.Rebuild();
        }

        private void ClearDug() {
            // Every dug flag is reset and every piece removed together, so no SyncPieces is needed
            // before the refresh.
            for (int r = 0; r < P.Dug.Length; r++) for (int c = 0; c < P.Dug[r].Length; c++) P.Dug[r][c] = false;
            P.Pieces.Clear();
            RefreshAll();
        }

        private void AutoDigClick() {
            // The poem is reloaded from the text box, so unapplied edits are used for the
            // auto-dig.
            P.SetPoem(poemBox.Text);
            string missing;
            bool ok = Digger.AutoDig(P, sentBox.Text, out missing);
            // On failure, missing names the character the poem lacks enough of; the steps below
            // still run, so whatever was dug is synced and scattered.
            if (!ok) MessageBox.Show("诗里没有足够的“" + missing + "”字。", "挖不出来", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Pieces are synced to the dug flags before AutoSize, and Scatter runs last so it
            // places them on the resized canvas.
            P.SyncPieces(); P.AutoSize(); P.Scatter(true); RefreshAll();
        }

        private void SyncAfterDig() {
            // ClampPieces runs after AutoSize so positions are checked against the new canvas size
            // rather than the old one.
            P.SyncPieces(); P.AutoSize(); P.ClampPieces();
            RefreshAll();
        }

        /* ----------------- 画布尺寸 / 缩放 ----------------- */
        private void LayoutCanvas() {
            if (canvas == null || host == null) return;
            // The canvas control is at least as large as the viewport, and the poster is centred
            // inside it through Offset. Example: CanvasW 1000 at zoom 0.5 gives w = 500; with an
            // 800 px viewport the control is 800 wide and Offset.X = 150.
            int vw = Math.Max(1, host.ClientSize.Width), vh = Math.Max(1, host.ClientSize.Height);
            int w = Math.Max(1, (int)Math.Round(P.CanvasW * zoom));
            int h = Math.Max(1, (int)Math.Round(P.CanvasH * zoom));
            canvas.Zoom = zoom;
            canvas.Size = new Size(Math.Max(w, vw), Math.Max(h, vh));
            canvas.Offset = new Point((canvas.Width - w) / 2, (canvas.Height - h) / 2);
            // Scrolling only starts once the zoomed poster itself exceeds the viewport.
            host.AutoScrollMinSize = new Size(w, h);
            canvas.Invalidate();
        }

        private void SetZoom(float z) {
            // Out-of-range requests are clamped rather than rejected, e.g. 2.5 → 2 and 0.01 →
            // 0.05.
            zoom = Math.Max(0.05f, Math.Min(2f, z));
            zoomGuard = true;
            // The slider only holds whole percents: zoom 0.873 shows as 87, while zoom keeps
            // 0.873.
            if (trkZoom != null) trkZoom.Value = (int)Math.Round(zoom * 100f);
            zoomGuard = false;
            LayoutCanvas();
        }

        private void FitZoom() {
            if (host == null) return;
            // A 12 px margin is kept, and the viewport is treated as at least 64 px. Example: host
            // 900×700 and canvas 1200×1600 give vw 888 and vh 688; z = min(0.74, 0.43) ≈ 0.43, so
            // height decides.
            int vw = Math.Max(64, host.ClientSize.Width - 12), vh = Math.Max(64, host.ClientSize.Height - 12);
            // Math.Max(1, …) keeps a zero canvas size from dividing by zero.
            float z = Math.Min((float)vw / Math.Max(1, P.CanvasW), (float)vh / Math.Max(1, P.CanvasH));
            SetZoom(z);
        }

        private void RefreshAll() {
            digPanel.Rebuild();
            dugBox.Text = P.DugString();
            status.Text = "已剪下 " + P.Pieces.Count + " 个字   ·   画布 " + P.CanvasW + " × " + P.CanvasH;
            // Refreshes honour the current mode: fit mode recomputes the zoom for the possibly
            // resized canvas, manual mode keeps the zoom and only re-centres.
            if (fitMode) FitZoom(); else LayoutCanvas();
            canvas.InvalidateCache();
            for (int k = 0; k < swatches.Length; k++) if (swatches[k] != null) swatches[k].BackColor = ThemeBand[k];
        }

        private void ToggleScript() {
            // Piece positions and rotations are saved under Project.Key(line, index) before the
            // poem is replaced, because SetPoem and SyncPieces rebuild the dug state and pieces.
            Dictionary<long, float[]> saved = new Dictionary<long, float[]>();
            foreach (Piece pc in P.Pieces) saved[Project.Key(pc.Line, pc.Index)] = new float[] { pc.X, pc.Y, pc.Rot };
            bool[][] olddug = P.Dug;
            bool newtrad = !P.Traditional;
            // The whole text box is converted, including edits not yet applied, and that converted
            // text becomes the poem.
            string s = newtrad ? TextConvert.ToTraditional(poemBox.Text) : TextConvert.ToSimplified(poemBox.Text);
            poemBox.Text = s;
            P.Traditional = newtrad;
            P.SetPoem(s);
            // restore dug by shape index
            int lines = Math.Min(P.Dug.Length, olddug.Length);
            for (int r = 0; r < lines; r++) {
                int n = Math.Min(P.Dug[r].Length, olddug[r].Length);
                for (int c = 0; c < n; c++) P.Dug[r][c] = olddug[r][c];
            }
            P.SyncPieces();
            // Pieces without a saved record keep the positions SyncPieces gave them.
            foreach (Piece pc in P.Pieces) {
                float[] rec;
                if (saved.TryGetValue(Project.Key(pc.Line, pc.Index), out rec)) { pc.X = rec[0]; pc.Y = rec[1]; pc.Rot = rec[2]; }
            }
            P.AutoSize();
            RefreshAll();
        }

        private void Export() {
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Filter = "PNG 图片|*.png";
                dlg.FileName = "剪诗海报.png";
                // A cancelled dialog leaves everything unchanged.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                try {
                    // The bitmap is disposed after saving. Render and save errors are both caught
                    // below and shown as a message instead of being thrown.
                    using (Bitmap bmp = Renderer.Render(P, true)) { bmp.Save(dlg.FileName, ImageFormat.Png); }
                    MessageBox.Show("已保存：\n" + dlg.FileName, "导出成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception ex) { MessageBox.Show(ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
