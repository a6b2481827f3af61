/*
 * Pairs a company id with a display name; both are set once in the constructor and are read-only
 * afterwards.
 */
namespace TallyInsightPro.Presentation.ViewModels.Dashboard;

public sealed class DashboardCompanyOption
{
    public int CompanyId { get; }
    public string Name { get; }

    public DashboardCompanyOption(int companyId, string name)
    {
        CompanyId = companyId;
        Name = name;
    }
}
