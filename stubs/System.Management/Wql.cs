// Stand-in for WMI (System.Management): the WQL the callers send,
// "SELECT * | a, b FROM Class [WITHIN seconds] [WHERE condition]", the condition made of comparisons
// (=, <>, !=, <, >, <=, >=, LIKE, ISA, IS [NOT] NULL) over properties (dotted through embedded objects, as in
// TargetInstance.Name) joined by AND, OR, NOT and parentheses. Strings compare without regard to case, as WMI does.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class Wql
    {
        public string[] Properties;   // null for *
        public string ClassName;
        public TimeSpan? Within;
        public Func<ManagementBaseObject, bool> Where = _ => true;
        /// <summary>The class a "TargetInstance ISA 'X'" names, for an instance event query.</summary>
        public string TargetClass;

        private readonly List<string> _tokens;
        private int _pos;

        private Wql(string text)
        {
            _tokens = Regex.Matches(text, @"'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|<>|!=|<=|>=|[=<>(),*]|[^\s=<>!(),*'""]+")
                .Cast<Match>().Select(m => m.Value).ToList();
        }

        public static Wql Parse(string text)
        {
            var wql = new Wql(text ?? string.Empty);
            try
            {
                wql.ParseSelect();
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query: " + text);
            }
            if (wql._pos != wql._tokens.Count)
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query: " + text);
            return wql;
        }

        private string Next() => _tokens[_pos++];

        private bool Accept(string word)
        {
            if (_pos < _tokens.Count && string.Equals(_tokens[_pos], word, StringComparison.OrdinalIgnoreCase))
            {
                _pos++;
                return true;
            }
            return false;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
                throw new ArgumentOutOfRangeException(word);
        }

        private void ParseSelect()
        {
            Expect("SELECT");
            if (!Accept("*"))
            {
                var names = new List<string> { Next() };
                while (Accept(","))
                    names.Add(Next());
                Properties = names.ToArray();
            }
            Expect("FROM");
            ClassName = Next();
            if (Accept("WITHIN"))
                Within = TimeSpan.FromSeconds(double.Parse(Next(), CultureInfo.InvariantCulture));
            if (Accept("WHERE"))
                Where = ParseOr();
        }

        private Func<ManagementBaseObject, bool> ParseOr()
        {
            var left = ParseAnd();
            while (Accept("OR"))
            {
                var l = left;
                var r = ParseAnd();
                left = o => l(o) || r(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> ParseAnd()
        {
            var left = ParseNot();
            while (Accept("AND"))
            {
                var l = left;
                var r = ParseNot();
                left = o => l(o) && r(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> ParseNot()
        {
            if (Accept("NOT"))
            {
                var inner = ParseNot();
                return o => !inner(o);
            }
            if (Accept("("))
            {
                var inner = ParseOr();
                Expect(")");
                return inner;
            }
            return ParseComparison();
        }

        private Func<ManagementBaseObject, bool> ParseComparison()
        {
            var property = Next();
            if (Accept("IS"))
            {
                var not = Accept("NOT");
                Expect("NULL");
                return o => (Read(o, property) == null) != not;
            }
            var op = Next().ToUpperInvariant();
            var literal = Literal(Next());
            if (op == "ISA")
            {
                if (property.Equals("TargetInstance", StringComparison.OrdinalIgnoreCase))
                    TargetClass = literal as string;
                return o => Read(o, property) is ManagementBaseObject inner
                            && string.Equals(inner.ClassName, literal as string, StringComparison.OrdinalIgnoreCase);
            }
            if (op == "LIKE")
            {
                var pattern = new Regex("^" + Regex.Replace(literal as string ?? string.Empty, @"%|_|\[[^\]]*\]|[^%_\[]+",
                    m => m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value.StartsWith("[") ? m.Value : Regex.Escape(m.Value)) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return o => Read(o, property) is object v && pattern.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return o =>
            {
                var value = Read(o, property);
                if (value == null || literal == null)
                    return false;
                var c = Compare(value, literal);
                switch (op)
                {
                    case "=": return c == 0;
                    case "<>":
                    case "!=": return c != 0;
                    case "<": return c < 0;
                    case ">": return c > 0;
                    case "<=": return c <= 0;
                    case ">=": return c >= 0;
                    default: throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid operator " + op);
                }
            };
        }

        private static object Literal(string token)
        {
            if (token.Length >= 2 && (token[0] == '\'' || token[0] == '"'))
                return Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1");
            if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                return null;
            if (token.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                return true;
            if (token.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return false;
            return double.Parse(token, CultureInfo.InvariantCulture);
        }

        internal static object Read(ManagementBaseObject o, string property)
        {
            object value = o;
            foreach (var name in property.Split('.'))
            {
                if (!(value is ManagementBaseObject current) || !current.Values.TryGetValue(name, out value))
                    return null;
            }
            return value;
        }

        private static int Compare(object value, object literal)
        {
            if (value is bool b)
                return literal is bool lb ? b.CompareTo(lb) : string.Compare(b.ToString(), Convert.ToString(literal), StringComparison.OrdinalIgnoreCase);
            if (literal is double d && double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v.CompareTo(d);
            return string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(literal, CultureInfo.InvariantCulture),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The object as the query selects it: only the properties named (and the system ones), or all.</summary>
        public ManagementObject Project(ManagementObject o)
        {
            if (Properties == null)
                return o;
            var selected = new ManagementObject(o.ClassName, true) { Path = o.Path };
            foreach (var p in o.Values)
                if (p.Key.StartsWith("__") || Properties.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    selected.Values[p.Key] = p.Value;
            return selected;
        }
    }
}
