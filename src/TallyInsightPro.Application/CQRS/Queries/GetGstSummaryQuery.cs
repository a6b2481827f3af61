/*
 * Carries a company id and date range through MediatR to a handler that forwards them to the
 * injected GST service and returns its summary.
 */
using MediatR;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Application.CQRS.Queries;

public sealed record GetGstSummaryQuery(int CompanyId, DateOnly FromDate, DateOnly ToDate) : IRequest<GstSummaryResult>;

public sealed class GetGstSummaryQueryHandler : IRequestHandler<GetGstSummaryQuery, GstSummaryResult>
{
    private readonly IGstService _gstService;
    public GetGstSummaryQueryHandler(IGstService gstService) => _gstService = gstService;

    /// <summary>
    /// Passes the dates through as given, with no check that FromDate comes before ToDate.
    /// </summary>
    public Task<GstSummaryResult> Handle(GetGstSummaryQuery request, CancellationToken cancellationToken)
        => _gstService.GetGstSummaryAsync(request.CompanyId, request.FromDate, request.ToDate, cancellationToken);
}
