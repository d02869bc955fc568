// Part of the stand-in for WinWrap Basic, a commercial script engine that no registry serves.
// Parses the small subset of BASIC that the variable engine and its callers hand the engine:
// Sub/Function procedures of one statement a line, assignments, calls and VB expressions.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WinWrap.Basic
{
    internal class SyntaxException : Exception
    {
        public SyntaxException(string message) : base(message) { }
    }

    internal abstract class Node { }
    internal class Literal : Node { public object Value; }
    internal class NameRef : Node { public string Name; }
    internal class MemberRef : Node { public Node Target; public string Name; }
    internal class Apply : Node { public Node Target; public List<Node> Args; }
    internal class Unary : Node { public string Op; public Node Operand; }
    internal class Binary : Node { public string Op; public Node Left; public Node Right; }

    /// <summary>One line of a procedure: an assignment when Value is set, else a call of Target.</summary>
    internal class Statement
    {
        public string Text;
        public Node Target;
        public Node Value;
    }

    internal class Procedure
    {
        public string Name;
        public bool IsFunction;
        public List<string> Parameters = new List<string>();
        public List<Statement> Body = new List<Statement>();
        public ParsedModule Owner;
    }

    internal class ParsedModule
    {
        public readonly Dictionary<string, Procedure> Procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
    }

    internal class Parser
    {
        /// <summary>
        /// Xor, Eqv, Imp, Like and Is are operators in VBA-style Basic, but they are not keywords
        /// here, so the tokens read as plain names.
        /// </summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Not", "Mod", "And", "Or", "True", "False", "Call", "Sub", "Function", "End" };
        private static readonly string[] Comparisons = { "=", "<>", "<", ">", "<=", ">=" };

        private readonly List<string> _tokens;
        private readonly List<object> _values;
        private int _position;

        private Parser(string line)
        {
            _tokens = new List<string>();
            _values = new List<object>();
            Tokenize(line);
        }

        /// <summary>
        /// Each physical line is one whole statement or header: a trailing " _" continuation, ":"
        /// separators, Dim, If, loops and Exit are not recognised, though WinWrap Basic's
        /// VBA-compatible language accepts them all.
        /// </summary>
        public static ParsedModule ParseModule(string code)
        {
            var module = new ParsedModule();
            Procedure current = null;
            string[] lines = (code ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                try
                {
                    var parser = new Parser(lines[i]);
                    if (parser.AtEnd) continue;
                    if (parser.IsWord(0, "Public") || parser.IsWord(0, "Private")) parser._position++;
                    bool isSub = parser.IsWord(parser._position, "Sub"), isFunction = parser.IsWord(parser._position, "Function");
                    if (current == null)
                    {
                        if (parser.IsWord(0, "Option")) continue;
                        if (!isSub && !isFunction) throw new SyntaxException("statement outside of a procedure");
                        current = parser.ParseHeader(isFunction);
                        current.Owner = module;
                    }
                    else if (parser.IsWord(0, "End") && parser._tokens.Count == 2 && parser.IsWord(1, current.IsFunction ? "Function" : "Sub"))
                    {
                        if (module.Procedures.ContainsKey(current.Name)) throw new SyntaxException($"'{current.Name}' is defined twice");
                        module.Procedures.Add(current.Name, current);
                        current = null;
                    }
                    else if (isSub || isFunction)
                        throw new SyntaxException($"missing End {(current.IsFunction ? "Function" : "Sub")}");
                    else
                        current.Body.Add(parser.ParseStatement(lines[i].Trim()));
                }
                catch (SyntaxException e)
                {
                    throw new SyntaxException($"Syntax error at line {i + 1}: {e.Message}");
                }
            }
            if (current != null) throw new SyntaxException($"Syntax error: missing End {(current.IsFunction ? "Function" : "Sub")}");
            return module;
        }

        public static Node ParseExpression(string text)
        {
            var parser = new Parser(text);
            Node expression = parser.ParseOr();
            parser.ExpectEnd();
            return expression;
        }

        #region Tokens
        private bool AtEnd => _position >= _tokens.Count;
        private string Current => AtEnd ? null : _tokens[_position];

        private bool IsWord(int index, string word)
        {
            return index < _tokens.Count && _values[index] == null && string.Equals(_tokens[index], word, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsOp(string op)
        {
            return !AtEnd && _values[_position] == null && _tokens[_position] == op;
        }

        private bool IsName => !AtEnd && _values[_position] == null && (char.IsLetter(Current[0]) || Current[0] == '_');

        private void Expect(string op)
        {
            if (!IsOp(op)) throw new SyntaxException($"expected '{op}'" + (AtEnd ? " at the end of the line" : $" before '{Current}'"));
            _position++;
        }

        private void ExpectEnd()
        {
            if (!AtEnd) throw new SyntaxException($"unexpected '{Current}'");
        }

        private string ExpectName()
        {
            if (!IsName || Keywords.Contains(Current)) throw new SyntaxException(AtEnd ? "expected a name" : $"expected a name before '{Current}'");
            return _tokens[_position++];
        }

        private void Tokenize(string line)
        {
            int i = 0;
            while (i < line.Length)
            {
                char c = line[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // Only the apostrophe starts a comment; a line beginning with Rem is parsed as a
                // call of a procedure named Rem rather than skipped as in VBA.
                if (c == '\'') break;
                int start = i;
                // Numbers are plain decimal digits with an optional fraction, so exponents such as
                // 1E5, &H and &O literals, type suffixes and #date# literals, which VBA-style
                // Basic reads, are rejected or split into other tokens here.
                if (char.IsDigit(c))
                {
                    while (i < line.Length && char.IsDigit(line[i])) i++;
                    if (i + 1 < line.Length && line[i] == '.' && char.IsDigit(line[i + 1]))
                    {
                        i++;
                        while (i < line.Length && char.IsDigit(line[i])) i++;
                    }
                    string number = line.Substring(start, i - start);
                    Add(number, number.Contains(".") || !int.TryParse(number, out int whole)
                        ? (object)double.Parse(number, CultureInfo.InvariantCulture) : whole);
                }
                else if (c == '"')
                {
                    var text = new System.Text.StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= line.Length) throw new SyntaxException("unterminated string");
                        if (line[i] == '"')
                        {
                            if (i + 1 < line.Length && line[i + 1] == '"') { text.Append('"'); i++; }
                            else { i++; break; }
                        }
                        else text.Append(line[i]);
                    }
                    Add(line.Substring(start, i - start), text.ToString());
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_')) i++;
                    Add(line.Substring(start, i - start), null);
                }
                else if (i + 1 < line.Length && (line.Substring(i, 2) == "<>" || line.Substring(i, 2) == "<=" || line.Substring(i, 2) == ">="))
                {
                    Add(line.Substring(i, 2), null);
                    i += 2;
                }
                else if ("(),.+-*/\\^&=<>".IndexOf(c) >= 0)
                {
                    Add(c.ToString(), null);
                    i++;
                }
                else throw new SyntaxException($"unexpected character '{c}'");
            }
        }

        private void Add(string token, object value)
        {
            _tokens.Add(token);
            _values.Add(value);
        }
        #endregion

        #region Procedures and statements
        private Procedure ParseHeader(bool isFunction)
        {
            _position++;
            var procedure = new Procedure { Name = ExpectName(), IsFunction = isFunction };
            if (IsOp("("))
            {
                _position++;
                while (!IsOp(")"))
                {
                    if (procedure.Parameters.Count > 0) Expect(",");
                    if (IsWord(_position, "ByVal") || IsWord(_position, "ByRef")) _position++;
                    procedure.Parameters.Add(ExpectName());
                    if (IsWord(_position, "As")) { _position++; ExpectName(); }
                }
                _position++;
            }
            if (isFunction && IsWord(_position, "As")) { _position++; ExpectName(); }
            ExpectEnd();
            return procedure;
        }

        private Statement ParseStatement(string text)
        {
            var statement = new Statement { Text = text };
            bool isCall = IsWord(0, "Call");
            if (isCall) _position++;
            else if (!IsName) throw new SyntaxException($"unexpected '{Current}'");
            statement.Target = ParsePostfix();
            if (!isCall && IsOp("="))
            {
                _position++;
                statement.Value = ParseOr();
            }
            else if (!isCall && !AtEnd)
            {
                if (statement.Target is Apply) throw new SyntaxException($"unexpected '{Current}'");
                var args = new List<Node> { ParseOr() };
                while (IsOp(",")) { _position++; args.Add(ParseOr()); }
                statement.Target = new Apply { Target = statement.Target, Args = args };
            }
            ExpectEnd();
            return statement;
        }
        #endregion

        #region Expressions, lowest precedence first
        private Node ParseOr()
        {
            Node left = ParseAnd();
            while (IsWord(_position, "Or")) { _position++; left = new Binary { Op = "Or", Left = left, Right = ParseAnd() }; }
            return left;
        }

        private Node ParseAnd()
        {
            Node left = ParseNot();
            while (IsWord(_position, "And")) { _position++; left = new Binary { Op = "And", Left = left, Right = ParseNot() }; }
            return left;
        }

        private Node ParseNot()
        {
            if (!IsWord(_position, "Not")) return ParseComparison();
            _position++;
            return new Unary { Op = "Not", Operand = ParseNot() };
        }

        private Node ParseComparison()
        {
            Node left = ParseBinary(0);
            while (!AtEnd && _values[_position] == null && Array.IndexOf(Comparisons, Current) >= 0)
            {
                string op = _tokens[_position++];
                left = new Binary { Op = op, Left = left, Right = ParseBinary(0) };
            }
            return left;
        }

        // "&", then "+ -", "Mod", "\", "* /": each level binds tighter than the one before it
        private static readonly string[][] Levels = { new[] { "&" }, new[] { "+", "-" }, new[] { "Mod" }, new[] { "\\" }, new[] { "*", "/" } };

        private Node ParseBinary(int level)
        {
            if (level == Levels.Length) return ParseNegation();
            Node left = ParseBinary(level + 1);
            int found;
            while (!AtEnd && _values[_position] == null && (found = Array.FindIndex(Levels[level], op => string.Equals(op, Current, StringComparison.OrdinalIgnoreCase))) >= 0)
            {
                string op = Levels[level][found];
                _position++;
                left = new Binary { Op = op, Left = left, Right = ParseBinary(level + 1) };
            }
            return left;
        }

        private Node ParseNegation()
        {
            return ParseMinus(ParsePower);
        }

        /// <summary>Any number of unary minus signs before what operand reads.</summary>
        private Node ParseMinus(Func<Node> operand)
        {
            if (!IsOp("-")) return operand();
            _position++;
            return new Unary { Op = "-", Operand = ParseMinus(operand) };
        }

        private Node ParsePower()
        {
            Node left = ParsePostfix();
            while (IsOp("^"))
            {
                _position++;
                left = new Binary { Op = "^", Left = left, Right = ParseMinus(ParsePostfix) };
            }
            return left;
        }

        private Node ParsePostfix()
        {
            Node node = ParsePrimary();
            while (true)
            {
                if (IsOp("."))
                {
                    _position++;
                    node = new MemberRef { Target = node, Name = ExpectName() };
                }
                else if (IsOp("(") && (node is NameRef || node is MemberRef || node is Apply))
                {
                    _position++;
                    var args = new List<Node>();
                    while (!IsOp(")"))
                    {
                        if (args.Count > 0) Expect(",");
                        args.Add(ParseOr());
                    }
                    _position++;
                    node = new Apply { Target = node, Args = args };
                }
                else return node;
            }
        }

        private Node ParsePrimary()
        {
            if (AtEnd) throw new SyntaxException("expected an expression at the end of the line");
            if (_values[_position] != null) return new Literal { Value = _values[_position++] };
            if (IsWord(_position, "True") || IsWord(_position, "False")) return new Literal { Value = string.Equals(_tokens[_position++], "True", StringComparison.OrdinalIgnoreCase) };
            if (IsOp("("))
            {
                _position++;
                Node inner = ParseOr();
                Expect(")");
                return inner;
            }
            return new NameRef { Name = ExpectName() };
        }
        #endregion
    }
}
