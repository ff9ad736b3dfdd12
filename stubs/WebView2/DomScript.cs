// Stand-in for the browser's script engine: answers only the element scripts this program builds, against the page parsed by HtmlAgilityPack.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Microsoft.Web.WebView2.Core
{
    internal static class DomScript
    {
        private const string Str = @"(?:'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*"")";
        private const string Element = @"document\.(?:querySelector\((?<one>" + Str + @")\)|querySelectorAll\((?<all>" + Str + @")\)\[(?<index>\d+)\]|getElementById\((?<id>" + Str + @")\))";
        private static readonly Regex ElementScript = new Regex(@"^\s*" + Element + @"(?:\.getAttribute\((?<attr>" + Str + @")\)|\.(?<prop>\w+)(?:\s*=\s*(?<set>true|false))?)?\s*;?\s*$", RegexOptions.Singleline);
        private static readonly Regex CountScript = new Regex(@"^\s*document\.querySelectorAll\((?<all>" + Str + @")\)\.length\s*;?\s*$", RegexOptions.Singleline);
        // var result = []; document.querySelectorAll(S).forEach((e) => { if (e.id == ID) { result.push(e); } }); result[0].prop;
        private static readonly Regex FilterScript = new Regex(@"^\s*var result = \[\];\s*document\.querySelectorAll\((?<all>" + Str + @")\)\.forEach\(\(e\) => \{\s*if \(e\.id == (?<id>" + Str + @")\) \{\s*result\.push\(e\);\s*\}\s*\}\);\s*result\[0\]\.(?<prop>\w+)\s*;?\s*$", RegexOptions.Singleline);

        /// <summary>Returns the JSON of the script's value like ExecuteScriptAsync: "null" for null, undefined, a thrown error or any other script.</summary>
        public static string Evaluate(HtmlDocument document, string script)
        {
            try
            {
                Match m;
                if ((m = CountScript.Match(script)).Success)
                    return Select(document, Literal(m.Groups["all"].Value)).Count().ToString(CultureInfo.InvariantCulture);
                if ((m = FilterScript.Match(script)).Success)
                {
                    string id = Literal(m.Groups["id"].Value);
                    var node = Select(document, Literal(m.Groups["all"].Value)).FirstOrDefault(n => n.Attributes["id"]?.DeEntitizeValue == id);
                    return node == null ? "null" : Json(Property(node, m.Groups["prop"].Value));
                }
                if (!(m = ElementScript.Match(script)).Success) return "null";
                HtmlNode element;
                if (m.Groups["one"].Success) element = Select(document, Literal(m.Groups["one"].Value)).FirstOrDefault();
                else if (m.Groups["all"].Success) element = Select(document, Literal(m.Groups["all"].Value)).ElementAtOrDefault(int.Parse(m.Groups["index"].Value));
                else { string id = Literal(m.Groups["id"].Value); element = document.DocumentNode.Descendants().FirstOrDefault(n => n.NodeType == HtmlNodeType.Element && n.Attributes["id"]?.DeEntitizeValue == id); }
                if (element == null) return "null"; // null itself, or a TypeError reading from it
                if (m.Groups["attr"].Success) return Json(element.Attributes[Literal(m.Groups["attr"].Value)]?.DeEntitizeValue);
                if (!m.Groups["prop"].Success) return "{}"; // an element serializes as an empty object
                if (m.Groups["set"].Success)
                {
                    bool on = m.Groups["set"].Value == "true";
                    // Assigning any other property changes nothing and gives "null", while in a
                    // browser the assignment expression evaluates to the assigned true or false.
                    if (m.Groups["prop"].Value != "disabled") return "null";
                    if (on) element.SetAttributeValue("disabled", "disabled"); else element.Attributes.Remove("disabled");
                    return on ? "true" : "false";
                }
                return Json(Property(element, m.Groups["prop"].Value));
            }
            catch (Exception)
            {
                return "null"; // e.g. an invalid selector: the script throws
            }
        }

        private static object Property(HtmlNode n, string name)
        {
            switch (name)
            {
                // All whitespace, line breaks included, collapses into single spaces, while a
                // browser's innerText keeps line breaks for br and block elements.
                case "innerText": return Regex.Replace(HtmlEntity.DeEntitize(n.InnerText), @"\s+", " ").Trim();
                case "textContent": return HtmlEntity.DeEntitize(n.InnerText);
                case "innerHTML": return n.InnerHtml;
                case "outerHTML": return n.OuterHtml;
                case "id": return n.Attributes["id"]?.DeEntitizeValue ?? "";
                case "className": return n.Attributes["class"]?.DeEntitizeValue ?? "";
                case "tagName": return n.Name.ToUpperInvariant();
                case "disabled": return n.Attributes["disabled"] != null;
                // For a select element this gives its value attribute or null, while a browser
                // gives the value of the selected option.
                case "value": return n.Name == "textarea" ? HtmlEntity.DeEntitize(n.InnerText) : n.Attributes["value"]?.DeEntitizeValue ?? (n.Name == "input" ? "" : null);
                default: return null; // undefined
            }
        }

        private static string Json(object value)
        {
            if (value == null) return "null";
            if (value is bool b) return b ? "true" : "false";
            var sb = new StringBuilder("\"");
            foreach (char c in (string)value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default: if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }

        // Value of a quoted JavaScript string literal.
        private static string Literal(string quoted)
        {
            var sb = new StringBuilder();
            for (int i = 1; i < quoted.Length - 1; i++)
            {
                char c = quoted[i];
                if (c != '\\') { sb.Append(c); continue; }
                c = quoted[++i];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'v': sb.Append('\v'); break;
                    case '0': sb.Append('\0'); break;
                    case 'x': sb.Append((char)Convert.ToInt32(quoted.Substring(i + 1, 2), 16)); i += 2; break;
                    case 'u': sb.Append((char)Convert.ToInt32(quoted.Substring(i + 1, 4), 16)); i += 4; break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static IEnumerable<HtmlNode> Select(HtmlDocument document, string selector)
        {
            var groups = new CssSelector(selector).Parse();
            return document.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element && groups.Any(g => CssSelector.Matches(n, g, g.Count - 1)));
        }
    }

    /// <summary>CSS selectors: groups (,) of compound selectors (tag, *, #id, .class, [attr], [attr op value]) joined by descendant ( ) or child (>) combinators. Anything else throws FormatException like the browser's SyntaxError.</summary>
    internal class CssSelector
    {
        private readonly string _s;
        private int _p;

        public CssSelector(string s) { _s = s; }

        // Each step: the combinator joining it to the previous step, and its test.
        public List<List<KeyValuePair<char, Func<HtmlNode, bool>>>> Parse()
        {
            var groups = new List<List<KeyValuePair<char, Func<HtmlNode, bool>>>>();
            var steps = new List<KeyValuePair<char, Func<HtmlNode, bool>>>();
            char combinator = ' ';
            while (true)
            {
                SkipSpaces();
                steps.Add(new KeyValuePair<char, Func<HtmlNode, bool>>(combinator, Compound()));
                bool spaced = SkipSpaces();
                if (_p == _s.Length || _s[_p] == ',')
                {
                    groups.Add(steps);
                    if (_p == _s.Length) return groups;
                    _p++;
                    steps = new List<KeyValuePair<char, Func<HtmlNode, bool>>>();
                    combinator = ' ';
                }
                else if (_s[_p] == '>') { _p++; combinator = '>'; }
                else if (spaced) combinator = ' ';
                else throw new FormatException(_s);
            }
        }

        public static bool Matches(HtmlNode node, List<KeyValuePair<char, Func<HtmlNode, bool>>> steps, int i)
        {
            if (!steps[i].Value(node)) return false;
            if (i == 0) return true;
            for (var parent = node.ParentNode; parent != null && parent.NodeType == HtmlNodeType.Element; parent = parent.ParentNode)
            {
                if (Matches(parent, steps, i - 1)) return true;
                if (steps[i].Key == '>') return false;
            }
            return false;
        }

        private Func<HtmlNode, bool> Compound()
        {
            var tests = new List<Func<HtmlNode, bool>>();
            if (_p < _s.Length && _s[_p] == '*') _p++;
            else if (_p < _s.Length && IsIdentStart()) { string tag = Ident(); tests.Add(n => string.Equals(n.Name, tag, StringComparison.OrdinalIgnoreCase)); }
            else if (_p == _s.Length || "#.[".IndexOf(_s[_p]) < 0) throw new FormatException(_s);
            while (_p < _s.Length && "#.[".IndexOf(_s[_p]) >= 0)
            {
                char kind = _s[_p++];
                if (kind == '#') { string id = Ident(); tests.Add(n => n.Attributes["id"]?.DeEntitizeValue == id); }
                else if (kind == '.') { string cls = Ident(); tests.Add(n => Attr(n, "class")?.Split(' ', '\t', '\n', '\r', '\f').Contains(cls) == true); }
                else tests.Add(Attribute());
            }
            return n => tests.All(t => t(n));
        }

        private Func<HtmlNode, bool> Attribute()
        {
            SkipSpaces();
            string name = Ident();
            SkipSpaces();
            if (Peek() == ']') { _p++; return n => Attr(n, name) != null; }
            string op = Peek() == '=' ? "=" : _p + 1 < _s.Length && _s[_p + 1] == '=' && "~^$*|".IndexOf(_s[_p]) >= 0 ? _s.Substring(_p, 2) : throw new FormatException(_s);
            _p += op.Length;
            SkipSpaces();
            string v = Peek() == '"' || Peek() == '\'' ? Quoted() : Ident();
            SkipSpaces();
            if (Peek() != ']') throw new FormatException(_s);
            _p++;
            return n =>
            {
                string a = Attr(n, name);
                if (a == null) return false;
                switch (op)
                {
                    case "=": return a == v;
                    case "~=": return a.Split(' ', '\t', '\n', '\r', '\f').Contains(v);
                    case "^=": return v.Length > 0 && a.StartsWith(v, StringComparison.Ordinal);
                    case "$=": return v.Length > 0 && a.EndsWith(v, StringComparison.Ordinal);
                    case "*=": return v.Length > 0 && a.Contains(v);
                    default: return a == v || a.StartsWith(v + "-", StringComparison.Ordinal);
                }
            };
        }

        private static string Attr(HtmlNode n, string name) => n.Attributes[name]?.DeEntitizeValue;

        private char Peek() => _p < _s.Length ? _s[_p] : '\0';

        private bool SkipSpaces()
        {
            int start = _p;
            while (_p < _s.Length && char.IsWhiteSpace(_s[_p])) _p++;
            return _p > start;
        }

        private bool IsIdentStart()
        {
            int i = _p < _s.Length && _s[_p] == '-' ? _p + 1 : _p;
            return i < _s.Length && (char.IsLetter(_s[i]) || _s[i] == '_' || _s[i] == '\\' || _s[i] > 127 || (_s[i] == '-' && i > _p));
        }

        private string Ident()
        {
            if (!IsIdentStart()) throw new FormatException(_s);
            var sb = new StringBuilder();
            while (_p < _s.Length)
            {
                char c = _s[_p];
                if (c == '\\') sb.Append(Escape());
                else if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c > 127) { sb.Append(c); _p++; }
                else break;
            }
            return sb.ToString();
        }

        private string Quoted()
        {
            char quote = _s[_p++];
            var sb = new StringBuilder();
            while (_p < _s.Length && _s[_p] != quote) sb.Append(_s[_p] == '\\' ? Escape() : _s[_p++].ToString());
            if (_p == _s.Length) throw new FormatException(_s);
            _p++;
            return sb.ToString();
        }

        // A backslash escape: up to six hex digits (and one following space), or the next character itself.
        private string Escape()
        {
            _p++;
            if (_p == _s.Length) throw new FormatException(_s);
            int start = _p;
            while (_p < _s.Length && _p - start < 6 && Uri.IsHexDigit(_s[_p])) _p++;
            if (_p == start) return _s[_p++].ToString();
            // An escape naming a surrogate or a value above 10FFFF throws here, so Evaluate gives
            // "null", where CSS turns such an escape into U+FFFD.
            string text = char.ConvertFromUtf32(Convert.ToInt32(_s.Substring(start, _p - start), 16));
            if (_p < _s.Length && char.IsWhiteSpace(_s[_p])) _p++;
            return text;
        }
    }
}
