/*
 * Holds one company's fixed identity values together with its changeable sync state. The generated
 * observable properties raise change notifications, so the list redraws as a sync reports progress
 * and finishes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TallyInsightPro.Presentation.ViewModels.Companies;

/// <summary>
/// One company in the list. Identity fields are fixed; sync state updates as runs happen.
/// </summary>
public sealed partial class CompanyRowViewModel : ObservableObject
{
    public int CompanyId { get; }

    public string Name { get; }

    public DateOnly FinancialYearFrom { get; }

    public DateOnly FinancialYearTo { get; }

    public bool IsActive { get; }

    [ObservableProperty]
    private DateTime? _lastSyncAt;

    /// <summary>
    /// This starts as true so that a company that has never been synced is not shown as a failed
    /// one.
    /// </summary>
    [ObservableProperty]
    private bool _lastSyncSucceeded = true;

    [ObservableProperty]
    private bool _isSyncing;

    [ObservableProperty]
    private string? _statusText;

    public CompanyRowViewModel(int companyId, string name, DateOnly financialYearFrom, DateOnly financialYearTo, bool isActive)
    {
        CompanyId = companyId;
        Name = name;
        FinancialYearFrom = financialYearFrom;
        FinancialYearTo = financialYearTo;
        IsActive = isActive;
    }
}
