/*
 * Serves the formula services by parsing each expression string once into a tree, caching it, and
 * passing the tree to the validator or evaluator.
 */
using System.Collections.Concurrent;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Reporting.Formula;

public sealed class FormulaEngine : IFormulaEngineService
{
    /// <summary>
    /// The cache is keyed by exact text, so "a+b" and "a + b" are parsed and stored separately.
    /// Nothing here ever removes an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, FormulaNode> _astCache = new();

    /// <summary>
    /// A parse that throws adds nothing to the cache, so a bad expression throws again on every
    /// call.
    /// </summary>
    private FormulaNode GetOrParse(string expression) =>
        _astCache.GetOrAdd(expression, static expr => new FormulaParser(expr).Parse());

    public void Validate(string expression, IReadOnlySet<string> knownFieldNames) =>
        FormulaValidator.ValidateFieldReferences(GetOrParse(expression), knownFieldNames);

    public decimal Evaluate(string expression, IReadOnlyDictionary<string, decimal> fieldValues) =>
        FormulaEvaluator.Evaluate(GetOrParse(expression), fieldValues);

    /// <summary>
    /// Cycle detection parses each named expression itself and does not use the cache.
    /// </summary>
    public IReadOnlyList<string> DetectCircularReferences(IReadOnlyDictionary<string, string> namedExpressions) =>
        FormulaValidator.DetectCircularReferences(namedExpressions);
}
