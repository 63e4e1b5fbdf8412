// Part of the stand-in for the WMI service: the WQL engine for SELECT * FROM <Class> [WHERE ...]
// (=, !=, <>, LIKE with % and _, IS [NOT] NULL, AND/OR/NOT with parentheses, quoted values with \ escapes).
// Comparisons are made on the text form of the values, case-insensitively.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider
{
    internal sealed class WqlQuery
    {
        public string ClassName;
        public Func<StoredInstance, bool> Where = _ => true;

        private readonly List<string> tokens = new List<string>();
        private int pos;

        public static WqlQuery Parse(string text)
        {
            var q = new WqlQuery();
            q.Tokenize(text ?? "");
            q.Expect("SELECT");
            while (!q.Is("FROM")) q.Next();           // the property list is ignored: every property is returned
            q.Expect("FROM");
            q.ClassName = q.Next();
            if (q.pos < q.tokens.Count)
            {
                q.Expect("WHERE");
                q.Where = q.ParseOr();
            }
            if (q.pos < q.tokens.Count) throw Error("unexpected '" + q.tokens[q.pos] + "'");
            return q;
        }

        private static CimException Error(string what) => new CimException("Invalid query: " + what);

        // Tokens: words, quoted strings (kept with a leading quote mark), operators and parentheses.
        private void Tokenize(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder("'");
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw Error("unterminated string");
                        if (s[i] == '\\' && i + 1 < s.Length) { sb.Append(s[i + 1]); i += 2; continue; }
                        if (s[i] == c) { i++; break; }
                        sb.Append(s[i++]);
                    }
                    tokens.Add(sb.ToString());
                    continue;
                }
                if (c == '(' || c == ')' || c == '=' || c == ',') { tokens.Add(c.ToString()); i++; continue; }
                if (c == '!' || c == '<' || c == '>')
                {
                    int len = i + 1 < s.Length && (s[i + 1] == '=' || s[i + 1] == '>') ? 2 : 1;
                    tokens.Add(s.Substring(i, len)); i += len; continue;
                }
                int start = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && "()=!<>',\"".IndexOf(s[i]) < 0) i++;
                tokens.Add(s.Substring(start, i - start));
            }
        }

        private bool Is(string word) => pos < tokens.Count && tokens[pos].Equals(word, StringComparison.OrdinalIgnoreCase);
        private string Next() => pos < tokens.Count ? tokens[pos++] : throw Error("unexpected end");
        private void Expect(string word) { if (!Is(word)) throw Error("expected " + word); pos++; }

        private Func<StoredInstance, bool> ParseOr()
        {
            var left = ParseAnd();
            while (Is("OR")) { pos++; var l = left; var r = ParseAnd(); left = i => l(i) || r(i); }
            return left;
        }

        private Func<StoredInstance, bool> ParseAnd()
        {
            var left = ParseUnary();
            while (Is("AND")) { pos++; var l = left; var r = ParseUnary(); left = i => l(i) && r(i); }
            return left;
        }

        private Func<StoredInstance, bool> ParseUnary()
        {
            if (Is("NOT")) { pos++; var inner = ParseUnary(); return i => !inner(i); }
            if (Is("(")) { pos++; var inner = ParseOr(); Expect(")"); return inner; }
            return ParseComparison();
        }

        private Func<StoredInstance, bool> ParseComparison()
        {
            string prop = Next();
            if (Is("IS"))
            {
                pos++;
                bool not = Is("NOT");
                if (not) pos++;
                Expect("NULL");
                return i => (Value(i, prop) == null) != not;
            }
            string op = Next().ToUpperInvariant();
            string literal = Next();
            string value = literal.StartsWith("'") ? literal.Substring(1) : literal;
            switch (op)
            {
                case "=": return i => Value(i, prop) is string v && v.Equals(value, StringComparison.OrdinalIgnoreCase);
                case "!=":
                case "<>": return i => !(Value(i, prop) is string v && v.Equals(value, StringComparison.OrdinalIgnoreCase));
                case "LIKE": return i => Value(i, prop) is string v && Like(v, 0, value, 0);
                // WQL also accepts <, >, <= and >=, but this stub rejects them, like any other
                // operator, with a CimException.
                default: throw Error("operator " + op + " is not supported");
            }
        }

        /// <summary>Text form of a property, or null when the instance's class lacks it or its value is null.</summary>
        private static string Value(StoredInstance i, string prop)
        {
            // A property the class does not define reads as null here, so the query still runs,
            // where WMI rejects a WHERE clause naming an unknown property as an invalid query.
            if (i.Class.Prop(prop) == null) return null;
            object v = i[prop];
            return v == null ? null : CimValues.Text(v);
        }

        /// <summary>LIKE matching: % any run of characters, _ one character; case-insensitive.</summary>
        private static bool Like(string s, int si, string p, int pi)
        {
            // Square-bracket sets such as [a-c] and [^a], which WQL LIKE supports, are not
            // recognised here, so '[' and ']' match only themselves.
            while (pi < p.Length)
            {
                char c = p[pi];
                if (c == '%')
                {
                    for (int k = si; k <= s.Length; k++)
                        if (Like(s, k, p, pi + 1)) return true;
                    return false;
                }
                if (si >= s.Length) return false;
                if (c != '_' && char.ToUpperInvariant(c) != char.ToUpperInvariant(s[si])) return false;
                si++; pi++;
            }
            return si == s.Length;
        }
    }
}
