/*
 * Turns the tokenizer's token list into a FormulaNode tree by recursive descent. Each precedence
 * level parses its operands by calling the next-higher level, so unary minus binds tightest, then
 * * / %, then + -, then comparisons. The position only moves forward. The list must end with an
 * End token, and Parse requires it after the top-level expression so trailing tokens are rejected.
 */
namespace TallyInsightPro.Reporting.Formula;

public sealed class FormulaParser(List<FormulaToken> tokens)
{
    private readonly List<FormulaToken> _tokens = tokens;
    private int _pos;

    /// <summary>
    /// Tokenizing happens in the constructor, so bad characters throw before Parse is called.
    /// </summary>
    public FormulaParser(string expression) : this(new FormulaTokenizer(expression).Tokenize()) { }

    /// <summary>Entry point for parsing an expression or filter condition.</summary>
    public FormulaNode Parse()
    {
        // For example, "1 2" parses 1, then fails here because 2 is not End.
        var node = ParseComparison();
        Expect(FormulaTokenType.End);
        return node;
    }

    /// <summary>
    /// Indexing stays in range because End is the last token and no step moves past it except the
    /// final Expect in Parse.
    /// </summary>
    private FormulaToken Current => _tokens[_pos];
    private FormulaToken Advance() => _tokens[_pos++];

    private void Expect(FormulaTokenType type)
    {
        if (Current.Type != type)
            throw new FormulaSyntaxException($"Expected {type} but found '{Current.Text}'.");
        _pos++;
    }

    // ---- Grammar precedence (lowest → highest): comparison → additive → multiplicative → unary → primary.

    private FormulaNode ParseComparison()
    {
        var left = ParseAdditive();

        // The loop makes comparisons left-associative, so a < b < c parses as (a < b) < c and
        // compares the 0/1 result with c.
        while (Current.Type is FormulaTokenType.Equal or FormulaTokenType.NotEqual
            or FormulaTokenType.LessThan or FormulaTokenType.LessThanOrEqual
            or FormulaTokenType.GreaterThan or FormulaTokenType.GreaterThanOrEqual)
        {
            var opToken = Advance();
            var op = opToken.Type switch
            {
                FormulaTokenType.Equal => BinaryOperator.Equal,
                FormulaTokenType.NotEqual => BinaryOperator.NotEqual,
                FormulaTokenType.LessThan => BinaryOperator.LessThan,
                FormulaTokenType.LessThanOrEqual => BinaryOperator.LessThanOrEqual,
                FormulaTokenType.GreaterThan => BinaryOperator.GreaterThan,
                _ => BinaryOperator.GreaterThanOrEqual,
            };
            var right = ParseAdditive();
            left = new BinaryOpNode(op, left, right);
        }

        return left;
    }

    private FormulaNode ParseAdditive()
    {
        var left = ParseMultiplicative();
        // Left-associative: 10 - 3 - 2 parses as (10 - 3) - 2 and gives 5.
        while (Current.Type is FormulaTokenType.Plus or FormulaTokenType.Minus)
        {
            var opToken = Advance();
            var op = opToken.Type == FormulaTokenType.Plus ? BinaryOperator.Add : BinaryOperator.Subtract;
            var right = ParseMultiplicative();
            left = new BinaryOpNode(op, left, right);
        }
        return left;
    }

    private FormulaNode ParseMultiplicative()
    {
        var left = ParseUnary();
        while (Current.Type is FormulaTokenType.Star or FormulaTokenType.Slash or FormulaTokenType.Percent)
        {
            var opToken = Advance();
            var op = opToken.Type switch
            {
                FormulaTokenType.Star => BinaryOperator.Multiply,
                FormulaTokenType.Slash => BinaryOperator.Divide,
                _ => BinaryOperator.Modulo,
            };
            var right = ParseUnary();
            left = new BinaryOpNode(op, left, right);
        }
        return left;
    }

    private FormulaNode ParseUnary()
    {
        // Repeated minus signs nest, as in --x. There is no unary plus, so "+3" fails in
        // ParsePrimary.
        if (Current.Type == FormulaTokenType.Minus)
        {
            Advance();
            return new UnaryMinusNode(ParseUnary());
        }
        return ParsePrimary();
    }

    private FormulaNode ParsePrimary()
    {
        switch (Current.Type)
        {
            case FormulaTokenType.Number:
                return new NumberNode(Advance().NumberValue);

            case FormulaTokenType.LParen:
                {
                    Advance();
                    // Parentheses restart at the lowest level, so (a > b) + 1 is allowed.
                    var inner = ParseComparison();
                    Expect(FormulaTokenType.RParen);
                    return inner;
                }

            case FormulaTokenType.Identifier:
                {
                    var name = Advance().Text;
                    // An identifier followed by "(" is a function call; otherwise it is a field.
                    // The tokenizer drops whitespace, so "SUM (a)" is also a call.
                    if (Current.Type == FormulaTokenType.LParen)
                    {
                        // Function call, e.g. IF(condition, then, else) or SUM(a, b).
                        Advance();
                        var args = new List<FormulaNode>();
                        // An immediate ")" gives an empty argument list.
                        if (Current.Type != FormulaTokenType.RParen)
                        {
                            // Arguments are parsed at comparison level, so IF(a > b, 1, 0) works.
                            args.Add(ParseComparison());
                            while (Current.Type == FormulaTokenType.Comma)
                            {
                                Advance();
                                args.Add(ParseComparison());
                            }
                        }
                        Expect(FormulaTokenType.RParen);
                        return new FunctionCallNode(name, args);
                    }
                    return new FieldNode(name);
                }

            default:
                // At end of input the End token's text is empty, so the message shows ''.
                throw new FormulaSyntaxException($"Unexpected token '{Current.Text}'.");
        }
    }
}
