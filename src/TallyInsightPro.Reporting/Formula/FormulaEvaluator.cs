/*
 * Evaluates a formula tree recursively to a decimal, looking up field names in a context
 * dictionary. Comparisons give 1 or 0, and IF treats any nonzero value as true, so booleans are
 * plain decimals throughout. Division and modulo by zero return 0 rather than throwing.
 */
namespace TallyInsightPro.Reporting.Formula;

public static class FormulaEvaluator
{
    public static decimal Evaluate(FormulaNode node, IReadOnlyDictionary<string, decimal> context)
    {
        switch (node)
        {
            case NumberNode n:
                return n.Value;

            case FieldNode f:
                // A field missing from the context is an error here even if it passed validation.
                // The lookup uses the dictionary's own key comparer.
                if (!context.TryGetValue(f.Name, out var value))
                    throw new FormulaEvaluationException($"Field '{f.Name}' has no value in this context.");
                return value;

            case UnaryMinusNode u:
                return -Evaluate(u.Operand, context);

            case FunctionCallNode call:
                return EvaluateFunction(call, context);

            case BinaryOpNode binary:
                return EvaluateBinary(binary, context);

            default:
                throw new FormulaEvaluationException($"Unsupported AST node '{node.GetType().Name}'.");
        }
    }

    private static decimal EvaluateBinary(BinaryOpNode node, IReadOnlyDictionary<string, decimal> context)
    {
        // Both operands are evaluated before the operator is applied, so a missing field on either
        // side throws, even inside a comparison.
        var left = Evaluate(node.Left, context);
        var right = Evaluate(node.Right, context);

        return node.Operator switch
        {
            BinaryOperator.Add => left + right,
            BinaryOperator.Subtract => left - right,
            BinaryOperator.Multiply => left * right,
            BinaryOperator.Divide => right == 0 ? 0m : left / right,
            BinaryOperator.Modulo => right == 0 ? 0m : left % right,
            BinaryOperator.Equal => left == right ? 1m : 0m,
            BinaryOperator.NotEqual => left != right ? 1m : 0m,
            BinaryOperator.LessThan => left < right ? 1m : 0m,
            BinaryOperator.LessThanOrEqual => left <= right ? 1m : 0m,
            BinaryOperator.GreaterThan => left > right ? 1m : 0m,
            BinaryOperator.GreaterThanOrEqual => left >= right ? 1m : 0m,
            _ => throw new FormulaEvaluationException($"Unsupported operator '{node.Operator}'."),
        };
    }

    private static decimal EvaluateFunction(FunctionCallNode call, IReadOnlyDictionary<string, decimal> context)
    {
        // Function names match in any case, so "if" and "Sum" both work.
        switch (call.Name.ToUpperInvariant())
        {
            case "IF":
                if (call.Arguments.Count != 3)
                    throw new FormulaEvaluationException("IF() requires exactly 3 arguments: IF(condition, thenValue, elseValue).");
                // Only the chosen branch is evaluated. In IF(flag, a, b), a missing field b does
                // not throw while flag is nonzero.
                return Evaluate(call.Arguments[0], context) != 0m
                    ? Evaluate(call.Arguments[1], context)
                    : Evaluate(call.Arguments[2], context);

            case "SUM":
                // SUM with no arguments gives 0.
                return call.Arguments.Sum(a => Evaluate(a, context));

            case "AVG":
                // Average throws on an empty sequence, hence the guard. AVG() gives 0 and AVG(1,
                // 2) gives 1.5.
                return call.Arguments.Count == 0 ? 0m : call.Arguments.Average(a => Evaluate(a, context));

            default:
                throw new FormulaEvaluationException($"Unknown function '{call.Name}'.");
        }
    }
}
