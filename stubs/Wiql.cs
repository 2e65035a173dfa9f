// Part of the stand-in for the TFS client library: evaluates the subset of WIQL the program's queries
// use, SELECT ... FROM WorkItems [WHERE conditions] [ORDER BY fields], on the server's work items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    internal class Wiql
    {
        private static readonly Regex TokenPattern = new Regex(@"\G\s*(\[[^\]]+\]|@[\w.]+|'(?:[^']|'')*'|-?\d+(?:\.\d+)?|<>|<=|>=|[=<>(),*]|\w+)\s*");
        private static readonly string[] Operators = { "=", "<>", "<", ">", "<=", ">=", "CONTAINS" };

        private readonly List<string> _tokens = new List<string>();
        private readonly IDictionary _parameters;
        private readonly FieldDefinitionCollection _definitions;
        private int _position;

        public Wiql(string wiql, IDictionary parameters, FieldDefinitionCollection definitions)
        {
            _parameters = parameters;
            _definitions = definitions;
            int index = 0;
            for (Match m = TokenPattern.Match(wiql); m.Success && m.Length > 0; m = m.NextMatch())
            {
                _tokens.Add(m.Groups[1].Value);
                index += m.Length;
            }
            if (index != wiql.Length)
                throw new ArgumentException("Query syntax error at: " + wiql.Substring(index));
        }

        public List<WorkItem> Run(List<WorkItem> workItems)
        {
            Expect("SELECT");
            // The column list after SELECT is skipped unchecked. It neither narrows the fields
            // each item carries nor rejects an unknown field, as the real store does.
            while (_position < _tokens.Count && !IsKeyword("FROM"))
                _position++;
            Expect("FROM");
            Expect("WorkItems");

            Predicate<WorkItem> condition = w => true;
            if (Accept("WHERE"))
                condition = ParseOr();

            List<WorkItem> results = workItems.FindAll(condition);
            if (Accept("ORDER"))
            {
                Expect("BY");
                List<KeyValuePair<FieldDefinition, int>> order = new List<KeyValuePair<FieldDefinition, int>>();
                do
                {
                    FieldDefinition definition = ParseField();
                    order.Add(new KeyValuePair<FieldDefinition, int>(definition, Accept("DESC") ? -1 : 1));
                    Accept("ASC");
                } while (Accept(","));

                // Ties keep the server's order, as List.Sort alone would not.
                List<WorkItem> serverOrder = new List<WorkItem>(results);
                results.Sort((a, b) =>
                {
                    foreach (KeyValuePair<FieldDefinition, int> o in order)
                    {
                        int c = CompareValues(a.Fields[o.Key.ReferenceName].Value, b.Fields[o.Key.ReferenceName].Value);
                        if (c != 0)
                            return c * o.Value;
                    }
                    return serverOrder.IndexOf(a).CompareTo(serverOrder.IndexOf(b));
                });
            }
            if (_position != _tokens.Count)
                throw new ArgumentException("Query syntax error at: " + _tokens[_position]);
            return results;
        }

        private Predicate<WorkItem> ParseOr()
        {
            Predicate<WorkItem> left = ParseAnd();
            while (Accept("OR"))
            {
                Predicate<WorkItem> l = left, r = ParseAnd();
                left = w => l(w) || r(w);
            }
            return left;
        }

        private Predicate<WorkItem> ParseAnd()
        {
            Predicate<WorkItem> left = ParseCondition();
            while (Accept("AND"))
            {
                Predicate<WorkItem> l = left, r = ParseCondition();
                left = w => l(w) && r(w);
            }
            return left;
        }

        private Predicate<WorkItem> ParseCondition()
        {
            if (Accept("("))
            {
                Predicate<WorkItem> inner = ParseOr();
                Expect(")");
                return inner;
            }

            FieldDefinition definition = ParseField();
            string op = Next().ToUpperInvariant();
            // Only these operators are accepted. Real WIQL also has others, such as IN and UNDER,
            // which this stub rejects as unknown.
            if (Array.IndexOf(Operators, op) < 0)
                throw new ArgumentException("Unknown operator: " + op);
            object value = ParseValue();

            if (op == "CONTAINS")
            {
                string part = Convert.ToString(value, CultureInfo.InvariantCulture);
                return w => Convert.ToString(w.Fields[definition.ReferenceName].Value, CultureInfo.InvariantCulture).IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (value as string == "")
                value = null;
            if (value != null)
                value = Convert.ChangeType(value, definition.SystemType, CultureInfo.InvariantCulture);
            return w =>
            {
                int c = CompareValues(w.Fields[definition.ReferenceName].Value, value);
                switch (op)
                {
                    case "=": return c == 0;
                    case "<>": return c != 0;
                    case "<": return c < 0;
                    case ">": return c > 0;
                    case "<=": return c <= 0;
                    default: return c >= 0;
                }
            };
        }

        private FieldDefinition ParseField()
        {
            string token = Next();
            if (!token.StartsWith("["))
                throw new ArgumentException("Field expected at: " + token);
            string name = token.Substring(1, token.Length - 2);
            if (!_definitions.Contains(name))
                throw new ArgumentException("Unknown field: " + name);
            return _definitions[name];
        }

        private object ParseValue()
        {
            string token = Next();
            if (token.StartsWith("@"))
            {
                string name = token.Substring(1);
                // Every @name must be in the parameters passed to Query. Macros such as @Me and
                // @Today, which real WIQL fills in itself, are rejected here unless the caller
                // supplies them.
                if (!_parameters.Contains(name))
                    throw new ArgumentException("Unknown parameter: " + name);
                return _parameters[name];
            }
            if (token.StartsWith("'"))
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            double number;
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new ArgumentException("Value expected at: " + token);
            return token;
        }

        /// <summary>
        /// Compares two field values; strings without regard to case, an empty value before any other.
        /// </summary>
        private static int CompareValues(object a, object b)
        {
            if (a == null || b == null)
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            if (a is string)
                return string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
            return ((IComparable)a).CompareTo(b);
        }

        private string Next()
        {
            if (_position >= _tokens.Count)
                throw new ArgumentException("Query ends too early.");
            return _tokens[_position++];
        }

        private bool IsKeyword(string keyword)
        {
            return _position < _tokens.Count && string.Equals(_tokens[_position], keyword, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string keyword)
        {
            if (!IsKeyword(keyword))
                return false;
            _position++;
            return true;
        }

        private void Expect(string keyword)
        {
            if (!Accept(keyword))
                throw new ArgumentException("Query syntax error: " + keyword + " expected.");
        }
    }
}
