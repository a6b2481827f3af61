/*
 * Stores report templates as JSON definitions and runs them through the query composer. Saving and
 * updating both deserialize and validate the definition before touching the repository, so an
 * invalid definition is rejected without writing anything. Running a report loads the template,
 * executes its definition, records a Report row, and returns that row's id along with the result
 * columns and rows. All persistence goes through the shared unit of work, and each public method
 * ends with its own SaveChangesAsync.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Reporting.Builder;

/// <summary>
/// Persists report templates and executes them against VoucherEntries.
/// </summary>
public sealed class ReportBuilderService : IReportBuilderService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ReportQueryComposer _composer;

    public ReportBuilderService(IUnitOfWork unitOfWork, ReportQueryComposer composer)
    {
        _unitOfWork = unitOfWork;
        _composer = composer;
    }

    public async Task<int> SaveTemplateAsync(
        int userId,
        string name,
        string definitionJson,
        CancellationToken ct = default)
    {
        // Validate the definition *before* persisting – otherwise a
        // bad template would only blow up at execution time.
        var definition = Deserialize(definitionJson);
        _composer.Validate(definition);

        var template = new ReportTemplate
        {
            Name = name,
            CreatedByUserId = userId,
            DefinitionJson = definitionJson
        };

        // The id is read after SaveChangesAsync, so the save has to complete first.
        await _unitOfWork.Repository<ReportTemplate>().AddAsync(template, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return template.ReportTemplateId;
    }

    public async Task UpdateTemplateDefinitionAsync(
        int templateId,
        string definitionJson,
        CancellationToken ct = default)
    {
        // Validation happens before the lookup, so a bad definition fails even when the template
        // id does not exist.
        var definition = Deserialize(definitionJson);
        _composer.Validate(definition);

        var repo = _unitOfWork.Repository<ReportTemplate>();
        var template = await repo.GetByIdAsync(templateId, ct)
                       ?? throw new InvalidOperationException($"Report template {templateId} not found.");

        template.DefinitionJson = definitionJson;
        repo.Update(template);
        await _unitOfWork.SaveChangesAsync(ct);
    }

    public async Task<string?> LoadTemplateDefinitionAsync(
        int templateId,
        CancellationToken ct = default)
    {
        // Unlike update and run, a missing template is not an error here; the caller gets null.
        var template = await _unitOfWork.Repository<ReportTemplate>().GetByIdAsync(templateId, ct);
        return template?.DefinitionJson;
    }

    public async Task<IReadOnlyList<(int Id, string Name)>> ListTemplatesAsync(CancellationToken ct = default)
    {
        // Only the id and name are projected in the query. The tuple is built afterwards in memory
        // because C# expression trees cannot contain tuple literals.
        var rows = await _unitOfWork.Repository<ReportTemplate>()
                                    .Query(asNoTracking: true)
                                    .OrderBy(t => t.Name)
                                    .Select(t => new { t.ReportTemplateId, t.Name })
                                    .ToListAsync(ct);

        return rows.Select(t => (t.ReportTemplateId, t.Name)).ToList();
    }

    public async Task<ReportRunResult> RunReportAsync(
        int templateId,
        int generatedByUserId,
        string parametersJson,
        CancellationToken ct = default)
    {
        var template = await _unitOfWork.Repository<ReportTemplate>().GetByIdAsync(templateId, ct)
                       ?? throw new InvalidOperationException($"Report template {templateId} not found.");

        var definition = Deserialize(template.DefinitionJson);
        // The query runs before the Report row is created, so a failed execution leaves no Report
        // record behind.
        var (columns, rows) = await _composer.ExecuteAsync(definition, ct);

        var report = new Report
        {
            ReportTemplateId = templateId,
            GeneratedByUserId = generatedByUserId,
            ParametersJson = parametersJson
        };
        report.MarkGenerated();
        await _unitOfWork.Repository<Report>().AddAsync(report, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        return new ReportRunResult(report.ReportId, columns, rows);
    }

    /// <summary>
    /// A JSON literal null maps to an empty definition. Malformed JSON throws a JsonException from
    /// System.Text.Json.
    /// </summary>
    private static ReportDefinition Deserialize(string json) =>
        JsonSerializer.Deserialize<ReportDefinition>(json) ?? new ReportDefinition();
}
