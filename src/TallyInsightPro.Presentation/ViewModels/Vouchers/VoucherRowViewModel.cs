namespace TallyInsightPro.Presentation.ViewModels.Vouchers;

/// <summary>
/// Flat row projection of a voucher used by the voucher list UI.
/// </summary>
public sealed record VoucherRowViewModel(
    long VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string VoucherTypeName,
    string PrimaryLedgerName,
    decimal TotalAmount,
    string? NarrationText,
    string? ReferenceNumber,
    string? GodownName,
    string? CostCentreName,
    decimal? Quantity
);
