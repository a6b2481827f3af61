/*
 * Registers the reporting services on a service collection: the formula engine, the query composer
 * and report builder, one report engine, and three exporters that share one service type.
 */
using Microsoft.Extensions.DependencyInjection;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Reporting.Builder;
using TallyInsightPro.Reporting.Engines;
using TallyInsightPro.Reporting.Export;
using TallyInsightPro.Reporting.Formula;

namespace TallyInsightPro.Reporting;

public static class DependencyInjection
{
    public static IServiceCollection AddReporting(this IServiceCollection services)
    {
        // The engine is a singleton, so its parsed-formula cache is shared by every request.
        services.AddSingleton<IFormulaEngineService, FormulaEngine>();
        services.AddScoped<ReportQueryComposer>();
        services.AddScoped<IReportBuilderService, ReportBuilderService>();
        services.AddSingleton<IReportEngine, QuestPdfEngine>();
        // The three exporters share the IExporter service type. Resolving IEnumerable<IExporter>
        // yields Excel, CSV and PDF in that order. Resolving a single IExporter gives the last one
        // registered.
        services.AddSingleton<IExporter, ExcelExporter>();
        services.AddSingleton<IExporter, CsvExporter>();
        services.AddSingleton<IExporter, PdfExporter>();
        return services;
    }
}
