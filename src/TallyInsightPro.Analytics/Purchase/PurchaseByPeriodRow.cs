/*
 * Defines the row type holding a total amount for one purchase period.
 */
namespace TallyInsightPro.Analytics.Purchase;

public sealed record PurchaseByPeriodRow(DateOnly Period, decimal TotalAmount);
