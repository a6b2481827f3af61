namespace TallyInsightPro.Presentation.ViewModels.Companies;

/// <summary>
/// A company that exists in Tally but has not been added here yet.
/// </summary>
public sealed record DiscoveredCompanyRowViewModel(Guid TallyGuid, string Name, DateOnly FinancialYearFrom, DateOnly FinancialYearTo);
