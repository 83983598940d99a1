namespace Alachisoft.NCache.SocketServer.Resp.PubSub
{
    /// <summary>
    /// Redis-flavoured glob matching for pub/sub channel patterns (PSUBSCRIBE delivery).
    /// Supported: '*' (any run, including empty), '?' (one char),
    /// '[...]' classes (ranges a-z, negation with leading ^), '\' escaping the next char.
    /// Matching is per character and case-sensitive.
    /// </summary>
    internal static class RespGlob
    {
        public static bool IsMatch(string pattern, string subject)
        {
            if (pattern == null || subject == null) return false;
            return Match(pattern, 0, subject, 0);
        }

        private static bool Match(string p, int pi, string s, int si)
        {
            // Every token other than '*' consumes exactly one character, so only the
            // most recent star run needs to be revisited on a mismatch.
            int starP = -1;
            int starS = 0;
            while (si < s.Length)
            {
                if (pi < p.Length && p[pi] == '*')
                {
                    // Collapse the star run and remember where its tail starts.
                    while (pi < p.Length && p[pi] == '*') pi++;
                    // A trailing star run matches whatever is left of the subject.
                    if (pi == p.Length) return true;
                    starP = pi;
                    starS = si;
                    continue;
                }
                int next = pi < p.Length ? MatchOne(p, pi, s[si]) : -1;
                if (next >= 0)
                {
                    pi = next;
                    si++;
                    continue;
                }
                if (starP < 0) return false;
                // Backtrack: let the last star absorb one more subject character and retry its
                // tail from there.
                starS++;
                si = starS;
                pi = starP;
            }
            while (pi < p.Length && p[pi] == '*') pi++;
            return pi == p.Length;
        }

        /// <summary>Matches the single non-star token at pi against ch; returns the
        /// index after the token, or -1 when it does not match.</summary>
        private static int MatchOne(string p, int pi, char ch)
        {
            char c = p[pi];
            if (c == '?') return pi + 1;
            if (c == '[')
            {
                int close = p.IndexOf(']', pi + 1);
                // An unclosed '[' is matched as a literal '['.
                if (close < 0) return ch == '[' ? pi + 1 : -1;
                int k = pi + 1;
                bool negate = k < close && p[k] == '^';
                if (negate) k++;
                bool hit = false;
                for (int j = k; j < close; j++)
                {
                    // A range needs a character after '-' inside the class, so "[a-]" matches 'a'
                    // or '-' literally.
                    if (j + 2 < close && p[j + 1] == '-')
                    {
                        char lo = p[j];
                        char hi = p[j + 2];
                        // Reversed ranges are accepted: "[z-a]" behaves as "[a-z]".
                        if (lo > hi) { char t = lo; lo = hi; hi = t; }
                        if (ch >= lo && ch <= hi) hit = true;
                        j += 2;
                    }
                    else if (p[j] == ch) hit = true;
                }
                return hit == negate ? -1 : close + 1;
            }
            // A trailing lone backslash falls through and matches a literal '\'.
            if (c == '\\' && pi + 1 < p.Length)
                return p[pi + 1] == ch ? pi + 2 : -1;
            return c == ch ? pi + 1 : -1;
        }
    }
}
