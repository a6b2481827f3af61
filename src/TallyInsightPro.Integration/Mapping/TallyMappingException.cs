/*
 * Raised when a Tally record can't be mapped; voucher sync catches it and skips that record.
 */
namespace TallyInsightPro.Integration.Mapping;

public sealed class TallyMappingException : Exception
{
    public TallyMappingException(string message) : base(message)
    {
    }
}
