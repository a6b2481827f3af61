/*
 * Report templates, report runs, dashboards and their widgets, with definitions, parameters,
 * layouts and widget settings held as JSON text. None of these rows has a CompanyId, and their
 * user ids are plain ints with no foreign key. Only Widget is tied to another table, cascading
 * from its dashboard.
 */
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Domain.Entities;

public class ReportTemplate
{
    public int ReportTemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public string DefinitionJson { get; set; } = string.Empty;
}

/// <summary>One run of a report template.</summary>
public class Report
{
    public int ReportId { get; set; }
    public int ReportTemplateId { get; set; }
    public int GeneratedByUserId { get; set; }
    public string? ParametersJson { get; set; }
    public DateTime? GeneratedAt { get; private set; }

    /// <summary>
    /// Stamps the current UTC time; with the private setter this is the only way to fill
    /// GeneratedAt, which stays null until it is called.
    /// </summary>
    public void MarkGenerated() => GeneratedAt = DateTime.UtcNow;
}

public class Dashboard
{
    public int DashboardId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int OwnerUserId { get; set; }
    public string LayoutJson { get; set; } = "{}";
    public List<Widget> Widgets { get; set; } = [];
}

public class Widget
{
    public int WidgetId { get; set; }
    public int DashboardId { get; set; }
    public WidgetType WidgetType { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ConfigJson { get; set; } = "{}";
    public int Position { get; set; }
}
