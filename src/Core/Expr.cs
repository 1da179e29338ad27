/*
 * Turns expression text into a tree of nodes by recursive descent, then evaluates that tree
 * against a self object and an IExprHost. The parser levels run from Or through And, Compare and
 * Unary down to Primary and Chain, so '||' binds loosest and '!' tightest. Member chains are
 * resolved only at evaluation time, through Members, which searches by name and argument count and
 * caches each answer per type. '::' type names and unknown calls go to the host. ToBool,
 * TryNumber, Coerce and Format set the loose value rules the nodes share, converting numbers,
 * enums, booleans and text into one another where they can.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace SeerSpectacles.Core
{
    /// <summary>
    /// One parsed expression: operators, constants, strings, and member chains resolved by
    /// reflection. <code>item(&lt;list&gt;, &lt;index&gt;)</code> is the one built-in function.
    /// </summary>
    public abstract class Expr
    {
        public string Source { get; private set; }        // text as written, trimmed

        /// <summary>
        /// Parses the whole text or throws FormatException: once Or returns, anything but trailing
        /// space is an error, so 'a b' fails at 'b'.
        /// </summary>
        public static Expr Parse(string text)
        {
            if (text == null)
                throw new FormatException("no expression");
            Parser p = new Parser(text);
            Expr e = p.Or();
            p.SkipSpace();
            if (!p.End)
                throw new FormatException("unexpected '" + text.Substring(p.Pos) + "' in '" + text + "'");
            e.Source = text.Trim();
            return e;
        }

        /// <summary>
        /// Only FormatException is caught, including the one for null text; any other exception
        /// propagates.
        /// </summary>
        public static bool TryParse(string text, out Expr e, out string error)
        {
            try
            {
                e = Parse(text);
                error = null;
                return true;
            }
            catch (FormatException ex)
            {
                e = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// self is the object that bare names are looked up on; host supplies types and extra
        /// functions.
        /// </summary>
        public abstract object Eval(object self, IExprHost host);

        // ---------------------------------------------------------------------

        sealed class Parser
        {
            readonly string _s;
            public int Pos;

            public Parser(string s)
            {
                _s = s;
            }

            public bool End
            {
                get { return Pos >= _s.Length; }
            }

            public void SkipSpace()
            {
                while (Pos < _s.Length && char.IsWhiteSpace(_s[Pos]))
                    Pos++;
            }

            bool Eat(string tok)
            {
                SkipSpace();
                // A shorter remainder of text simply fails to match; spaces before the token are
                // consumed even when it does not match.
                if (string.CompareOrdinal(_s, Pos, tok, 0, tok.Length) != 0)
                    return false;
                Pos += tok.Length;
                return true;
            }

            public Expr Or()
            {
                Expr l = And();
                // Left-associative: 'a || b || c' builds Logic(Logic(a, b), c).
                while (Eat("||"))
                    l = new Logic(l, And(), true);
                return l;
            }

            Expr And()
            {
                Expr l = Compare();
                while (Eat("&&"))
                    l = new Logic(l, Compare(), false);
                return l;
            }

            /// <summary>
            /// At most one comparison per level, so 'a &lt; b &lt; c' leaves '&lt; c' unread and
            /// Parse rejects it; '(a &lt; b) &lt; c' parses.
            /// </summary>
            Expr Compare()
            {
                Expr l = Unary();
                if (Eat("=="))
                    return new Equal(l, Unary(), false);
                if (Eat("!="))
                    return new Equal(l, Unary(), true);
                // Two-character operators are tried before '<' and '>' so '<=' is not read as '<'
                // followed by '='.
                if (Eat("<="))
                    return new Less(l, Unary(), true, false);
                // '>' and '>=' become Less with its operands swapped when evaluated.
                if (Eat(">="))
                    return new Less(l, Unary(), true, true);
                if (Eat("<"))
                    return new Less(l, Unary(), false, false);
                if (Eat(">"))
                    return new Less(l, Unary(), false, true);
                return l;
            }

            Expr Unary()
            {
                // '!' applies only to the next Unary, so '!a == b' compares Not(a) with b.
                if (Eat("!"))
                    return new Not(Unary());
                return Primary();
            }

            Expr Primary()
            {
                SkipSpace();
                if (End)
                    throw new FormatException("expression ends too early: '" + _s + "'");
                char c = _s[Pos];
                if (c == '(')
                {
                    Pos++;
                    Expr e = Or();
                    if (!Eat(")"))
                        throw new FormatException("missing ')' in '" + _s + "'");
                    return e;
                }
                // Either quote opens text and the same quote closes it; there are no escapes, so
                // the text cannot hold its own quote.
                if (c == '\'' || c == '"')
                {
                    int end = _s.IndexOf(c, Pos + 1);
                    if (end < 0)
                        throw new FormatException("unclosed text in '" + _s + "'");
                    string lit = _s.Substring(Pos + 1, end - Pos - 1);
                    Pos = end + 1;
                    return new Literal(lit);
                }
                // A leading '-' is read only as part of a number; there is no minus operator.
                // Every number becomes a double: '3' evaluates to 3.0.
                if (char.IsDigit(c) || c == '-' || c == '.')
                {
                    int start = Pos;
                    Pos++;
                    while (Pos < _s.Length && (char.IsDigit(_s[Pos]) || _s[Pos] == '.' || _s[Pos] == 'e' || _s[Pos] == 'E'))
                        Pos++;
                    string n = _s.Substring(start, Pos - start);
                    double d;
                    if (!double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        throw new FormatException("'" + n + "' is no number");
                    return new Literal(d);
                }
                Expr chain = Chain();
                Path path = chain as Path;
                // null, true and false are keywords only as bare names and only in lower case;
                // 'True' is a member lookup.
                if (path != null && path.IsBareName)
                    switch (path.FirstName)
                    {
                        case "null":  return new Literal(null);
                        case "true":  return new Literal(true);
                        case "false": return new Literal(false);
                    }
                return chain;
            }

            string Ident()
            {
                SkipSpace();
                int start = Pos;
                // The backtick lets generic type names such as List`1 be written.
                while (Pos < _s.Length && (char.IsLetterOrDigit(_s[Pos]) || _s[Pos] == '_' || _s[Pos] == '`'))
                    Pos++;
                if (Pos == start)
                    throw new FormatException("name expected at '" + _s.Substring(start) + "' in '" + _s + "'");
                return _s.Substring(start, Pos - start);
            }

            Expr Chain()
            {
                // A '::' type name may hold the namespace, or '+' to reach into a nested type.
                string type = null;
                // The name is first read as a possible type; without a following '::' the position
                // is rewound and the same text is parsed again as a member chain. Example:
                // 'Outer+Inner::Count' gives type 'Outer+Inner' and one segment, while 'pos.x'
                // rewinds and gives segments pos and x.
                int save = Pos;
                StringBuilder t = new StringBuilder(Ident());
                // A dot joins the type name only when a letter or '_' follows it directly.
                while (Pos < _s.Length && _s[Pos] == '.' && Pos + 1 < _s.Length && (char.IsLetter(_s[Pos + 1]) || _s[Pos + 1] == '_'))
                {
                    Pos++;
                    t.Append('.').Append(Ident());
                }
                while (Pos < _s.Length && _s[Pos] == '+')
                {
                    Pos++;
                    t.Append('+').Append(Ident());
                }
                if (Pos + 1 < _s.Length && _s[Pos] == ':' && _s[Pos + 1] == ':')
                {
                    Pos += 2;
                    type = t.ToString();
                }
                else
                {
                    Pos = save;
                }
                List<Segment> segs = new List<Segment>();
                while (true)
                {
                    string name = Ident();
                    List<Expr> args = null;
                    SkipSpace();
                    // Parentheses make the segment a call: '()' gives an empty argument list,
                    // which differs from none at all, so 'x()' is not a bare name.
                    if (Pos < _s.Length && _s[Pos] == '(')
                    {
                        Pos++;
                        args = new List<Expr>();
                        SkipSpace();
                        if (!Eat(")"))
                        {
                            // Each argument is a full expression, parsed from Or.
                            do args.Add(Or()); while (Eat(","));
                            if (!Eat(")"))
                                throw new FormatException("missing ')' after arguments of " + name + " in '" + _s + "'");
                        }
                    }
                    segs.Add(new Segment(name, args));
                    SkipSpace();
                    if (Pos >= _s.Length || _s[Pos] != '.')
                        break;
                    Pos++;                                       // next member of the chain
                }
                return new Path(type, segs);
            }
        }

        // ---------------------------------------------------------------------
        // Node kinds.

        sealed class Literal : Expr
        {
            readonly object _v;

            public Literal(object v)
            {
                _v = v;
            }

            public override object Eval(object self, IExprHost host)
            {
                // Constants evaluate to the same object every time, ignoring self and host.
                return _v;
            }
        }

        sealed class Not : Expr
        {
            readonly Expr _e;

            public Not(Expr e)
            {
                _e = e;
            }

            public override object Eval(object self, IExprHost host)
            {
                // The result is always a bool, from ToBool of the operand.
                return !ToBool(_e.Eval(self, host));
            }
        }

        sealed class Logic : Expr
        {
            readonly Expr _l, _r;
            readonly bool _or;

            public Logic(Expr l, Expr r, bool or)
            {
                _l = l;
                _r = r;
                _or = or;
            }

            public override object Eval(object self, IExprHost host)
            {
                // Both sides go through ToBool, so the result is a bool, never an operand: 'name
                // || 1' with a non-empty name gives true, not the name.
                bool l = ToBool(_l.Eval(self, host));
                if (_or ? l : !l)                          // '||' stops at a true, '&&' at a false
                    return l;
                return ToBool(_r.Eval(self, host));
            }
        }

        sealed class Equal : Expr
        {
            readonly Expr _l, _r;
            readonly bool _negate;

            public Equal(Expr l, Expr r, bool negate)
            {
                _l = l;
                _r = r;
                _negate = negate;
            }

            public override object Eval(object self, IExprHost host)
            {
                object l = _l.Eval(self, host);
                // A bare name on the right is looked up only if self has such a member; otherwise
                // its spelling is compared. Example: 'state == Idle' with no member Idle compares
                // state with the text 'Idle'.
                object r = _r is Path && ((Path)_r).IsBareName ? ((Path)_r).EvalOrName(self, host) : _r.Eval(self, host);
                return _negate ? !Same(l, r) : Same(l, r);
            }

            static bool Same(object a, object b)
            {
                // Null equals only null; an empty string is not null here.
                if (a == null || b == null)
                    return a == null && b == null;
                // Numbers of any type compare as doubles within 1e-6.
                if (IsNumber(a) && IsNumber(b))
                    return Math.Abs(Convert.ToDouble(a, CultureInfo.InvariantCulture) - Convert.ToDouble(b, CultureInfo.InvariantCulture)) < 1e-6;
                // An enum matches a number by its underlying value.
                if (a is Enum && IsNumber(b))
                    return Convert.ToInt64(a, CultureInfo.InvariantCulture) == Convert.ToInt64(b, CultureInfo.InvariantCulture);
                if (b is Enum && IsNumber(a))
                    return Convert.ToInt64(b, CultureInfo.InvariantCulture) == Convert.ToInt64(a, CultureInfo.InvariantCulture);
                // With one bool side, the other is read by ToBool: 'flag == 'yes'' holds when flag
                // is true.
                if (a is bool || b is bool)
                    return ToBool(a) == ToBool(b);
                // Everything else compares as text in the invariant culture, ignoring case.
                return string.Equals(Format(a), Format(b), StringComparison.OrdinalIgnoreCase);
            }
        }

        sealed class Less : Expr
        {
            readonly Expr _l, _r;
            readonly bool _orEqual, _swap;

            public Less(Expr l, Expr r, bool orEqual, bool swap)
            {
                _l = l;
                _r = r;
                _orEqual = orEqual;
                _swap = swap;
            }

            public override object Eval(object self, IExprHost host)
            {
                object l = _l.Eval(self, host);
                object r = _r is Path && ((Path)_r).IsBareName ? ((Path)_r).EvalOrName(self, host) : _r.Eval(self, host);
                // An enum on the left lets the right side name one of its values; IsDefined is
                // case-sensitive, so a miscased name stays text.
                if (l is Enum)
                {
                    string es = r as string;
                    if (es != null && Enum.IsDefined(l.GetType(), es))
                        r = Enum.Parse(l.GetType(), es);
                }
                double a, b;
                // If either side is no number, every ordering is false, so both 'x < y' and 'x >=
                // y' can be false.
                if (!TryNumber(l, out a) || !TryNumber(r, out b))
                    return false;
                // Swapping turns '>' into '<' and '>=' into '<=': 'level >= 3' is tested as 3 <=
                // level.
                if (_swap)
                {
                    double t = a;
                    a = b;
                    b = t;
                }
                return _orEqual ? a <= b : a < b;
            }
        }

        sealed class Segment
        {
            public readonly string Name;
            /// <summary>
            /// Null when the segment had no parentheses, an empty list for '()'.
            /// </summary>
            public readonly List<Expr> Args;

            public Segment(string name, List<Expr> args)
            {
                Name = name;
                Args = args;
            }
        }

        sealed class Path : Expr
        {
            readonly string _type;                  // namespace-qualified type name for statics
            readonly List<Segment> _segs;

            public Path(string type, List<Segment> segs)
            {
                _type = type;
                _segs = segs;
            }

            public bool IsBareName
            {
                // True only for a single plain name with no type and no parentheses.
                get { return _type == null && _segs.Count == 1 && _segs[0].Args == null; }
            }

            public string FirstName
            {
                get { return _segs[0].Name; }
            }

            // A bare name on the right of a comparison is taken as text unless self has such a member.
            public object EvalOrName(object self, IExprHost host)
            {
                if (self != null)
                {
                    Type t = self.GetType();
                    // Arity 0 finds a field, property or parameterless method of that name.
                    if (Members.Find(t, _segs[0].Name, 0) != null)
                        return Eval(self, host);
                }
                return _segs[0].Name;
            }

            public override object Eval(object self, IExprHost host)
            {
                object cur;
                Type t;
                int i = 0;
                if (_type != null)
                {
                    // A '::' chain starts from its type: only static members are reached.
                    t = host.FindType(_type);
                    // A type the host cannot find throws, unlike a null value partway through a
                    // chain.
                    if (t == null)
                        throw new MissingMemberException("type " + _type + " not found");
                    // With no instance, an instance member later in the chain yields null rather
                    // than throwing.
                    cur = null;
                }
                else
                {
                    cur = self;
                    t = self == null ? null : self.GetType();
                    // A call whose name is no member of self goes to the host, then to the built-ins.
                    Segment first = _segs[0];
                    // A leading call goes to the host only when self has no member with that name
                    // and argument count; the host is asked before item, so a host function named
                    // item wins.
                    if (first.Args != null && (t == null || Members.Find(t, first.Name, first.Args.Count) == null))
                    {
                        object[] ca = EvalArgs(first, self, host);
                        if (!host.Call(first.Name, self, ca, out cur) && !Builtin(first.Name, ca, out cur))
                            throw new MissingMemberException("no member or function '" + first.Name + "'");
                        t = cur == null ? null : cur.GetType();
                        i = 1;
                    }
                }
                for (; i < _segs.Count; i++)
                {
                    Segment seg = _segs[i];
                    // A null partway through ends the chain with null: 'target.name' with target
                    // null gives null, while a name missing from a non-null type throws.
                    if (t == null)
                        return null;
                    // Arity 0 also matches fields and properties, so 'x()' reads a field named x.
                    MemberInfo m = Members.Find(t, seg.Name, seg.Args == null ? 0 : seg.Args.Count)
                        ?? throw new MissingMemberException(t.Name + " has no member '" + seg.Name + "'");
                    object target = IsStatic(m) ? null : cur;
                    if (target == null && !IsStatic(m))
                        return null;
                    if (m is FieldInfo)
                    {
                        FieldInfo fi = (FieldInfo)m;
                        // For a const field the raw constant is taken, which for an enum-typed
                        // constant is its underlying number, not the enum value.
                        cur = fi.IsLiteral ? fi.GetRawConstantValue() : fi.GetValue(target);
                    }
                    else if (m is PropertyInfo)
                    {
                        cur = ((PropertyInfo)m).GetValue(target, null);
                    }
                    else
                    {
                        MethodInfo mi = (MethodInfo)m;
                        // Arguments are evaluated against self, not against the object the chain
                        // has reached: in 'a.f(x)', x is looked up on self.
                        object[] args = EvalArgs(seg, self, host);
                        ParameterInfo[] ps = mi.GetParameters();
                        for (int j = 0; j < args.Length; j++)
                            args[j] = Coerce(args[j], ps[j].ParameterType);
                        cur = mi.Invoke(target, args);
                    }
                    // The next member is looked up on the runtime type of this value, not on the
                    // declared return type.
                    t = cur == null ? null : cur.GetType();
                }
                return cur;
            }

            // item(list, index): the element of any IList, or null when out of range or no list.
            static bool Builtin(string name, object[] a, out object result)
            {
                result = null;
                if (name != "item" || a.Length != 2)
                    return false;
                double d;
                if (!TryNumber(a[1], out d))
                    return true;       // a non-numeric index gives null
                // The index is truncated toward zero: 1.9 reads element 1, and -0.5 reads element
                // 0.
                int i = (int)d;
                System.Collections.IList list = a[0] as System.Collections.IList;
                // A first argument that is no IList gives null but still counts as handled.
                if (list != null)
                    result = i >= 0 && i < list.Count ? list[i] : null;
                return true;
            }

            static object[] EvalArgs(Segment s, object self, IExprHost host)
            {
                if (s.Args == null)
                    return new object[0];
                object[] r = new object[s.Args.Count];
                for (int i = 0; i < r.Length; i++)
                    r[i] = s.Args[i].Eval(self, host);
                return r;
            }

            static bool IsStatic(MemberInfo m)
            {
                if (m is FieldInfo)
                    return ((FieldInfo)m).IsStatic;
                if (m is PropertyInfo)
                {
                    PropertyInfo p = (PropertyInfo)m;
                    // A property counts as static by its getter, or by its setter if it has no
                    // getter.
                    MethodInfo a = p.GetGetMethod(true) ?? p.GetSetMethod(true);
                    return a != null && a.IsStatic;
                }
                return ((MethodInfo)m).IsStatic;
            }
        }

        // ---------------------------------------------------------------------
        // Reflection lookups, cached per type, name and argument count.

        static class Members
        {
            const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.DeclaredOnly;   // the search walks the hierarchy itself
            /// <summary>
            /// Misses are cached too, as null, so a failing lookup is searched only once per type,
            /// name and argument count.
            /// </summary>
            static readonly Dictionary<Key, MemberInfo> Cache = new Dictionary<Key, MemberInfo>();

            public static MemberInfo Find(Type t, string name, int argc)
            {
                Key k = new Key(t, name, argc);
                // The search runs inside the lock, so two threads looking up one new key do not
                // both search.
                lock (Cache)
                {
                    MemberInfo m;
                    if (Cache.TryGetValue(k, out m))
                        return m;
                    m = Search(t, name, argc);
                    Cache[k] = m;
                    return m;
                }
            }

            static MemberInfo Search(Type t, string name, int argc)
            {
                // Each level is searched with DeclaredOnly before moving to its base, so a member
                // declared lower in the hierarchy hides one of the same name above it.
                for (; t != null; t = t.BaseType)
                {
                    // Fields, then parameterless non-indexer properties with a getter, are tried
                    // before methods, and only when no arguments were given; names match
                    // case-sensitively.
                    if (argc == 0)
                    {
                        FieldInfo f = t.GetField(name, All);
                        if (f != null)
                            return f;
                        PropertyInfo p = null;
                        foreach (PropertyInfo c in t.GetProperties(All))
                            if (c.Name == name && c.GetIndexParameters().Length == 0 && c.GetGetMethod(true) != null)
                            {
                                p = c;
                                break;
                            }
                        if (p != null)
                            return p;
                    }
                    foreach (MethodInfo m in t.GetMethods(All))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition)
                            continue;
                        ParameterInfo[] ps = m.GetParameters();
                        // Void methods are skipped since they give no value; among overloads with
                        // the same parameter count, the one taken is whichever GetMethods lists
                        // first.
                        if (ps.Length != argc || m.ReturnType == typeof(void))
                            continue;
                        return m;
                    }
                }
                return null;
            }

            struct Key : IEquatable<Key>
            {
                public readonly Type T;
                public readonly string Name;
                public readonly int Argc;

                public Key(Type t, string name, int argc)
                {
                    T = t;
                    Name = name;
                    Argc = argc;
                }

                public bool Equals(Key o)
                {
                    return T == o.T && Name == o.Name && Argc == o.Argc;
                }

                public override bool Equals(object o)
                {
                    return o is Key && Equals((Key)o);
                }

                public override int GetHashCode()
                {
                    return (T == null ? 0 : T.GetHashCode()) ^ Name.GetHashCode() ^ (Argc * 397);
                }
            }
        }

        // ---------------------------------------------------------------------
        // Values.

        protected Expr()
        {
        }

        static bool IsNumber(object o)
        {
            // Eleven numeric types count; char, bool and enums do not.
            return o is double || o is float || o is int || o is long || o is short || o is byte
                || o is uint || o is ulong || o is ushort || o is sbyte || o is decimal;
        }

        public static bool ToBool(object o)
        {
            if (o == null) return false;
            if (o is bool) return (bool)o;
            string s = o as string;
            // Text is false only when empty, 'false' in any case, or exactly '0'; '0.0' and ' 0'
            // are true.
            if (s != null) return s.Length > 0 && !s.Equals("false", StringComparison.OrdinalIgnoreCase) && s != "0";
            // Numbers are false within 1e-9 of zero; any other object, an enum of value 0
            // included, is true.
            return !IsNumber(o) || Math.Abs(Convert.ToDouble(o, CultureInfo.InvariantCulture)) > 1e-9;
        }

        public static bool TryNumber(object o, out double d)
        {
            d = 0;
            if (o == null) return false;
            // Unlike IsNumber, bools and enums are accepted here: true is 1, an enum its
            // underlying value.
            if (o is bool) { d = (bool)o ? 1 : 0; return true; }
            Enum e = o as Enum;
            if (e != null) { d = Convert.ToInt64(e, CultureInfo.InvariantCulture); return true; }
            string s = o as string;
            // Text is parsed in the invariant culture: '1.5' succeeds, '1,5' fails.
            if (s != null) return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            if (!IsNumber(o)) return false;
            d = Convert.ToDouble(o, CultureInfo.InvariantCulture);
            return true;
        }

        static object Coerce(object v, Type to)
        {
            // Null and values already of the target type pass unchanged.
            if (v == null || to.IsInstanceOfType(v))
                return v;
            if (to.IsEnum)
            {
                string s = v as string;
                // Enum names parse ignoring case and throw when unknown; numbers map through the
                // underlying value.
                return s != null ? Enum.Parse(to, s, true) : Enum.ToObject(to, Convert.ToInt64(v, CultureInfo.InvariantCulture));
            }
            if (to == typeof(string))
                return v.ToString();
            IConvertible c = v as IConvertible;
            // Convert.ChangeType rounds to nearest when narrowing a double to an integer type;
            // values that are not IConvertible pass through as they are.
            return c != null ? Convert.ChangeType(v, to, CultureInfo.InvariantCulture) : v;
        }

        public static string Format(object v, string fmt = null)
        {
            // Null prints as nothing.
            if (v == null)
                return "";
            if (fmt == null || fmt.Length == 0)
            {
                IFormattable def = v as IFormattable;
                // Without a format, IFormattable values use the invariant culture: 1.5 prints as
                // '1.5' whatever the machine's culture.
                return def != null ? def.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
            }
            switch (fmt)
            {
                case "d":
                    Enum e = v as Enum;
                    // An enum prints its underlying number; any other value prints its plain
                    // ToString().
                    return e != null ? Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : v.ToString();
                // Case passes that no .NET format string offers.
                case "lower": return v.ToString().ToLowerInvariant();
                case "upper": return v.ToString().ToUpperInvariant();
                default:
                    IFormattable f = v as IFormattable;
                    // Any other format goes to IFormattable: an int 255 with 'x8' gives
                    // '000000ff', and 3.14159 with 'F1' gives '3.1'.
                    return f != null ? f.ToString(fmt, CultureInfo.InvariantCulture) : v.ToString();
            }
        }
    }
}
