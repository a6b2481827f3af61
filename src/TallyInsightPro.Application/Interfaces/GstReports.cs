/*
 * GST report shapes: summed taxable and tax totals, plus register rows with each voucher's date,
 * number, HSN code and amounts.
 */
namespace TallyInsightPro.Application.Interfaces;

public sealed record GstSummaryResult(decimal TotalTaxable, decimal TotalCgst, decimal TotalSgst, decimal TotalIgst, decimal TotalCess);

public sealed record GstRegisterRow(
    DateOnly VoucherDate, string VoucherNumber, string HsnCode,
    decimal TaxableAmount, decimal CgstAmount, decimal SgstAmount, decimal IgstAmount, decimal CessAmount);
