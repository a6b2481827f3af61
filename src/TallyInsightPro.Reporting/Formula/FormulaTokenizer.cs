/*
 * Splits formula text into tokens in one left-to-right pass, skipping whitespace and always ending
 * the list with an End token. Numbers are parsed with invariant culture. Identifiers may hold
 * letters, digits, underscores and dots. Two-character operators are found by peeking at the
 * character after the first one.
 */
using System.Globalization;

namespace TallyInsightPro.Reporting.Formula;

public sealed class FormulaTokenizer(string text)
{
    private readonly string _text = text;
    private int _pos;

    public List<FormulaToken> Tokenize()
    {
        var tokens = new List<FormulaToken>();
        FormulaToken token;
        do
        {
            token = NextToken();
            tokens.Add(token);
        }
        while (token.Type != FormulaTokenType.End);
        return tokens;
    }

    /// <summary>
    /// Returns '\0' past the end, so peeks never index out of range, and '\0' matches no token
    /// rule.
    /// </summary>
    private char Current => _pos >= _text.Length ? '\0' : _text[_pos];

    private FormulaToken NextToken()
    {
        while (char.IsWhiteSpace(Current)) _pos++;
        if (_pos >= _text.Length)
            return new FormulaToken(FormulaTokenType.End, string.Empty);

        var c = Current;

        // A dot followed by a digit starts a number, so ".5" reads as 0.5. A lone "." throws
        // below.
        if (char.IsDigit(c) || (c == '.' && _pos + 1 < _text.Length && char.IsDigit(_text[_pos + 1])))
            return ReadNumber();

        // An identifier cannot start with a digit, so "2x" becomes the number 2 and then the
        // identifier x, which the parser rejects.
        if (char.IsLetter(c) || c == '_')
            return ReadIdentifier();

        // The position advances before the switch. The arms therefore see the following character
        // as Current, and error positions use _pos - 1.
        _pos++;
        return c switch
        {
            '+' => new FormulaToken(FormulaTokenType.Plus, "+"),
            '-' => new FormulaToken(FormulaTokenType.Minus, "-"),
            '*' => new FormulaToken(FormulaTokenType.Star, "*"),
            '/' => new FormulaToken(FormulaTokenType.Slash, "/"),
            '%' => new FormulaToken(FormulaTokenType.Percent, "%"),
            '(' => new FormulaToken(FormulaTokenType.LParen, "("),
            ')' => new FormulaToken(FormulaTokenType.RParen, ")"),
            ',' => new FormulaToken(FormulaTokenType.Comma, ","),
            '=' => Current == '=' ? (_pos++, new FormulaToken(FormulaTokenType.Equal, "==")).Item2 : new FormulaToken(FormulaTokenType.Equal, "="),
            '!' => Current == '='
                ? (_pos++, new FormulaToken(FormulaTokenType.NotEqual, "!=")).Item2
                : throw new FormulaSyntaxException($"Unexpected character '!' at position {_pos - 1}."),
            '<' => Current == '='
                ? (_pos++, new FormulaToken(FormulaTokenType.LessThanOrEqual, "<=")).Item2
                : new FormulaToken(FormulaTokenType.LessThan, "<"),
            '>' => Current == '='
                ? (_pos++, new FormulaToken(FormulaTokenType.GreaterThanOrEqual, ">=")).Item2
                : new FormulaToken(FormulaTokenType.GreaterThan, ">"),
            _ => throw new FormulaSyntaxException($"Unexpected character '{c}' at position {_pos - 1}."),
        };
    }

    private FormulaToken ReadNumber()
    {
        var start = _pos;
        // Digits and dots are read greedily, so "1.2.3" is one literal that TryParse rejects. An
        // exponent letter is not read, so "1e5" becomes the number 1 and then the identifier e5.
        while (char.IsDigit(Current) || Current == '.')
            _pos++;

        var raw = _text[start.._pos];
        if (!decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            throw new FormulaSyntaxException($"Invalid number literal '{raw}'.");

        return new FormulaToken(FormulaTokenType.Number, raw, value);
    }

    private FormulaToken ReadIdentifier()
    {
        var start = _pos;
        // Dots are allowed after the first character, so "Sales.Total" is a single field name.
        while (char.IsLetterOrDigit(Current) || Current == '_' || Current == '.')
            _pos++;
        return new FormulaToken(FormulaTokenType.Identifier, _text[start.._pos]);
    }
}
