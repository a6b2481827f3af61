/*
 * Defines the immutable formula tree: numbers, field references, binary operators, unary minus and
 * function calls. Each node's CollectFieldNames walks its subtree and adds every referenced field
 * name to a set the caller passes in. The validator uses that set to check names and to build the
 * dependency graph for cycle detection.
 */
namespace TallyInsightPro.Reporting.Formula;

public abstract class FormulaNode
{
    public abstract void CollectFieldNames(HashSet<string> into);
}

public sealed class NumberNode(decimal value) : FormulaNode
{
    public decimal Value { get; } = value;
    public override void CollectFieldNames(HashSet<string> into) { }
}

public sealed class FieldNode(string name) : FormulaNode
{
    public string Name { get; } = name;
    /// <summary>
    /// Only field nodes add names, so the IF in IF(a, b, c) is never counted as a field.
    /// </summary>
    public override void CollectFieldNames(HashSet<string> into) => into.Add(Name);
}

public sealed class BinaryOpNode(BinaryOperator op, FormulaNode left, FormulaNode right) : FormulaNode
{
    public BinaryOperator Operator { get; } = op;
    public FormulaNode Left { get; } = left;
    public FormulaNode Right { get; } = right;

    public override void CollectFieldNames(HashSet<string> into)
    {
        Left.CollectFieldNames(into);
        Right.CollectFieldNames(into);
    }
}

public sealed class UnaryMinusNode(FormulaNode operand) : FormulaNode
{
    public FormulaNode Operand { get; } = operand;
    public override void CollectFieldNames(HashSet<string> into) => Operand.CollectFieldNames(into);
}

/// <summary>
/// Arguments may be empty, as in SUM().
/// </summary>
public sealed class FunctionCallNode(string name, IReadOnlyList<FormulaNode> arguments) : FormulaNode
{
    public string Name { get; } = name;
    public IReadOnlyList<FormulaNode> Arguments { get; } = arguments;

    public override void CollectFieldNames(HashSet<string> into)
    {
        foreach (var arg in Arguments)
            arg.CollectFieldNames(into);
    }
}
