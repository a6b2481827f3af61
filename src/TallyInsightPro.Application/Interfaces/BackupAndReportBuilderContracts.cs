/*
 * Declares the backup kinds and the report-builder contract for saving, updating, loading and
 * listing templates and running reports from them.
 */
namespace TallyInsightPro.Application.Interfaces;

public enum BackupType { Full, Differential }

public interface IReportBuilderService
{
    Task<int> SaveTemplateAsync(int userId, string name, string definitionJson, CancellationToken ct = default);
    Task UpdateTemplateDefinitionAsync(int templateId, string definitionJson, CancellationToken ct = default);
    Task<string> LoadTemplateDefinitionAsync(int templateId, CancellationToken ct = default);
    Task<IReadOnlyList<(int Id, string Name)>> ListTemplatesAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes report parameters as a JSON string, along with the template id and the id of the user
    /// running the report.
    /// </summary>
    Task<ReportRunResult> RunReportAsync(int templateId, int generatedByUserId, string parametersJson, CancellationToken ct = default);
}
