/*
 * Company identity from Tally: its GUID, name and financial year bounds.
 */
namespace TallyInsightPro.Application.Interfaces;

public sealed record TallyCompanyInfo(Guid TallyGuid, string Name, DateOnly FinancialYearFrom, DateOnly FinancialYearTo);
