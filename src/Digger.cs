/*
 * Chooses which characters of the poem are "dug out" to spell a given sentence and records the
 * choice in Project.Dug. The sentence is stripped of punctuation and whitespace, then each
 * remaining character is matched to one not-yet-used occurrence in Project.Lines. AutoDig clears
 * Dug first, so each call replaces the previous selection, and it stops at the first character
 * that has no free occurrence.
 */
using System;
using System.Text;

namespace HanCut
{
    internal static class Digger
    {
        /// <summary>
        /// Holds both full-width and ASCII forms of the listed punctuation; IsPunct is a linear
        /// search over this string.
        /// </summary>
        private const string Punct = "，。：；！？、,.:;!?";

        public static bool IsPunct(char c) { return Punct.IndexOf(c) >= 0; }
        /// <summary>
        /// Whitespace here means ASCII space, the ideographic space U+3000 and tab, but not
        /// newline.
        /// </summary>
        public static bool IsWhite(char c) { return c == ' ' || c == '　' || c == '\t'; }

        /// <summary>从文本里去掉所有标点和空白。</summary>
        public static string StripAll(string s)
        {
            StringBuilder sb = new StringBuilder();
            if (s == null) return "";
            foreach (char ch in s)
            {
                if (IsPunct(ch) || IsWhite(ch)) continue;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>按小句（已去掉标点）逐字挖：每个字取挖出数最少的行里、最靠前最左的未挖字。</summary>
        public static bool AutoDig(Project p, string sentence, out string missing)
        {
            missing = null;
            // Dug is reset in place, so its jagged shape must already match Lines. When false is
            // returned, the characters matched before the failure stay marked.
            for (int i = 0; i < p.Dug.Length; i++)
                for (int j = 0; j < p.Dug[i].Length; j++) p.Dug[i][j] = false;

            string clean = StripAll(sentence); // 小句本身不含标点/空格

            int[] perLineCount = new int[p.Lines.Count];
            // used is a local copy of the Dug shape that stops one poem position from serving two
            // sentence characters, so a sentence with a repeated character needs two distinct
            // occurrences.
            bool[][] used = new bool[p.Lines.Count][];
            for (int i = 0; i < p.Lines.Count; i++) used[i] = new bool[p.Lines[i].Length];

            foreach (char ch in clean)
            {
                int bestLine = -1, bestIdx = -1;
                float bestScore = float.MaxValue;
                for (int li = 0; li < p.Lines.Count; li++)
                {
                    for (int ci = 0; ci < p.Lines[li].Length; ci++)
                    {
                        if (used[li][ci]) continue;
                        if (p.Lines[li][ci] != ch) continue;
                        if (IsWhite(ch)) continue; // 空格不参与挖字
                        float score = perLineCount[li] * 1000f + li + ci * 0.001f; // 挖的最少的排先挖
                        if (score < bestScore) { bestScore = score; bestLine = li; bestIdx = ci; }
                    }
                }
                // missing holds only the first character that could not be placed.
                if (bestLine < 0) { missing = ch.ToString(); return false; }
                used[bestLine][bestIdx] = true;
                p.Dug[bestLine][bestIdx] = true;
                perLineCount[bestLine]++;
            }
            return true;
        }
    }
}
