/*
 * Evaluates report formulas over named numeric values. Tokenize splits the text into numbers,
 * identifiers, operators, parentheses and commas. Evaluate then runs a recursive descent:
 * ParseExpr handles + and -, ParseTerm handles * and /, and ParseFactor handles signs, numbers,
 * columns, FUNC(Col) and parentheses, all sharing one token list and a position passed by ref.
 * Column and aggregate values come ready-made from the constructor's dictionaries, with aggregates
 * found by keys such as "SUM(Col)" rather than computed. The static TryValidate checks
 * parentheses, characters and names, then does a trial evaluation with every value set to zero.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Aplicactie_brutarie.Reports;

/// <summary>
/// Parseaza si evalueaza expresii aritmetice simple cu coloane si agregari.
/// Suporta: coloane (+ - * /), paranteze, functii aggregate (SUM/AVG/MIN/MAX/COUNT) pe coloane.
/// Nu suporta: stringuri, funcții nestandard.
/// </summary>
public sealed class ExpressionParser
{
    /// <summary>
    /// The set ignores case, so "sum" and "Sum" both count as function names in validation and
    /// evaluation; any other identifier is read as a column.
    /// </summary>
    private static readonly HashSet<string> AggregateFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "SUM", "AVG", "MIN", "MAX", "COUNT"
    };

    private enum TokenType { Number, Identifier, Operator, LeftParen, RightParen, Comma }

    /// <summary>
    /// Numbers stay as source text here and are parsed only when ParseFactor reaches them.
    /// </summary>
    private sealed class Token
    {
        public TokenType Type { get; init; }
        public string Value { get; init; } = "";
        public override string ToString() => $"{Type}:{Value}";
    }

    /// <summary>
    /// ParseFactor tries an exact key and then scans every entry ignoring case, so this
    /// dictionary's own comparer may be case-sensitive.
    /// </summary>
    private readonly Dictionary<string, double> _columnValues;
    /// <summary>
    /// ParseFactor looks these up by uppercase function name, '(', the column as typed, and ')';
    /// when null, every aggregate evaluates to 0.
    /// </summary>
    private readonly Dictionary<string, double>? _aggregateValues;

    public ExpressionParser(Dictionary<string, double> columnValues, Dictionary<string, double>? aggregateValues = null)
    {
        // A null column dictionary throws, but a null aggregate dictionary is allowed.
        _columnValues = columnValues ?? throw new ArgumentNullException(nameof(columnValues));
        _aggregateValues = aggregateValues;
    }

    /// <summary>
    /// Evalueaza expresia. Returneaza 0 daca expresia este goala sau rezultatul nu este un numar finit.
    /// Arunca FormatException pentru o expresie malformata.
    /// </summary>
    public double Evaluate(string expression)
    {
        // Null, empty or whitespace-only input returns 0 without being tokenized.
        if (string.IsNullOrWhiteSpace(expression))
            return 0;

        // An unsupported character makes Tokenize throw FormatException, which reaches the caller
        // unchanged.
        var tokens = Tokenize(expression);
        var pos = 0;
        // ParseExpr consumes only the tokens that form one expression and leaves pos on the first
        // token it did not use.
        var result = ParseExpr(tokens, ref pos);
        // Tokens left after a whole expression (two operands side by side, a comma, a stray ')')
        // make it malformed rather than being dropped.
        if (pos < tokens.Count)
            throw new FormatException($"Element neasteptat: '{tokens[pos].Value}'.");
        // Division by zero already yields 0 in ParseTerm, so this catches values such as an
        // overflowing product or a NaN column value.
        return double.IsNaN(result) || double.IsInfinity(result) ? 0 : result;
    }

    /// <summary>
    /// Valideaza sintaxa expresiei, evaluand-o cu valori zero.
    /// </summary>
    public static bool TryValidate(string expression, List<string> availableColumns, out string? error)
    {
        // error stays null only when the method returns true.
        error = null;

        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "Expresia nu poate fi goala.";
            return false;
        }

        // Verificam echilibrul parantezelor
        var depth = 0;
        // Parentheses appear in no other token, so counting characters is the same as counting
        // tokens: "(a))" drops to -1 at its fourth character, and "((a)" ends at depth 1.
        foreach (var c in expression)
        {
            if (c == '(') depth++;
            else if (c == ')') depth--;
            if (depth < 0)
            {
                error = "Paranteze neechilibrate: ')' fara '(' corespunzator.";
                return false;
            }
        }
        if (depth != 0)
        {
            error = "Paranteze neechilibrate: lipseste ')'.";
            return false;
        }

        // Tokenizam
        List<Token> tokens;
        try
        {
            // Tokenize's message becomes the error text, for example for a '%'.
            tokens = Tokenize(expression);
        }
        catch (FormatException fx)
        {
            error = fx.Message;
            return false;
        }

        // An expression that yields no tokens cannot be evaluated.
        if (tokens.Count == 0)
        {
            error = "Expresia nu poate fi goala.";
            return false;
        }

        // Verificam identificatorii: coloane returnate SAU agregari (sum(Col), avg(Col))
        var columnSet = new HashSet<string>(availableColumns, StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < tokens.Count; i++)
        {
            var tok = tokens[i];
            // Only identifiers are checked here; numbers, operators and parentheses pass through
            // to the trial evaluation.
            if (tok.Type == TokenType.Identifier)
            {
                // Verificam daca e functie agregata urmata de paranteze
                if (AggregateFunctions.Contains(tok.Value))
                {
                    // Cautam pattern: FUNC ( IDENTIFIER )
                    if (i + 3 < tokens.Count &&
                        tokens[i + 1].Type == TokenType.LeftParen &&
                        tokens[i + 2].Type == TokenType.Identifier &&
                        tokens[i + 3].Type == TokenType.RightParen)
                    {
                        // A function name that is not followed by exactly '(' column ')' is not
                        // reported here and is left for the trial evaluation below.
                        var colName = tokens[i + 2].Value;
                        if (!columnSet.Contains(colName))
                        {
                            error = $"Coloana '{colName}' nu exista.";
                            return false;
                        }
                        // Together with the loop's own i++, this moves the index past the closing
                        // ')'.
                        i += 3; // sarim peste FUNC(CONTENT)
                    }
                }
                else if (!columnSet.Contains(tok.Value))
                {
                    error = $"Coloana '{tok.Value}' nu exista.";
                    return false;
                }
            }
        }

        // Test evaluare cu valori zero
        try
        {
            // The default comparer is case-sensitive, but ParseFactor's fallback scan still finds
            // a column spelled in a different case.
            var zeroValues = new Dictionary<string, double>();
            foreach (var col in availableColumns)
                zeroValues[col] = 0;

            var zeroAggregates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var col in availableColumns)
            foreach (var func in AggregateFunctions)
                zeroAggregates[func + "(" + col + ")"] = 0;

            var parser = new ExpressionParser(zeroValues, zeroAggregates);
            // Evaluation throws for leftover tokens or a function applied to anything but a
            // column; the structural checks above do the rest of the validation.
            parser.Evaluate(expression);
        }
        catch (Exception ex)
        {
            // Any exception from the trial run, not only FormatException, is reported as a syntax
            // error.
            error = $"Eroare de sintaxa: {ex.Message}";
            return false;
        }

        return true;
    }

    // ── Tokenizer ──

    private static List<Token> Tokenize(string expression)
    {
        // A single left-to-right scan in which every branch advances i, so each character is used
        // once or causes an error.
        var tokens = new List<Token>();
        var i = 0;

        while (i < expression.Length)
        {
            var c = expression[i];

            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // Numere (inclusiv decimale)
            if (char.IsDigit(c) || (c == '.' && i + 1 < expression.Length && char.IsDigit(expression[i + 1])))
            {
                // A number may start with '.', but it takes at most one dot, so "1.2.3" becomes
                // "1.2" and then ".3", and Evaluate rejects the second number as a leftover token.
                // A '.' with no digit after it falls through and throws.
                var start = i;
                var hasDot = false;
                while (i < expression.Length && (char.IsDigit(expression[i]) || (!hasDot && expression[i] == '.')))
                {
                    if (expression[i] == '.') hasDot = true;
                    i++;
                }
                tokens.Add(new Token { Type = TokenType.Number, Value = expression[start..i] });
                continue;
            }

            // Identifiers (nume coloane: litere + cifre + underscore)
            if (char.IsLetter(c) || c == '_')
            {
                // "Col2" is one identifier, while "2Col" becomes the number 2 followed by the
                // identifier Col. char.IsLetter also accepts non-ASCII letters.
                var start = i;
                while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_'))
                    i++;
                tokens.Add(new Token { Type = TokenType.Identifier, Value = expression[start..i] });
                continue;
            }

            // Operators
            if (c is '+' or '-' or '*' or '/')
            {
                // '-' is always an operator token; the parser decides from its position whether it
                // is unary or binary.
                tokens.Add(new Token { Type = TokenType.Operator, Value = c.ToString() });
                i++;
                continue;
            }

            // Parentheses
            if (c == '(') { tokens.Add(new Token { Type = TokenType.LeftParen, Value = "(" }); i++; continue; }
            if (c == ')') { tokens.Add(new Token { Type = TokenType.RightParen, Value = ")" }); i++; continue; }

            // Comma (pentru SUM(Col1, Col2) - facultativ, nu suportat momentan)
            if (c == ',') { tokens.Add(new Token { Type = TokenType.Comma, Value = "," }); i++; continue; }

            // Caractere necunoscute (%, ^, ...) - expresia e invalida
            throw new FormatException($"Caracter nepermis: '{c}'.");
        }

        return tokens;
    }

    // ── Parser recursiv descendent ──

    private double ParseExpr(List<Token> tokens, ref int pos)
    {
        // Lowest precedence and left-associative: "10 - 4 - 3" becomes (10 - 4) - 3 = 3.
        var left = ParseTerm(tokens, ref pos);
        while (pos < tokens.Count &&
               tokens[pos].Type == TokenType.Operator &&
               (tokens[pos].Value == "+" || tokens[pos].Value == "-"))
        {
            var op = tokens[pos].Value;
            pos++;
            var right = ParseTerm(tokens, ref pos);
            left = op == "+" ? left + right : left - right;
        }
        return left;
    }

    private double ParseTerm(List<Token> tokens, ref int pos)
    {
        // Binds tighter than ParseExpr, so "2 + 3 * 4" gives 2 + 12 = 14.
        var left = ParseFactor(tokens, ref pos);
        while (pos < tokens.Count &&
               tokens[pos].Type == TokenType.Operator &&
               (tokens[pos].Value == "*" || tokens[pos].Value == "/"))
        {
            var op = tokens[pos].Value;
            pos++;
            var right = ParseFactor(tokens, ref pos);
            // Division by zero yields 0 instead of infinity, so "5 / 0 * 2" evaluates to 0.
            if (op == "*")
                left *= right;
            else
                left = right == 0 ? 0 : left / right;
        }
        return left;
    }

    private double ParseFactor(List<Token> tokens, ref int pos)
    {
        // When the tokens run out, the missing operand counts as 0, so "3 +" evaluates to 3
        // without an error.
        if (pos >= tokens.Count)
            return 0;

        var tok = tokens[pos];

        // Unary minus / plus
        if (tok.Type == TokenType.Operator && tok.Value == "-")
        {
            pos++;
            // The sign applies to one factor only: "-2 * 3" is (-2) * 3, and "--2" is 2.
            return -ParseFactor(tokens, ref pos);
        }
        if (tok.Type == TokenType.Operator && tok.Value == "+")
        {
            pos++;
            return ParseFactor(tokens, ref pos);
        }

        // Number
        if (tok.Type == TokenType.Number)
        {
            pos++;
            // The invariant culture makes '.' the decimal separator whatever the system locale is;
            // text that fails to parse yields 0.
            return double.TryParse(tok.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var val) ? val : 0;
        }

        // Identifier (coloana sau functie agregata)
        if (tok.Type == TokenType.Identifier)
        {
            // Functie agregata: SUM(Col) / AVG(Col)
            if (AggregateFunctions.Contains(tok.Value) && pos + 1 < tokens.Count &&
                tokens[pos + 1].Type == TokenType.LeftParen)
            {
                // The function name is uppercased so the key has the same form whatever case the
                // user typed.
                var funcName = tok.Value.ToUpperInvariant();
                // Skips both the function name and '('; only a column may follow.
                pos += 2; // sarim peste FUNC si (
                // An argument that is not a column, such as "SUM(2)" or "SUM()", reaches the throw
                // below.
                if (pos < tokens.Count && tokens[pos].Type == TokenType.Identifier)
                {
                    var colName = tokens[pos].Value;
                    pos++; // sarim peste coloana
                    // The closing ')' is consumed only if it is there; a trailing ',' is left
                    // unconsumed, so Evaluate rejects "SUM(a, b)" as having leftover tokens.
                    if (pos < tokens.Count && tokens[pos].Type == TokenType.RightParen)
                        pos++; // sarim peste )

                    // Cautam valoarea in agregate
                    var aggKey = funcName + "(" + colName + ")";
                    // An exact match is tried first, then a scan that ignores case; an aggregate
                    // found by neither gives 0.
                    if (_aggregateValues != null && _aggregateValues.TryGetValue(aggKey, out var aggVal))
                        return aggVal;

                    // Cautam insensitive
                    if (_aggregateValues != null)
                    {
                        foreach (var kvp in _aggregateValues)
                        {
                            if (string.Equals(kvp.Key, aggKey, StringComparison.OrdinalIgnoreCase))
                                return kvp.Value;
                        }
                    }

                    return 0;
                }
                throw new FormatException($"{funcName} se aplica doar unei coloane.");
            }

            // Coloana simpla
            pos++;
            // A function name with no '(' after it also arrives here and is looked up as a column.
            var colKey = tok.Value;
            if (_columnValues.TryGetValue(colKey, out var val))
                return val;

            // Incearca case-insensitive
            foreach (var kvp in _columnValues)
            {
                if (string.Equals(kvp.Key, colKey, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            }

            // An unknown column evaluates to 0 without an error; only TryValidate reports unknown
            // names.
            return 0;
        }

        // Paranteze
        if (tok.Type == TokenType.LeftParen)
        {
            // The inner expression starts again at the lowest precedence; the ')' is consumed if
            // present.
            pos++;
            var val = ParseExpr(tokens, ref pos);
            if (pos < tokens.Count && tokens[pos].Type == TokenType.RightParen)
                pos++;
            return val;
        }

        // Necunoscut
        pos++;
        // A token that cannot start a factor is skipped and counts as 0: "2 + )" evaluates to 2 in
        // Evaluate, although TryValidate rejects it for its unmatched ')'.
        return 0;
    }
}
