using System;
using System.Windows.Forms;

namespace HanCut
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // 自测入口：HanCut.exe render <输出png>  -> 用内置诗文演示
            if (args.Length >= 2 && args[0] == "render")
            {
                Project p = new Project();
                p.SetPoem(SampleData.Poem);
                string missing;
                Digger.AutoDig(p, SampleData.Sentence, out missing);
                p.SyncPieces();
                p.AutoSize();
                p.Scatter(true);
                using (System.Drawing.Bitmap bmp = Renderer.Render(p, true))
                    bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                System.Console.WriteLine("saved " + args[1]);
                return;
            }
            // 将未捕获的界面线程异常写日志，便于排查闪退原因
            try {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Exceptions on the UI thread go to the log; anything escaping Run is caught below
                // and logged the same way.
                Application.ThreadException += (s, e) => Log(e.Exception);
                Application.Run(new MainForm());
            } catch (Exception ex) { Log(ex); }
        }

        private static void Log(Exception ex)
        {
            try {
                string f = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HanCut_error.log");
                // Appends a sortable timestamp and the full exception text to a file beside the
                // executable. Any error while logging is swallowed, so logging cannot raise a
                // second exception.
                System.IO.File.AppendAllText(f, DateTime.Now.ToString("s") + "  " + ex.ToString() + "\r\n\r\n");
            } catch { }
        }
    }
}
