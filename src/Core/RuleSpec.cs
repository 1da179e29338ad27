using System;
using System.Collections.Generic;
using System.Text;

namespace SeerSpectacles.Core
{
    /// <summary>
    /// What an expression cannot know by itself: types named with '::', and calls that start a
    /// chain.
    /// </summary>
    public interface IExprHost
    {
        /// <summary>Null when no such type is loaded.</summary>
        Type FindType(string fullName);

        /// <summary>False when the host has no function of that name; Expr then tries its own.</summary>
        bool Call(string name, object self, object[] args, out object result);
    }

    /// <summary>
    /// Where a rule's objects come from: a static member it names, or the behaviours on every
    /// piece or character near by.
    /// </summary>
    public enum RuleSource : byte
    {
        Scan,
        Pieces,
        Characters
    }

    /// <summary>
    /// A rule as written, 'Key=Value; Key=Value', split into its keys. The values stay text:
    /// Radius, Center, Active, Group, Faint, Tint and Arc are expressions, Label a template,
    /// and the caller parses them.
    /// </summary>
    public sealed class RuleSpec
    {
        public string Text;             // as given
        public string Type;             // full name of the type whose objects have the radius
        public string Assembly;         // null: any loaded assembly
        public RuleSource Source;
        public string ListText;         // List as written; for Scan the static member to read
        public string Radius;
        public string Center;
        public string Active;
        public string Group;
        public string Label;
        public ZoneShape Shape;
        public string Category;         // name of the category; the type's short name if not given
        public string Title;
        public string Colour;
        public string Tint;
        public string Arc;
        public string Faint;

        /// <summary>
        /// Parts are split at ';' outside quotes, so an expression may compare with text that
        /// holds one; each part at its first '=', so '==' stays in the value. Empty parts are
        /// skipped, and a key given twice keeps its last value.
        /// </summary>
        public static bool TryParse(string text, out RuleSpec spec, out string error)
        {
            spec = null;
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "the rule is empty";
                return false;
            }
            RuleSpec s = new RuleSpec();
            s.Text = text;
            string list = null;
            foreach (string part in Split(text))
            {
                if (part.Trim().Length == 0)
                    continue;
                int eq = part.IndexOf('=');
                if (eq < 0)
                {
                    error = "'" + part.Trim() + "' has no '=' (each part is Key=Value)";
                    return false;
                }
                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                switch (key.ToLowerInvariant())
                {
                    case "type": s.Type = value; break;
                    case "assembly": s.Assembly = value; break;
                    case "list": list = value; break;
                    case "radius": s.Radius = value; break;
                    case "center": case "centre": s.Center = value; break;
                    case "active": s.Active = value; break;
                    case "group": s.Group = value; break;
                    case "label": s.Label = value; break;
                    case "category": s.Category = value; break;
                    case "title": s.Title = value; break;
                    case "colour": case "color": s.Colour = value; break;
                    case "tint": s.Tint = value; break;
                    case "arc": s.Arc = value; break;
                    case "faint": s.Faint = value; break;
                    case "shape":
                        // Left empty it stays the default, Column.
                        if (value.Length == 0 || value.Equals("Column", StringComparison.OrdinalIgnoreCase))
                            s.Shape = ZoneShape.Column;
                        else if (value.Equals("Ball", StringComparison.OrdinalIgnoreCase))
                            s.Shape = ZoneShape.Ball;
                        else
                        {
                            error = "unknown shape '" + value + "' (Column or Ball)";
                            return false;
                        }
                        break;
                    default:
                        error = "unknown key '" + key + "'";
                        return false;
                }
            }
            if (string.IsNullOrEmpty(s.Type))
            {
                error = "no Type (the full name of the type with the radius)";
                return false;
            }
            if (string.IsNullOrEmpty(list))
            {
                error = "no List (a static member, or 'pieces' or 'characters')";
                return false;
            }
            if (string.IsNullOrEmpty(s.Radius))
            {
                error = "no Radius";
                return false;
            }
            s.ListText = list;
            if (list.Equals("pieces", StringComparison.OrdinalIgnoreCase))
                s.Source = RuleSource.Pieces;
            else if (list.Equals("characters", StringComparison.OrdinalIgnoreCase))
                s.Source = RuleSource.Characters;
            else
                s.Source = RuleSource.Scan;
            if (string.IsNullOrEmpty(s.Category))
            {
                // Example: 'MyMod.Kennel' gives Kennel, and a nested 'MyMod.Yard+Kennel' too.
                string t = s.Type;
                s.Category = t.Substring(Math.Max(t.LastIndexOf('.'), t.LastIndexOf('+')) + 1);
            }
            spec = s;
            return true;
        }

        /// <summary>
        /// The letters and digits of a name: 'Work area' and 'work-area' both give 'Workarea' and
        /// 'workarea', which Categories matches ignoring case.
        /// </summary>
        public static string KeyOf(string name)
        {
            if (name == null)
                return "";
            StringBuilder b = new StringBuilder(name.Length);
            foreach (char c in name)
                if (char.IsLetterOrDigit(c))
                    b.Append(c);
            return b.ToString();
        }

        /// <summary>
        /// Splits at ';' except between single or double quotes, the way Expr reads text.
        /// </summary>
        static List<string> Split(string text)
        {
            List<string> parts = new List<string>();
            char quote = '\0';
            int from = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == ';')
                {
                    parts.Add(text.Substring(from, i - from));
                    from = i + 1;
                }
            }
            parts.Add(text.Substring(from));
            return parts;
        }
    }
}
