/*
 * Splits a string once into literal runs and brace slots, each slot an Expr with an optional
 * format, then evaluates the slots in order and joins everything into one string. Parse finds
 * where a format begins with LastFormatColon, so '::' type paths and colons inside quoted text
 * stay in the expression, and Eval hands each value to Expr.Format.
 */
using System.Collections.Generic;
using System.Text;

namespace SeerSpectacles.Core
{
    /// <summary>
    /// Text with expressions between braces: {name}, {name:d}, {name:x8}, {pos.x:F1}, {'literal'}.
    /// </summary>
    public sealed class Template
    {
        /// <summary>
        /// Each part is (text, expression, format); a null expression marks literal text, and a
        /// null format means default formatting.
        /// </summary>
        readonly List<(string, Expr, string)> _parts = new List<(string, Expr, string)>();

        public static Template Parse(string s)
        {
            Template t = new Template();
            int i = 0;
            while (i < s.Length)
            {
                // There is no escape for braces: every '{' opens a slot.
                int open = s.IndexOf('{', i);
                if (open < 0)
                {
                    // A stray '}' is kept as typed.
                    t._parts.Add((s.Substring(i), null, null));
                    break;
                }
                if (open > i)
                    t._parts.Add((s.Substring(i, open - i), null, null));

                // The first '}' after the '{' closes the slot, even inside quoted text, so braces
                // cannot nest.
                int close = s.IndexOf('}', open + 1);
                if (close < 0)
                    throw new System.FormatException("missing '}' in '" + s + "'");
                string expr = s.Substring(open + 1, close - open - 1);
                string fmt = null;
                // Example: '{Time::time:F1}' gives the expression 'Time::time' and the format
                // 'F1'.
                int colon = LastFormatColon(expr);
                if (colon >= 0)
                {
                    // A colon with nothing after it leaves an empty format, which Format treats
                    // like none.
                    fmt = expr.Substring(colon + 1).Trim();
                    expr = expr.Substring(0, colon);
                }
                // Each slot is parsed here, so a bad expression fails at Parse rather than at
                // Eval; '{}' throws because its expression is empty.
                t._parts.Add((null, Expr.Parse(expr), fmt));
                i = close + 1;
            }
            return t;
        }

        // The last ':' that is not half of a '::' and not inside quoted text starts the format.
        static int LastFormatColon(string s)
        {
            for (int i = s.Length - 1; i >= 0; i--)
                if (s[i] == '\'' || s[i] == '"')
                    i = i > 0 ? s.LastIndexOf(s[i], i - 1) : i;
                else if (s[i] == ':' && (i == 0 || s[i - 1] != ':') && (i + 1 >= s.Length || s[i + 1] != ':'))
                    return i;
            return -1;
        }

        public string Eval(object self, IExprHost host)
        {
            StringBuilder sb = new StringBuilder();
            foreach ((string, Expr, string) p in _parts)
                sb.Append(p.Item2 == null ? p.Item1 : Expr.Format(p.Item2.Eval(self, host), p.Item3));
            return sb.ToString();
        }
    }
}
