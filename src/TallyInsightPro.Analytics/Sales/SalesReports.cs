/*
 * Immutable, value-compared result rows for sales totals per period, per customer, and per
 * product.
 */
namespace TallyInsightPro.Analytics.Sales;

public sealed record SalesByPeriodRow(DateOnly Period, decimal TotalAmount);
public sealed record TopCustomerRow(string CustomerName, decimal TotalAmount);
public sealed record TopProductRow(string ProductName, decimal TotalAmount, decimal TotalQuantity);
