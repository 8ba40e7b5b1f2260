/*
 * Converts Chinese text between simplified and traditional forms by calling the Windows function
 * LCMapStringW with the zh-CN locale and one of two mapping flags. For null or empty input, or
 * when the call returns 0 or less, the input comes back unchanged.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace HanCut
{
    /// <summary>简繁转换（Windows 系统自带的 LCMapString，免外部依赖）。</summary>
    internal static class TextConvert
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int LCMapStringW(int Locale, uint flags, string src, int cchSrc, StringBuilder dst, int cchDst);

        private const int ZH_CN = 0x0804;
        private const uint SIMPLIFIED = 0x02000000;
        private const uint TRADITIONAL = 0x04000000;

        private static string Map(string s, uint flag)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The buffer holds twice the input length plus 16 characters. n is the number of
            // characters written, and only that prefix is returned.
            StringBuilder sb = new StringBuilder(s.Length * 2 + 16);
            int n = LCMapStringW(ZH_CN, flag, s, s.Length, sb, sb.Capacity);
            if (n <= 0) return s;
            return sb.ToString(0, n);
        }

        public static string ToTraditional(string s) { return Map(s, TRADITIONAL); }
        public static string ToSimplified(string s) { return Map(s, SIMPLIFIED); }
    }
}
