namespace TallyInsightPro.Reporting.Formula;

public static class FormulaValidator
{
    /// <summary>Throws if the expression references a field name that isn't in <paramref name="knownFieldNames"/>.</summary>
    public static void ValidateFieldReferences(FormulaNode ast, IReadOnlySet<string> knownFieldNames)
    {
        var referenced = new HashSet<string>();
        ast.CollectFieldNames(referenced);

        // Lookup uses the comparer of the supplied set, so case sensitivity depends on the
        // caller's set.
        var unknown = referenced.Where(f => !knownFieldNames.Contains(f)).ToList();
        if (unknown.Count > 0)
            throw new FormulaValidationException($"Unknown field reference(s): {string.Join(", ", unknown)}.");
    }

    /// <summary>
    /// Returns the set of named expressions (formulas stored by name, each referencing other named expressions) that are
    /// caught in a cycle. An empty list means no circular references found.
    /// </summary>
    public static IReadOnlyList<string> DetectCircularReferences(IReadOnlyDictionary<string, string> namedExpressions)
    {
        // Parses every expression up front; a syntax error in any one aborts the whole check with
        // FormulaSyntaxException.
        var graph = namedExpressions.ToDictionary(
            kv => kv.Key,
            kv =>
            {
                var ast = new FormulaParser(kv.Value).Parse();
                var refs = new HashSet<string>();
                ast.CollectFieldNames(refs);
                // Only references that are themselves named expressions (i.e. may be part of the cycle) are edges worth tracking.
                return (IReadOnlySet<string>)refs.Where(namedExpressions.ContainsKey).ToHashSet();
            });

        var cyclic = new List<string>();
        // "visiting" holds the current DFS path; reaching a name already on it means a back edge,
        // which is a cycle.
        var visiting = new HashSet<string>();
        var visited = new HashSet<string>();

        foreach (var name in namedExpressions.Keys)
        {
            // Each name is searched afresh, and is in a cycle only when its own search leads back
            // to it: a name that merely references a cycle is not.
            visiting.Clear();
            visited.Clear();
            if (HasCycle(name, name, graph, visiting, visited))
                cyclic.Add(name);
        }
        return cyclic;
    }

    private static bool HasCycle(string name, string root, Dictionary<string, IReadOnlySet<string>> graph, HashSet<string> visiting, HashSet<string> visited)
    {
        // Check order matters: a name on the current path must be reported before the visited
        // check could return false. Only a back edge to the root puts the root in a cycle.
        if (visiting.Contains(name)) return name == root;
        if (visited.Contains(name)) return false;

        visiting.Add(name);
        // Every dependency is a key in the graph, because edges were filtered to named
        // expressions.
        foreach (var dep in graph[name])
        {
            if (HasCycle(dep, root, graph, visiting, visited))
                return true;
        }
        visiting.Remove(name);
        visited.Add(name);
        return false;
    }
}

public sealed class FormulaValidationException(string message) : Exception(message);
