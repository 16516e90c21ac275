// Stand-in for the Access database engine (Jet, reached through System.Data.OleDb), part of stubs/OleDb:
// translates the Access SQL the code sends into SQLite SQL, binds parameters the Access way, and types
// result columns as Access returns them. Used by OleDbCommand.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    internal sealed class AccessSql
    {
        // Kind: w word, b [name], s 'string', n number, p parameter, o operator or punctuation
        sealed class Tok
        {
            public string Pre, Text;
            public char Kind;
            public Tok(string pre, string text, char kind) { Pre = pre; Text = text; Kind = kind; }
        }

        // One select-list item, read from the Access text before translation.
        sealed class Item
        {
            public string Alias, Qual;
            public bool Star;
            public Type Rule;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly HashSet<string> Bounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ",", "=", "<>", "<", ">", "<=", ">=", "SELECT", "FROM", "WHERE", "AS", "AND", "OR", "NOT", "ON",
            "ORDER", "GROUP", "BY", "HAVING", "BETWEEN", "LIKE", "IS", "IN", "UNION", "JOIN", "INNER", "LEFT",
            "RIGHT", "OUTER", "SET", "VALUES", "INTO", "DESC", "ASC", "DISTINCT"
        };

        public readonly string Sql;          // SQLite text; parameters are @p0, @p1, ... one per distinct name
        public readonly int ParamCount;
        readonly Dictionary<string, DbTable> tables;
        readonly List<DbTable> used = new List<DbTable>();
        readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<Item> items = new List<Item>();

        public AccessSql(string text, Dictionary<string, DbTable> tables)
        {
            this.tables = tables;
            List<Tok> t = Lex(text);

            // Parameters bind by position: one value per distinct name, in order of first use.
            var names = new List<string>();
            foreach (Tok k in t.Where(x => x.Kind == 'p'))
            {
                string key = k.Text == "?" ? "?" + names.Count : k.Text.ToUpperInvariant();
                if (!names.Contains(key))
                    names.Add(key);
                k.Text = "@p" + names.IndexOf(key);
            }
            ParamCount = names.Count;

            // Tables named in the statement, and their aliases ("Contacts AS ConBuyer").
            for (int i = 0; i < t.Count; i++)
            {
                DbTable tb;
                if (!IsName(t[i]) || (i > 0 && t[i - 1].Text == ".") || !tables.TryGetValue(Name(t[i]), out tb))
                    continue;
                used.Add(tb);
                if (i + 2 < t.Count && Is(t[i + 1], "AS") && IsName(t[i + 2]))
                    aliases[Name(t[i + 2])] = tb.Name;
            }

            t = SelectList(t);

            if (t.Count > 1 && Is(t[0], "DELETE") && t[1].Text == "*")
                t.RemoveAt(1);
            if (t.Count > 1 && Is(t[0], "UPDATE"))
            {
                // UPDATE T SET T.Col = ...: SQLite takes no qualifier on the target columns.
                string target = Name(t[1]);
                for (int i = 2; i + 2 < t.Count; i++)
                    if (IsName(t[i]) && Name(t[i]).Equals(target, StringComparison.OrdinalIgnoreCase) && t[i + 1].Text == ".")
                    {
                        t[i + 2].Pre = t[i].Pre;
                        t.RemoveRange(i, 2);
                    }
            }
            foreach (Tok k in t)
            {
                if (k.Kind == 'w' && k.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase))
                    k.Text = "last_insert_rowid()";
                if (k.Kind == 'o' && k.Text == "/")
                    k.Text = "*1.0/";  // Access divides as floating point
            }

            Sql = string.Concat(Rewrite(t).Select(x => x.Pre + x.Text));
        }

        // ---- lexer ----

        static List<Tok> Lex(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            while (true)
            {
                int st = i;
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                    i++;
                if (i >= s.Length)
                    return list;
                string pre = s.Substring(st, i - st);
                char c = s[i];
                int b = i;
                if (c == '\'' || c == '"')
                {
                    // 'text' or "text" (quote doubled inside) becomes a single-quoted SQLite literal
                    var sb = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length)
                            throw new InvalidOperationException("Syntax error in string in query expression.");
                        if (s[i] == c && i + 1 < s.Length && s[i + 1] == c)
                            sb.Append(s[++i]);
                        else if (s[i] == c)
                            break;
                        else
                            sb.Append(s[i]);
                    }
                    i++;
                    list.Add(new Tok(pre, "'" + sb.ToString().Replace("'", "''") + "'", 's'));
                }
                else if (c == '[')
                {
                    i = s.IndexOf(']', i) + 1;
                    if (i == 0)
                        throw new InvalidOperationException("Invalid bracketing of name.");
                    string name = s.Substring(b, i - b);
                    // Only a bracketed name starting with @ becomes a parameter here, and other
                    // bracketed names stay names, while Access treats any name it cannot resolve
                    // to a field as a parameter.
                    list.Add(name.StartsWith("[@") ? new Tok(pre, name.Substring(1, name.Length - 2), 'p') : new Tok(pre, name, 'b'));
                }
                else if (c == '#')
                {
                    i = s.IndexOf('#', i + 1) + 1;
                    DateTime d;
                    if (i == 0 || !DateTime.TryParse(s.Substring(b + 1, i - b - 2), CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out d))
                        throw new InvalidOperationException("Syntax error in date in query expression.");
                    list.Add(new Tok(pre, "'" + Iso(d) + "'", 's'));
                }
                else if (c == '@' || c == '_' || char.IsLetter(c))
                {
                    for (i++; i < s.Length && (s[i] == '_' || s[i] == '@' || char.IsLetterOrDigit(s[i])); i++) { }
                    string w = s.Substring(b, i - b);
                    // A bare word starting with a single @ becomes a parameter, but an unknown
                    // word without @ stays a name, unlike Access, which asks for a parameter value
                    // for any name it cannot resolve to a field.
                    list.Add(new Tok(pre, w, c == '@' && !w.StartsWith("@@") ? 'p' : 'w'));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++) { }
                    list.Add(new Tok(pre, s.Substring(b, i - b), 'n'));
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    string op = two == "<>" || two == "<=" || two == ">=" ? two : c.ToString();
                    i += op.Length;
                    list.Add(new Tok(pre, op, c == '?' ? 'p' : 'o'));
                }
            }
        }

        static bool IsName(Tok k) { return k.Kind == 'w' || k.Kind == 'b'; }
        static string Name(Tok k) { return k.Kind == 'b' ? k.Text.Substring(1, k.Text.Length - 2) : k.Text; }
        static bool Is(Tok k, string word) { return k.Kind == 'w' && k.Text.Equals(word, StringComparison.OrdinalIgnoreCase); }

        static int Match(List<Tok> t, int open)
        {
            for (int i = open, d = 0; i < t.Count; i++)
            {
                if (t[i].Text == "(") d++;
                if (t[i].Text == ")" && --d == 0) return i;
            }
            throw new InvalidOperationException("Syntax error (missing operator) in query expression.");
        }

        // Splits at the operator tokens of this parenthesis level.
        static List<List<Tok>> Split(List<Tok> t, Func<Tok, bool> at)
        {
            var parts = new List<List<Tok>> { new List<Tok>() };
            int d = 0;
            foreach (Tok k in t)
            {
                if (k.Text == "(") d++;
                if (k.Text == ")") d--;
                if (d == 0 && at(k))
                    parts.Add(new List<Tok>());
                else
                    parts[parts.Count - 1].Add(k);
            }
            return parts;
        }

        static Tok Op(string text) { return new Tok("", text, 'o'); }

        // ---- select list: item names and types, and a select-list alias used again in the list ----

        List<Tok> SelectList(List<Tok> t)
        {
            int s = t.FindIndex(x => Is(x, "SELECT"));
            if (s < 0)
                return t;
            int f = s + 1;
            for (int d = 0; f < t.Count && !(d == 0 && Is(t[f], "FROM")); f++)
            {
                if (t[f].Text == "(") d++;
                if (t[f].Text == ")") d--;
            }
            var defined = new Dictionary<string, List<Tok>>(StringComparer.OrdinalIgnoreCase);
            var result = t.GetRange(0, s + 1);
            var parts = Split(t.GetRange(s + 1, f - s - 1), k => k.Kind == 'o' && k.Text == ",");
            for (int p = 0; p < parts.Count; p++)
            {
                List<Tok> e = parts[p];
                var it = new Item();
                int n = e.Count;
                List<Tok> expr = e, tail = new List<Tok>();
                if (n >= 3 && Is(e[n - 2], "AS") && IsName(e[n - 1]))
                {
                    it.Alias = Name(e[n - 1]);
                    expr = e.GetRange(0, n - 2);
                    tail = e.GetRange(n - 2, 2);
                }
                var core = expr;
                while (core.Count > 2 && core[0].Text == "(" && Match(core, 0) == core.Count - 1)
                    core = core.GetRange(1, core.Count - 2);
                it.Star = core.Count > 0 && core[core.Count - 1].Text == "*" && (core.Count == 1 || core.Count == 3);
                if (core.Count == 3 && IsName(core[0]) && core[1].Text == ".")
                    it.Qual = Name(core[0]);
                it.Rule = RuleType(core);
                items.Add(it);

                // Access lets a later item use an earlier item's alias; SQLite needs the expression itself.
                for (int i = 0; i < expr.Count; i++)
                {
                    List<Tok> def;
                    Tok k = expr[i];
                    if (IsName(k) && defined.TryGetValue(Name(k), out def) && (i == 0 || expr[i - 1].Text != ".")
                        && (i + 1 == expr.Count || (expr[i + 1].Text != "." && expr[i + 1].Text != "(")) && !IsColumn(Name(k)))
                    {
                        var sub = new List<Tok> { new Tok(k.Pre, "(", 'o') };
                        sub.AddRange(def.Select(x => new Tok(x.Pre, x.Text, x.Kind)));
                        sub.Add(Op(")"));
                        expr.RemoveAt(i);
                        expr.InsertRange(i, sub);
                        i += sub.Count - 1;
                    }
                }
                if (it.Alias != null)
                    defined[it.Alias] = expr;

                if (p > 0)
                    result.Add(Op(","));
                result.AddRange(expr);
                result.AddRange(tail);
            }
            result.AddRange(t.GetRange(f, t.Count - f));
            return result;
        }

        bool IsColumn(string name)
        {
            return tables.Values.Any(tb => tb.Columns.Any(c => c[0].Equals(name, StringComparison.OrdinalIgnoreCase)));
        }

        // The type Access gives an expression column that the code casts; null: from the values.
        Type RuleType(List<Tok> e)
        {
            if (e.Count == 0)
                return null;
            string first = e[0].Text.ToUpperInvariant();
            if (first == "@@IDENTITY")
                return typeof(int);
            if (e.Count > 2 && e[1].Text == "(" && Match(e, 1) == e.Count - 1)
            {
                if (first == "COUNT")
                    return typeof(int);
                if (first == "CCUR")
                    return typeof(decimal);
                if (first == "MAX" || first == "SUM")
                {
                    Type c = Arithmetic(e.GetRange(2, e.Count - 3));
                    return first == "SUM" && (c == typeof(byte) || c == typeof(short)) ? typeof(int) : c;
                }
                return null;
            }
            return Arithmetic(e);
        }

        // Column references joined by + - * and parentheses: Currency wins over Double over whole numbers.
        Type Arithmetic(List<Tok> e)
        {
            var found = new List<Type>();
            for (int i = 0; i < e.Count; i++)
            {
                Tok k = e[i];
                if (k.Kind == 'n' || (k.Kind == 'o' && "+-*()".Contains(k.Text)))
                    continue;
                if (!IsName(k))
                    return null;
                string qual = null, col = Name(k);
                if (i + 2 < e.Count && e[i + 1].Text == "." && IsName(e[i + 2]))
                {
                    qual = col;
                    col = Name(e[i + 2]);
                    i += 2;
                }
                Type c = ColumnType(qual, col);
                if (c == null)
                    return null;
                found.Add(c);
            }
            if (found.Count == 0)
                return null;
            if (found.Count == 1)
                return found[0];
            if (found.Contains(typeof(decimal)))
                return typeof(decimal);
            if (found.Contains(typeof(double)) || found.Contains(typeof(float)))
                return typeof(double);
            return typeof(int);
        }

        Type ColumnType(string qual, string col)
        {
            IEnumerable<DbTable> search = used;
            if (qual != null)
            {
                string name;
                DbTable tb;
                if (!aliases.TryGetValue(qual, out name))
                    name = qual;
                search = tables.TryGetValue(name, out tb) ? new[] { tb } : new DbTable[0];
            }
            foreach (DbTable tb in search)
                foreach (string[] c in tb.Columns)
                    if (c[0].Equals(col, StringComparison.OrdinalIgnoreCase))
                        return DeclType(c[1]);
            return null;
        }

        // ---- Access functions and operators ----

        static List<Tok> Rewrite(List<Tok> t)
        {
            var o = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Text != "(")
                {
                    o.Add(t[i]);
                    continue;
                }
                int e = Match(t, i);
                List<Tok> inner = Rewrite(t.GetRange(i + 1, e - i - 1));
                Tok fn = o.Count > 0 && o[o.Count - 1].Kind == 'w' ? o[o.Count - 1] : null;
                string f = fn == null ? "" : fn.Text.ToUpperInvariant();
                var args = Split(inner, k => k.Kind == 'o' && k.Text == ",");
                if (f == "ISNULL")
                {
                    // IsNull(x) -> ((x) IS NULL)
                    fn.Text = "(";
                    fn.Kind = 'o';
                    o.Add(t[i]);
                    o.AddRange(inner);
                    o.Add(t[e]);
                    o.Add(new Tok(" ", "IS", 'w'));
                    o.Add(new Tok(" ", "NULL", 'w'));
                    o.Add(Op(")"));
                    i = e;
                    continue;
                }
                if (f == "IIF" && args.Count == 2)
                    inner.AddRange(new[] { Op(","), new Tok(" ", "NULL", 'w') });
                if (f == "LEFT")
                {
                    fn.Text = "SUBSTR";
                    inner.InsertRange(args[0].Count, new[] { Op(","), new Tok("", "1", 'n') });
                }
                if (f == "CCUR")
                {
                    fn.Text = "ROUND";
                    inner.AddRange(new[] { Op(","), new Tok("", "4", 'n') });
                }
                if (f == "FORMAT")
                    fn.Text = "ACCFORMAT";
                o.Add(t[i]);
                o.AddRange(inner);
                o.Add(t[e]);
                i = e;
            }

            // & and string + work on the operands between lower-precedence tokens of this level.
            var result = new List<Tok>();
            var seg = new List<Tok>();
            int d = 0;
            foreach (Tok k in o)
            {
                if (k.Text == "(") d++;
                if (k.Text == ")") d--;
                if (d == 0 && (k.Kind == 'w' || k.Kind == 'o') && Bounds.Contains(k.Text))
                {
                    result.AddRange(Concat(seg));
                    result.Add(k);
                    seg = new List<Tok>();
                }
                else
                    seg.Add(k);
            }
            result.AddRange(Concat(seg));
            return result;
        }

        static List<Tok> Concat(List<Tok> seg)
        {
            var amp = Split(seg, k => k.Kind == 'o' && k.Text == "&");
            if (amp.Count > 1)
            {
                // a & b -> AMP(a, b): Null counts as "", all Null gives Null
                var r = new List<Tok> { new Tok(seg[0].Pre, "AMP", 'w'), Op("(") };
                for (int i = 0; i < amp.Count; i++)
                {
                    if (i > 0)
                        r.Add(Op(","));
                    r.AddRange(Plus(amp[i]));
                }
                r.Add(Op(")"));
                return r;
            }
            return Plus(seg);
        }

        static List<Tok> Plus(List<Tok> seg)
        {
            var parts = Split(seg, k => k.Kind == 'o' && k.Text == "+");
            // Plus changes + into string joining only when one operand is a lone string literal.
            // So Col1 + Col2 on two text columns stays SQLite's numeric addition here, while
            // Access joins the two texts.
            if (parts.Count < 2 || !parts.Any(p => p.Count == 1 && p[0].Kind == 's'))
                return seg;
            // 'a' + b joins strings, and Null gives Null, as SQLite's ||
            var r = new List<Tok>();
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0)
                    r.Add(Op("||"));
                r.Add(new Tok(i == 0 ? parts[0][0].Pre : "", "(", 'o'));
                r.AddRange(parts[i]);
                r.Add(Op(")"));
            }
            return r;
        }

        // ---- result columns ----

        Item ItemAt(int i, int n)
        {
            int star = items.FindIndex(x => x.Star);
            if (star < 0)
                return items.Count == n ? items[i] : null;
            int extra = n - items.Count;
            if (i < star)
                return items[i];
            return i <= star + extra ? null : items[i - extra];
        }

        // Declared Access type, else the rule for the expression, else what the values are.
        public Type ColumnType(int i, int n, string decl, List<object[]> rows)
        {
            Type t = DeclType(decl);
            Item it = ItemAt(i, n);
            if (t != null || (it != null && (t = it.Rule) != null))
                return t;
            bool text = false, real = false, big = false;
            foreach (object v in rows.Select(r => r[i]).Where(v => !(v is DBNull)))
            {
                if (v is double)
                    real = true;
                else if (v is long)
                    big |= (long)v < int.MinValue || (long)v > int.MaxValue;
                else
                    text = true;
            }
            if (text || rows.All(r => r[i] is DBNull))
                return typeof(string);
            return real ? typeof(double) : big ? typeof(long) : typeof(int);
        }

        // Two result columns of one name are named "Table.Column", the table or alias as written.
        public void Rename(string[] names)
        {
            var dup = names.Select(x => names.Count(y => y.Equals(x, StringComparison.OrdinalIgnoreCase)) > 1).ToArray();
            for (int i = 0; i < names.Length; i++)
            {
                Item it = ItemAt(i, names.Length);
                if (dup[i] && it != null && it.Alias == null && it.Qual != null)
                    names[i] = it.Qual + "." + names[i];
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                for (int k = 1; !seen.Add(names[i]); k++)
                    names[i] = name + k;
            }
        }

        // ---- types and values ----

        // Declared Access type name -> .NET type (BYTE, SHORT, LONG, INTEGER key, CURRENCY, ...).
        internal static Type DeclType(string decl)
        {
            switch (Word(decl))
            {
                case "BYTE": return typeof(byte);
                case "SHORT": return typeof(short);
                case "LONG":
                case "INTEGER": return typeof(int);
                case "CURRENCY": return typeof(decimal);
                case "SINGLE": return typeof(float);
                case "DOUBLE": return typeof(double);
                case "DATETIME": return typeof(DateTime);
                case "BIT": return typeof(bool);
                case "TEXT":
                case "MEMO": return typeof(string);
                default: return null;
            }
        }

        internal static string Word(string decl)
        {
            return new string((decl ?? "").TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        }

        internal static string Iso(DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
        }

        // A stored SQLite value as the .NET type of its column.
        internal static object To(object v, Type t)
        {
            if (v == null || v is DBNull)
                return DBNull.Value;
            if (t == typeof(decimal))
                return Math.Round(Convert.ToDecimal(v, Inv), 4);
            if (v.GetType() == t)
                return v;
            if (t == typeof(string))
                return Convert.ToString(v, Inv);
            if (t == typeof(bool))
                return v is string ? bool.Parse((string)v) : Convert.ToDouble(v, Inv) != 0;
            if (t == typeof(DateTime) && v is string)
                return DateTime.Parse((string)v, Inv);
            return Convert.ChangeType(v, t, Inv);
        }

        // A .NET value as SQLite stores it: dates as ISO text, Yes/No as 1/0, amounts as REAL.
        internal static object ToDb(object v)
        {
            if (v == null || v is DBNull)
                return DBNull.Value;
            if (v is DateTime)
                return Iso((DateTime)v);
            if (v is bool)
                return (bool)v ? 1L : 0L;
            if (v is decimal || v is double || v is float)
                return Convert.ToDouble(v, Inv);
            if (v is string || !(v is IConvertible))
                return v.ToString();
            return Convert.ToInt64(v, Inv);
        }
    }

    // a & b & ... of Access: Null counts as "", and only all-Null gives Null.
    [SqliteFunction(Name = "AMP", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal sealed class AmpFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args.All(a => a == null || a is DBNull))
                return DBNull.Value;
            return string.Concat(args.Select(a => a is DBNull ? "" : Convert.ToString(a, CultureInfo.InvariantCulture)));
        }
    }

    // Format(date, 'MM/DD/YYYY') of Access.
    [SqliteFunction(Name = "ACCFORMAT", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal sealed class FormatFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull)
                return DBNull.Value;
            string text = Convert.ToString(args[0], CultureInfo.InvariantCulture);
            DateTime d;
            // Only values that parse as dates are formatted. Any other value comes back as its own
            // text, while Access's Format also formats numbers.
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return text;
            // The whole pattern is upper-cased, and then only YYYY and DD are mapped to .NET
            // codes. Other Access codes reach .NET as they are: Access's n for minutes, for one,
            // is copied as a literal letter here.
            string f = Convert.ToString(args[1], CultureInfo.InvariantCulture).ToUpperInvariant()
                .Replace("YYYY", "yyyy").Replace("DD", "dd");
            return d.ToString(f, CultureInfo.InvariantCulture);
        }
    }

    // IsNumeric(x) of Access.
    [SqliteFunction(Name = "ISNUMERIC", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal sealed class IsNumericFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            double d;
            object v = args[0];
            if (v == null || v is DBNull)
                return 0L;
            // True comes back as 1 here, while Access's IsNumeric gives True as -1. A non-string
            // value counts as numeric whatever it holds.
            return !(v is string) || double.TryParse((string)v, NumberStyles.Any, CultureInfo.CurrentCulture, out d) ? 1L : 0L;
        }
    }
}
